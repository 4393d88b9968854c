/*
 * Shows the PIN prompt or the pairing prompt on the Avalonia UI thread and hands the window's
 * answer back as a task that any thread can await. Both prompts go through OnUiThread, which posts
 * the work to the dispatcher and completes a task with the window's result or its exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GaldaLor.App.Crm;

namespace GaldaLor.App;

/// <summary>Shows the PIN prompt and the server pairing approval prompt on the Avalonia UI thread.</summary>
public sealed class AvaloniaUiPrompts : IUiPrompts
{
    public Task<PinEntry?> AskPinAsync(string certificateName, string? warning = null, string? okText = null, int timeoutSeconds = 0)
        => OnUiThread(async () =>
        {
            var window = new PinPromptWindow(certificateName, warning, okText, timeoutSeconds) { Topmost = true };
            var approved = await window.ShowPromptAsync(ActiveOwner());
            // A PIN comes back only when the window reports approval and its Pin is not null;
            // cancelling gives null, and Remember is passed along as the window holds it.
            return approved && window.Pin is { } pin ? new PinEntry(pin, window.Remember) : null;
        });

    public Task<(bool approved, bool timedOut)> AskPairAsync(string requesterName, string? replacingHost)
        => OnUiThread(async () =>
        {
            var window = new PairPromptWindow(requesterName, replacingHost) { Topmost = true };
            await window.ShowPromptAsync(ActiveOwner());
            // The awaited result is not used here; approval and timeout are read from the window's
            // own properties once the await ends.
            return (window.Approved, window.TimedOut);
        });

    /// <summary>Runs the prompt on the UI thread and returns its result.</summary>
    private static Task<T> OnUiThread<T>(Func<Task<T>> body)
    {
        // RunContinuationsAsynchronously stops the awaiting caller's continuation from running
        // inline on the UI thread when the result is set.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                completion.TrySetResult(await body());
            }
            catch (Exception ex)
            {
                // An exception while building or showing the window faults the returned task
                // instead of escaping the posted delegate.
                completion.TrySetException(ex);
            }
        });
        return completion.Task;
    }

    /// <summary>Owner window: the active visible window, otherwise the first visible one.</summary>
    private static global::Avalonia.Controls.Window? ActiveOwner()
    {
        // Without a classic desktop lifetime there is no window list, so the prompt opens with no
        // owner.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return null;
        return desktop.Windows.FirstOrDefault(w => w.IsActive && w.IsVisible)
               ?? desktop.Windows.FirstOrDefault(w => w.IsVisible);
    }
}
