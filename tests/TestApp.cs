using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using GaldaLor.App;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(GaldaLor.Tests.TestApp))]
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaLor.Tests;

/// <summary>
/// Starts the program as <c>galdalor --nodevice</c> on Avalonia's headless platform, with HOME in a
/// fresh temp folder, so the tests talk to the program the way the user, the web page and the
/// server do.
/// </summary>
public static class TestApp
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "galdalor-home-" + Guid.NewGuid().ToString("N"));
    private static readonly List<Window> Opened = new();

    [ModuleInitializer]
    internal static void PointHomeAtTempFolder()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // The shipped galdalor.json, with the bridge on a free port so a running agent is not met.
        var config = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "galdalor.json")))!;
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        config["crm"]!["localPort"] = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var data = Path.Combine(Home, "Library", "Application Support", "GaldaLor");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "galdalor.json"), config.ToJsonString());
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        SetStatic(typeof(Program), nameof(Program.Args), new[] { "--nodevice" });
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => { lock (Opened) Opened.Add(w); });
        return AppBuilder.Configure<GaldaLor.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Sets a static property whose setter the program keeps private (start arguments, test mode).</summary>
    public static void SetStatic(Type type, string property, object value)
        => type.GetProperty(property)!.SetValue(null, value);

    public static Window[] OpenWindows()
    {
        lock (Opened) return Opened.ToArray();
    }

    /// <summary>Runs the UI until a window of type <typeparamref name="T"/> has opened, and returns it.</summary>
    public static async Task<T> WaitForWindow<T>(int seconds = 20) where T : Window
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            lock (Opened)
            {
                var found = Opened.OfType<T>().FirstOrDefault(w => w.IsVisible);
                if (found is not null) return found;
            }
            await Task.Delay(20);
        }
        throw new TimeoutException(typeof(T).Name + " açılmadı.");
    }

    /// <summary>Runs the UI until <paramref name="task"/> ends.</summary>
    public static async Task<T> Pump<T>(Task<T> task, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!task.IsCompleted && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return await task.WaitAsync(TimeSpan.FromMilliseconds(1));
    }

    /// <summary>Runs the UI until <paramref name="condition"/> holds.</summary>
    public static Task Until(Func<bool> condition, int seconds = 60) => Until(() => Task.FromResult(condition()), seconds);

    /// <summary>Runs the UI until <paramref name="condition"/> (which may ask a server) holds.</summary>
    public static async Task Until(Func<Task<bool>> condition, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Beklenen durum oluşmadı.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static void Click(Control button)
        => button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
}

public static class WindowExtensions
{
    /// <summary>The button in the window whose content is <paramref name="content"/> (or whose Tag is, for the PIN pad).</summary>
    public static Button Button(this Window window, string content)
        => Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(window).OfType<Button>()
            .First(b => Equals(b.Content, content) || Equals(b.Tag, content));
}
