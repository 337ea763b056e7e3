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

        /// <summary>
        /// The wizard is only hidden, so closing the dialog must end the application too.
        /// </summary>
        private void Restart_Close(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
