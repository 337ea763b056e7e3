/*
 * Code-behind for the final window. On load it fills a buffer through Utility for each of two URLs
 * and keeps each URL in its hyperlink's Tag. A click opens the clicked link's Tag with
 * Process.Start. The window's Closing handler shuts down the whole application.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Documents;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// The last page: links to the UWP apps that the upgrade installs. Closing it ends the
    /// application.
    /// </summary>
    public partial class ScreenXpertUpgradeConsoleDownload : Window
    {
        public ScreenXpertUpgradeConsoleDownload()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StringBuilder url = new StringBuilder(1024);
            Utility.GetScreenXpertUWPUrl(url);
            ScreenXpert_UWP_Link.Tag = url.ToString();

            // Each URL gets its own new builder, so the second URL does not land after the first
            // in the same buffer.
            url = new StringBuilder(1024);
            Utility.GetAtkUWPUrl(url);
            Atk_UWP_Link.Tag = url.ToString();
        }

        private void UWP_Link_Click(object sender, RoutedEventArgs e)
        {
            Process.Start((string)((Hyperlink)sender).Tag);
        }

        private void Download_Close(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Shutdown ends the application even if other windows are open. The close is never
            // cancelled.
            Application.Current.Shutdown();
        }
    }
}
