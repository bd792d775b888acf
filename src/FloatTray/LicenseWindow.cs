/*
 * A WPF window, built entirely in code, where the user starts a trial, buys, activates,
 * deactivates or checks a license against TrialClient and LicenseClient. The trial, buy, activate,
 * deactivate and check buttons, and the purchase timer, all run their work through Run. Run lets
 * only one action run at a time through the busy flag, turns exceptions into the message text and
 * then asks the app to refresh access. After a successful action, UpdateStatus re-reads the saved
 * license to set the status text and button states. After checkout, a timer polls for a confirmed
 * purchase until it succeeds, times out or the window closes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfPanel = System.Windows.Controls.Panel;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace SelraRix.FloatTray
{
    internal sealed class LicenseWindow : Window
    {
        private TextBlock status, message;
        private WpfTextBox keyBox;
        private WpfButton activate, buy, deactivate, trial, done;
        /// <summary>
        /// The busy flag is shared by Run and the timer tick, so polling never overlaps a
        /// user-started request.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer purchaseTimer = new(); private bool busy;
        /// <summary>
        /// This is a UTC deadline set when checkout starts. Each tick compares it with
        /// DateTime.UtcNow and stops polling once it has passed.
        /// </summary>
        private DateTime pollingUntil;

        public LicenseWindow()
        {
            Title = "FloatTray — License & Activation";
            Width = 580; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            Background = new SolidColorBrush(Color.FromRgb(245, 248, 252));
            Icon = BrandAssets.LoadWpfIcon();
            StackPanel panel = new() { Margin = new Thickness(28) };
            Content = new ScrollViewer {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 80)
            };
            panel.Children.Add(new Image { Source = BrandAssets.LoadWpfIcon(), Width = 56, Height = 56, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
            AddText(panel, "FloatTray", 26, FontWeights.Bold);
            AddText(panel, "1.0.0 · IxnoVio HQ", 12, FontWeights.Normal);
            // This is the initial text only. Loaded calls UpdateStatus, which replaces it with the
            // saved-license result.
            status = AddText(panel, "License status: " + TrialClient.Status, 18, FontWeights.SemiBold);
            AddText(panel, "Try every feature for 14 days. After the trial, a $10.99 one-time license is required to keep using FloatTray. It covers two Windows PCs and FloatTray 1.x updates. Future major upgrades may be sold separately.", 14, FontWeights.Normal);
            AddText(panel, "$10.99 USD once, plus applicable tax · No subscription · 14-day refund window", 13, FontWeights.SemiBold);
            trial = new WpfButton { Content = "Start 14-day free trial", Padding = new Thickness(12, 7, 12, 7), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(trial);
            // ExpiresAt is read as seconds since 1970-01-01 and then shown in local time. For
            // example, 86400 gives 1970-01-02 00:00 UTC. The message branches on whether the trial
            // is active after Start returns.
            trial.Click += async (_, _) => await Run(async () => { await TrialClient.Start(); UpdateStatus(); message.Text = TrialClient.Active ? "Trial started. All features are available until " + new DateTime(1970,1,1).AddSeconds(TrialClient.ExpiresAt).ToLocalTime().ToString("g") + ". No automatic charge." : "Your 14-day trial has ended. Buy a license or restore your purchase to continue."; });
            AddText(panel, "No card needed for the trial. Internet is required to start it. Your Windows device/profile identifier and trial dates are stored to prevent trial resets; screenshots stay local.", 12, FontWeights.Normal);
            StackPanel purchaseActions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(purchaseActions);
            buy = new WpfButton { Content = "Buy lifetime license", Padding = new Thickness(12, 7, 12, 7) };
            purchaseActions.Children.Add(buy);
            buy.Click += async (_, _) => await Run(async () => {
                string url = await LicenseClient.StartCheckout();
                OpenLink(url);
                // The twenty-minute window with the ten-second interval set below allows about 120
                // purchase checks.
                pollingUntil = DateTime.UtcNow.AddMinutes(20); purchaseTimer.Start();
                message.Text = "Finish payment in your browser. FloatTray will activate when payment is confirmed.";
            });
            WpfButton restore = new() { Content = "Restore purchase", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(10,0,0,0) };
            purchaseActions.Children.Add(restore);
            restore.Click += (_, _) => OpenLink("https://selrarix.example/licenses");
            AddText(panel, "Already purchased? Enter your license key:", 13, FontWeights.Normal);
            keyBox = new WpfTextBox { MinHeight = 32, Padding = new Thickness(7), Margin = new Thickness(0, 7, 0, 0) };
            panel.Children.Add(keyBox);
            StackPanel actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(actions);
            activate = new WpfButton { Content = "Activate", Padding = new Thickness(12, 7, 12, 7) };
            actions.Children.Add(activate);
            // If Activate throws, Run catches it before keyBox.Clear, so a rejected key stays in
            // the box for correction.
            activate.Click += async (_, _) => await Run(async () => { await LicenseClient.Activate(keyBox.Text, false); keyBox.Clear(); UpdateStatus(); message.Text = "Activated. Your signed license works offline for up to 120 days between validations."; });
            deactivate = new WpfButton { Content = "Deactivate this PC", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(10, 0, 0, 0) };
            actions.Children.Add(deactivate);
            // If the saved license fails validation, this returns without setting a message.
            // Otherwise the activationId from the validated payload is sent, and then Payload,
            // Signature and Key are cleared and saved before UpdateStatus re-reads them.
            deactivate.Click += async (_, _) => await Run(async () => { SavedLicense saved = LicenseClient.Load(); if (!LicenseClient.Validate(saved, out var payload)) return; await LicenseClient.Request("deactivate", new { key = saved.Key, deviceId = "floattray", activationId = (string)payload["activationId"] }); saved.Payload = saved.Signature = saved.Key = null; LicenseClient.Save(saved); UpdateStatus(); message.Text = "Device slot released. Continue only if your 14-day trial is still active, or activate a license."; });
            WpfButton check = new() { Content = "Check purchase", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(10, 0, 0, 0) };
            actions.Children.Add(check);
            check.Click += async (_, _) => await Run(async () => { bool paid = await LicenseClient.CheckPurchase(); if (paid) { UpdateStatus(); message.Text = "Purchase confirmed and activated."; } else message.Text = "No confirmed purchase yet. You can also paste the key from your email."; });
            // The click handlers use message only when clicked, so creating it after they are
            // attached is fine. UpdateStatus also needs done, so it first runs on Loaded, not
            // here.
            message = AddText(panel, "", 13, FontWeights.Normal);
            buy.IsEnabled = true;
            AddText(panel, "FloatTray watches clipboard images and chosen folders locally. Clipboard images are saved to Pictures\\FloatTray and are never automatically deleted. Right-click the icon near the clock to pause monitoring, choose sources, or exit.", 13, FontWeights.Normal);
            AddText(panel, "Get started: Win + Shift + S to capture; Ctrl + Shift + Space to show previews. This installer is unsigned.", 13, FontWeights.Normal);
            StackPanel footer = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) }; panel.Children.Add(footer);
            // If the browser cannot be launched, the error is logged and the address is shown in a
            // message box instead.
            WpfButton support = new() { Content = "Support", Padding = new Thickness(14, 8, 14, 8) }; support.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("https://selrarix.example/support") { UseShellExecute = true }); } catch (Exception ex) { AppPaths.Log(ex); MessageBox.Show("Visit https://selrarix.example/support in your browser.","FloatTray"); } }; footer.Children.Add(support);
            done = new WpfButton { Content = "Start using FloatTray", Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(12,0,0,0), IsDefault = true }; done.Click += (_, _) => Close(); footer.Children.Add(done);
            purchaseTimer.Interval = TimeSpan.FromSeconds(10);
            // A tick is skipped while another action runs, but the timer keeps going and only
            // stops once the deadline passes or a purchase is confirmed. A failed check shows
            // Run's error text, and polling continues.
            purchaseTimer.Tick += async (_, _) => { if (busy || DateTime.UtcNow > pollingUntil) { if (DateTime.UtcNow > pollingUntil) purchaseTimer.Stop(); return; } await Run(async () => { if (await LicenseClient.CheckPurchase()) { purchaseTimer.Stop(); UpdateStatus(); message.Text = "Purchase confirmed and activated."; } }); };
            // Stopping the timer here keeps a closed window from polling in the background.
            Closed += (_, _) => purchaseTimer.Stop();
            // The status is set first from local data. Then a refresh is attempted if one is due,
            // and the app re-evaluates access.
            Loaded += async (_, _) => { UpdateStatus(); await LicenseClient.RefreshIfDue(); ((FloatTrayApp)Application.Current).RefreshAccess(); };
        }

        /// <summary>
        /// The result depends on the saved license and TrialClient: the window counts as paid only
        /// when Validate accepts the saved license. The trial button is hidden through Visibility,
        /// not IsEnabled, so Run re-enabling it does not bring it back.
        /// </summary>
        internal void UpdateStatus()
        {
            SavedLicense saved = LicenseClient.Load();
            bool paid = LicenseClient.Validate(saved, out var _);
            status.Text = paid ? "License status: Activated · 2 Windows PCs" : "License status: " + TrialClient.Status;
            trial.Visibility = paid ? Visibility.Collapsed : Visibility.Visible;
            trial.Content = TrialClient.HasTrial ? "Check trial status" : "Start 14-day free trial";
            // The window can be closed with this button only when there is a paid license or an
            // active trial.
            done.IsEnabled = paid || TrialClient.Active; done.Content = done.IsEnabled ? "Continue using FloatTray" : "Activation required";
            deactivate.IsEnabled = paid;
            // A revoked server status replaces any success text set just before by the calling
            // action.
            if (saved.ServerStatus == "revoked")
                message.Text = "This paid activation is no longer active. Restore your purchase or contact support. A valid trial or active paid license is required to use FloatTray.";
        }

        /// <summary>
        /// Run wraps one user or timer action. It disables activate, buy and trial for the duration
        /// and restores them in finally even when the action throws.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            // A call made while another is in progress is dropped silently, not queued.
            if (busy) return;
            busy = true; activate.IsEnabled = false; buy.IsEnabled = false; trial.IsEnabled = false;
            // LicenseRequestException messages are shown as they are. Any other failure gets
            // generic connection text, because those errors carry no user-facing wording.
            try { await action(); }
            catch (Exception ex) { message.Text = ex is LicenseRequestException ? ex.Message : "Could not connect. Please try again. Existing offline licenses are preserved."; }
            finally { busy = false; activate.IsEnabled = true; buy.IsEnabled = true; trial.IsEnabled = true; ((FloatTrayApp)Application.Current).RefreshAccess(); }
        }

        /// <summary>
        /// Shell execution hands the URL to the default browser. Inside Run, a launch failure shows
        /// up as Run's generic message.
        /// </summary>
        private static void OpenLink(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        /// <summary>
        /// AddText returns the block so the constructor can keep the status and message blocks for
        /// later updates. Every block gets the same top margin, text color and wrapping.
        /// </summary>
        private static TextBlock AddText(WpfPanel panel, string text, double size, FontWeight weight)
        {
            TextBlock block = new() { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(23, 43, 65)), Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(block);
            return block;
        }
    }
}
