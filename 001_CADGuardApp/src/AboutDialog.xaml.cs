/*
 * Builds the About window: it fits the window to the screen, shows the program version, opens two
 * feature-detail windows and a support window as modal children, opens the product website, and
 * copies the contact email to the clipboard. Each handler works on its own, and failures are
 * reported in a message box instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CADGuard.App
{
    public partial class AboutDialog : Window
    {
        private const string WebsiteUrl = "https://www.product-home.example";
        private const string ContactEmail = "contact@maker-mail.example";

        public AboutDialog()
        {
            InitializeComponent();
            AboutWindowSizing.FitToWorkArea(this);
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = $"版本 {(version is null ? "1.0" : version.ToString(3))}";
            EmailButton.Content = ContactEmail;
        }

        private void OnVirusDetailsClick(object sender, RoutedEventArgs e)
            => new AboutFeatureDetailDialog(AboutFeature.VirusCleanup) { Owner = this }.ShowDialog();

        private void OnDrawingDetailsClick(object sender, RoutedEventArgs e)
            => new AboutFeatureDetailDialog(AboutFeature.DrawingCleanup) { Owner = this }.ShowDialog();

        private void OnSupportClick(object sender, RoutedEventArgs e)
            => new SupportDevelopmentDialog { Owner = this }.ShowDialog();

        private void OnWebsiteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Process.Start is given the bare URL. If the browser cannot be opened, the catch
                // shows the exception type name and asks the user to visit the site by hand.
                Process.Start(WebsiteUrl);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, $"浏览器打开失败（{exception.GetType().Name}），请手动访问 https://www.product-home.example。",
                    "关于", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnEmailClick(object sender, RoutedEventArgs e)
        {
            var copied = false;
            // Clipboard.SetText can throw while another process holds the clipboard. It is tried
            // up to 3 times with a 60 ms pause after each failure, and the last failed try also
            // pauses.
            for (var attempt = 0; attempt < 3 && !copied; attempt++)
            {
                try
                {
                    Clipboard.SetText(ContactEmail);
                    copied = true;
                }
                catch (Exception)
                {
                    Thread.Sleep(60);
                }
            }
            // Even if every try threw, the text may still have reached the clipboard. Reading it
            // back and matching it counts as success, and a read error counts as failure.
            if (!copied)
            {
                try
                {
                    copied = Clipboard.GetText() == ContactEmail;
                }
                catch (Exception)
                {
                }
            }
            if (copied)
            {
                // Success only relabels the button, with no dialog. The early return keeps the
                // failure message from showing.
                EmailButton.Content = $"{ContactEmail}（已复制）";
                return;
            }

            MessageBox.Show(this, "复制失败，请手动记下邮箱地址。", "关于",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
