/*
 * Collects a card PIN in a modal window, from on-screen digit buttons or the keyboard, into a
 * private buffer capped at 16 digits. Every edit ends in UpdateDisplay, which masks the digits and
 * enables OK only while at least one digit is entered. OK copies the buffer into Pin and closes
 * with a true result; Escape, the cancel button or the optional timer close with false.
 * ShowPromptAsync finishes when the window closes and returns the recorded result.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace GaldaLor.App;

/// <summary>
/// İmzalama öncesi kart PIN'ini soran modal pencere.
/// </summary>
public partial class PinPromptWindow : Window
{
    private const int MaxPinLength = 16;

    /// <summary>
    /// Only Append, backspace and clear change this buffer; Pin receives a copy of it only on OK.
    /// </summary>
    private readonly StringBuilder _pin = new();
    /// <summary>
    /// Set just before Close so the Closed handler in ShowPromptAsync reads it; stays false if the
    /// window closes any other way.
    /// </summary>
    private bool _result;

    public string? Pin { get; private set; }

    public bool Remember => RememberBox.IsChecked == true;

    public PinPromptWindow() : this("E-imza kartı")
    {
    }

    /// <param name="certificateName">Üst başlıkta gösterilecek sertifika adı.</param>
    /// <param name="warning">Varsa istem metninin başına eklenen uyarı satırı.</param>
    /// <param name="okText">Tamam düğmesinin metni; verilmezse varsayılan "İmzala".</param>
    /// <param name="timeoutSeconds">Sıfırdan büyükse pencere açıldıktan bu kadar saniye sonra iptal edilerek kapanır.</param>
    public PinPromptWindow(string certificateName, string? warning = null, string? okText = null, int timeoutSeconds = 0)
    {
        InitializeComponent();
        TitleText.Text = certificateName;
        PromptText.Text = string.IsNullOrEmpty(warning)
            ? "İmzalamak için kart PIN'inizi girin."
            : $"{warning}\nİmzalamak için kart PIN'inizi girin.";

        if (okText is not null)
        {
            OkButton.Content = okText;
        }

        // Starts from the empty state: placeholder visible, OK disabled.
        UpdateDisplay();

        KeyDown += OnWindowKeyDown;

        // Süre, pencere ekranda açıldığında başlar; dolduğunda pencere iptal sonucuyla kapanır.
        if (timeoutSeconds > 0)
        {
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(timeoutSeconds)
            };
            timer.Tick += (_, _) =>
            {
                // DispatcherTimer repeats, so stopping first keeps later ticks from calling Cancel
                // again.
                timer.Stop();
                Cancel();
            };
            Opened += (_, _) => timer.Start();
            Closed += (_, _) => timer.Stop();
        }
    }

    /// <summary>Modal pencereyi sahibinin üzerinden açar ve kullanıcı Tamam/İptal verene dek bekler.
    /// Sahip pencere yoksa (tepsi servisi) pencere kendi başına açılır.</summary>
    public async Task<bool> ShowPromptAsync(Window? owner)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Subscribed before showing, so any close, the timer included, completes the task with the
        // current _result.
        Closed += (_, _) => tcs.TrySetResult(_result);
        // Without an owner Show returns at once, so awaiting tcs.Task is what waits for the close.
        if (owner is null) Show();
        else await ShowDialog(owner);
        return await tcs.Task;
    }

    private void OnPadDigit(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a one-character string; other senders are ignored.
        if (sender is Button button && button.Tag is string digit && digit.Length == 1)
        {
            Append(digit[0]);
        }
    }

    private void OnPadBackspace(object sender, RoutedEventArgs e)
    {
        if (_pin.Length > 0)
        {
            // Shortening Length drops the last digit; an empty buffer is left as is.
            _pin.Length--;
        }

        UpdateDisplay();
    }

    private void OnPadClear(object sender, RoutedEventArgs e)
    {
        _pin.Clear();
        UpdateDisplay();
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is >= Key.D0 and <= Key.D9)
        {
            // The digit keys are consecutive, so D7 minus D0 gives 7 and the character '7'.
            Append((char)('0' + (e.Key - Key.D0)));
            e.Handled = true;
        }
        else if (e.Key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            Append((char)('0' + (e.Key - Key.NumPad0)));
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            // The pad handlers never read sender, so passing a possibly null one is harmless.
            OnPadBackspace(sender!, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            OnPadClear(sender!, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Cancel();
            e.Handled = true;
        }
    }

    private void Append(char digit)
    {
        // A 17th digit is dropped silently and the display is left unchanged.
        if (_pin.Length >= MaxPinLength)
        {
            return;
        }

        _pin.Append(digit);
        UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        // One bullet per digit, so "1234" shows four bullets.
        PinDisplay.Text = new string('●', _pin.Length);
        PinPlaceholder.IsVisible = _pin.Length == 0;
        OkButton.IsEnabled = _pin.Length > 0;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Besides the disabled button, this makes sure an empty PIN never closes with true.
        if (_pin.Length == 0)
        {
            return;
        }

        Pin = _pin.ToString();
        _result = true;
        Close(true);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Cancel();

    private void Cancel()
    {
        _result = false;
        Close(false);
    }
}
