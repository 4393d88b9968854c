using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace GaldaLor.App.Crm
{
    /// <summary>İlk bağlantı anı: CRM sayfası yerel hizmetten ilk imzayı istediğinde, bu
    /// bilgisayarın e-imza kartını kullanıp kullanamayacağı sorulur. 60 sn içinde cevap
    /// gelmezse pencere reddedilmiş sayılarak kapanır.</summary>
    public partial class PairPromptWindow : Window
    {
        private readonly DispatcherTimer _timeout;

        public bool Approved { get; private set; }
        public bool TimedOut { get; private set; }

        public PairPromptWindow() : this("Bilinmeyen site", null) { }

        public PairPromptWindow(string requesterName, string? replacingHost = null)
        {
            InitializeComponent();
            TitleText.Text = $"{requesterName} bu bilgisayardaki e-imzayı kullanmak istiyor.";
            if (!string.IsNullOrWhiteSpace(replacingHost))
            {
                ReplaceWarning.Text =
                    $"Bu bilgisayar şu anda {replacingHost} ile bağlı. İzin verirseniz eski bağlantı kaldırılır.";
                ReplaceWarning.IsVisible = true;
            }
            _timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // The timer is stopped first so it cannot tick again. TimedOut is set before Close, so
            // callers reading it after closing see why it was denied.
            _timeout.Tick += (_, _) =>
            {
                _timeout.Stop();
                TimedOut = true;
                Close(false);
            };
            // Starting on Opened makes the 60 seconds count from when the window is shown.
            Opened += (_, _) => _timeout.Start();
            // Stops the countdown when the window closes any other way (button, Esc, or the
            // title-bar close), so no later tick acts on a closed window.
            Closed += (_, _) => _timeout.Stop();
        }

        /// <summary>Pencereyi sahibinin üzerinde (sahip yoksa kendi başına) gösterir; cevap gelene
        /// ya da 60 sn'lik süre dolana kadar akış beklenir.</summary>
        public async Task ShowPromptAsync(Window? owner)
        {
            var tcs = new TaskCompletionSource();
            // Subscribing before Show means any close finishes the wait.
            Closed += (_, _) => tcs.TrySetResult();
            if (owner is null) Show();
            else Show(owner);
            await tcs.Task;
        }

        private void OnAllow(object? sender, RoutedEventArgs e)
        {
            // Set before Close so it is already true when the awaiting caller resumes.
            Approved = true;
            Close(true);
        }

        /// <summary>
        /// Approved stays false here, the same as after a timeout or a title-bar close.
        /// </summary>
        private void OnDeny(object? sender, RoutedEventArgs e) => Close(false);
    }
}
