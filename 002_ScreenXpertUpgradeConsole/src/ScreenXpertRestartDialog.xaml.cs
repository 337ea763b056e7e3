using System.Windows;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// Opened when the notice page is closed: restart now, or end the application.
    /// </summary>
    public partial class ScreenXpertRestartDialog : Window
    {
        public ScreenXpertRestartDialog()
        {
            InitializeComponent();
        }

        private void Restart_Button_Click(object sender, RoutedEventArgs e)
        {
            Utility.RebootSystem();
        }

        private void Later_Button_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
