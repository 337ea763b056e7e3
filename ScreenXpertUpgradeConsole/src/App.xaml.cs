using System.Windows;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// Opens the page that matches where the upgrade stands: finished -> download page,
    /// confirmed -> progress page, else the wizard.
    /// </summary>
    public partial class App : Application
    {
        public static ScreenXpertUpgradeConsoleWizard WizardForm;
        public static ScreenXpertUpgradeConsoleProgress ProgressForm;
        public static ScreenXpertRestartDialog RestartForm;
        public static ScreenXpertUpgradeConsoleDownload DownloadForm;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Utility.InitScreenXpertRPCClientDll();
            if (Utility.GetFinishState())
            {
                DownloadForm = new ScreenXpertUpgradeConsoleDownload();
                DownloadForm.Show();
            }
            else if (Utility.GetConfirmState())
            {
                ProgressForm = new ScreenXpertUpgradeConsoleProgress();
                ProgressForm.Show();
            }
            else
            {
                WizardForm = new ScreenXpertUpgradeConsoleWizard();
                WizardForm.Show();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The BI events of the last page are written before the process ends.
            BIManager.WaitForPendingEvents();
            Utility.ShutDownScreenXpertRPCClientDll();
            base.OnExit(e);
        }
    }
}
