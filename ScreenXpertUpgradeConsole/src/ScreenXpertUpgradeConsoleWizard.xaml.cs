using System.Windows;
using BusinessIntelligenceCollection.Collection;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// Step 1 of the upgrade. Next hides it and shows the notice page, whose Back shows it again.
    /// </summary>
    public partial class ScreenXpertUpgradeConsoleWizard : Window
    {
        private ScreenXpertUpgradeConsoleNotice noticeForm = null;

        public ScreenXpertUpgradeConsoleWizard()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as Window).WindowState = WindowState.Maximized;

            BIManager.BISendEventNoWait(
                "Page_Step1_Entry",
                BI_BEHAVIOR.BI_BEHAVIOR_ENTER_PAGE,
                BI_PAGES.BI_PAGE_CONSULIST_BASE,
                1);
        }

        private void Next_Button_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            if (noticeForm == null)
            {
                noticeForm = new ScreenXpertUpgradeConsoleNotice();
            }
            noticeForm.Show();
        }

        /// <summary>
        /// A hidden notice page would keep the application alive, so closing step 1 ends it.
        /// </summary>
        private void Wizard_Close(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
