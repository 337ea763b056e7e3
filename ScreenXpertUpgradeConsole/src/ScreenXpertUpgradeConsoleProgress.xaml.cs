/*
 * Shows a full-screen progress display for a multi-stage system upgrade. A BackgroundWorker polls
 * the upgrade state every half second, and bw_ProgressChanged, on the UI thread, turns each state
 * code into a percentage, a status line and visible step markers. Window_Loaded starts a dot
 * animation thread and eight detection threads, then either goes straight to the finished or error
 * display or starts the worker, which calls Utility.StartUpGrade once before polling.
 * Window-message hooks block moving, restoring and closing the window until success removes the
 * close hook, hides this window and shows the download window through App.DownloadForm, which also
 * stops the animation. Some stages first check power, battery, network or download preconditions,
 * and some shut down or reboot when Utility flags ask for it.
 */
using BusinessIntelligenceCollection.Collection;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// Interaction logic for ScreenXpertUpgradeConsoleProgress.xaml
    /// </summary>
    public partial class ScreenXpertUpgradeConsoleProgress : Window
    {
        /// <summary>
        /// Menu flags for EnableMenuItem. Because MF_BYCOMMAND is zero, passing MF_GRAYED alone
        /// grays the item whose command ID is given, here SC_CLOSE.
        /// </summary>
        const uint MF_BYCOMMAND = 0x00000000;
        const uint MF_GRAYED = 0x00000001;
        const uint MF_ENABLED = 0x00000000;
        const uint SC_CLOSE = 0xF060;

        /// <summary>
        /// Message IDs and system-command values compared in the two hooks. The SC_ values are
        /// matched against wParam after its low four bits are masked off.
        /// </summary>
        const int WM_SHOWWINDOW = 0x00000018;
        const int WM_CLOSE = 0x10;
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_MOVE = 0xF010;
        const int SC_RESTORE = 0xF120;

        /// <summary>
        /// With bRevert false, GetSystemMenu returns the window's own system menu, which can then
        /// be changed in place.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// Graying the SC_CLOSE item disables both the Close menu entry and the title-bar close
        /// button.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// Created only by initBackgroundWorker. It stays null when the upgrade had already
        /// finished or failed at load, because the worker is never set up in that case.
        /// </summary>
        private BackgroundWorker bw = null;
        /// <summary>
        /// Loop condition of bw_DoWork. Set true by the worker when a poll returns the success
        /// state, or by Window_Loaded when the upgrade had already succeeded.
        /// </summary>
        private bool isUpdateSuccess = false;
        /// <summary>
        /// Last registry CurrentMessage sent as an analytics event. Only a message that differs
        /// from it is sent again, so a repeated poll of the same stage sends nothing.
        /// </summary>
        public string Previous_Status = "";
        public ScreenXpertUpgradeConsoleProgress()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once the window is laid out. It starts the helper threads first, so they run even
        /// when no upgrade worker follows, and then picks one of three paths from the current
        /// upgrade state.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as Window).WindowState = WindowState.Maximized;
            // Buffer that GetCurrentUpdateState fills with the text of the current state.
            StringBuilder sb = new StringBuilder(256);

            // The animation thread ends after App.DownloadForm is set. It and the detection threads,
            // which never return, are background threads: closing the application ends them.
            Thread dotAnimation = new Thread(Animation_dot) { IsBackground = true };
            dotAnimation.Start();

            // One background thread per Utility detection routine, each started before the state
            // check so that it runs on every path through this method.
            Thread atkInfUpdateReturnCode = new Thread(Utility.AtkInfUpdate_DetectReturnCode) { IsBackground = true };
            atkInfUpdateReturnCode.Start();

            Thread factoryToolReturnCode = new Thread(Utility.FactoryTool_DetectReturnCode) { IsBackground = true };
            factoryToolReturnCode.Start();

            Thread g1UWPRemoveReturnCode = new Thread(Utility.G1UWPRemove_DetectReturnCode) { IsBackground = true };
            g1UWPRemoveReturnCode.Start();

            Thread goodixReturnCode = new Thread(Utility.Goodix_DetectReturnCode) { IsBackground = true };
            goodixReturnCode.Start();

            Thread goodixResetReturnCode = new Thread(Utility.GoodixReset_DetectReturnCode) { IsBackground = true };
            goodixResetReturnCode.Start();

            Thread goodixUpdateBinReturnCode = new Thread(Utility.GoodixUpdateBin_DetectReturnCode) { IsBackground = true };
            goodixUpdateBinReturnCode.Start();

            Thread goodixUpdateCfgReturnCode = new Thread(Utility.GoodixUpdateCfg_DetectReturnCode) { IsBackground = true };
            goodixUpdateCfgReturnCode.Start();

            Thread screenXpertInfReturnCode = new Thread(Utility.ScreenXpertInf_DetectReturnCode) { IsBackground = true };
            screenXpertInfReturnCode.Start();

            // If the upgrade has already finished or failed, the worker is never started. A
            // finished upgrade goes on to the download page as a polled success does; after an
            // error this window stays on its message and can be closed.
            if (Utility.GetCurrentUpdateState(sb) == (int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_SUCCESS)
            {
                // Already-finished case: isUpdateSuccess is set first, then bw_ProgressChanged is
                // called directly on the UI thread with the success code. That runs the same
                // completion steps a polled success would: hook removal, SetFinishState, an
                // analytics event and the switch to the download window.
                ProgressPage_ProgressBar.Text = "100%";
                ProgressPage_Content_Label.Text = sb.ToString();
                isUpdateSuccess = true;
                bw_ProgressChanged(this, new ProgressChangedEventArgs((int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_SUCCESS, sb.ToString()));
                return;
            }
            else if (Utility.GetCurrentUpdateState(sb) == (int)SXUpdateStatus.SXUpdateStatus_ERROR)
            {
                // The error path removes only the close-blocking hook. WndProc stays attached, so
                // moving and restoring remain blocked while the window can now be closed.
                ProgressPage_Content_Label.Text = "There are some upgrading error happened ,\n please contact technical support!";
                (PresentationSource.FromVisual(this) as HwndSource)?.RemoveHook(hwndSourceHook);
                return;
            }

            // Reached only when the state is neither success nor error, so the worker and its
            // event handlers are wired up here before the first run.
            initBackgroundWorker();

            // The worker was created on the line above, so IsBusy is false here and RunWorkerAsync
            // always starts it.
            if (!bw.IsBusy)
            {
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// The native window handle first exists at this point, so this is the earliest place the
        /// hooks can be attached. Both hooks then see every message sent to this window.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HwndSource is looked up through the visual tree here and through the window
            // handle below. Both refer to the same window, so the two hooks sit on one message
            // source.
            HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
            if (src != null)
            {
                src.AddHook(hwndSourceHook);
            }

            WindowInteropHelper helper = new WindowInteropHelper(this);
            HwndSource hs = HwndSource.FromHwnd(helper.Handle);
            // WndProc is never removed, so its move and restore blocking lasts for the whole life
            // of the window.
            hs.AddHook(WndProc);
        }

        /// <summary>
        /// Blocks moving the window, and restoring it while it is maximized, so it stays
        /// full-screen. All other messages pass through unchanged.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                // The system uses the low four bits of wParam internally, so they are masked off
                // before comparing. For example, a title-bar drag sends 0xF012, and 0xF012 &
                // 0xFFF0 = 0xF010 = SC_MOVE, so a drag is blocked just like a keyboard move.
                int menu = wParam.ToInt32() & 0xfff0;
                if (menu == SC_MOVE)
                {
                    handled = true;
                }
                else if (menu == SC_RESTORE && this.WindowState == WindowState.Maximized)
                {
                    // Restore is refused only while maximized, which keeps the window from leaving
                    // full-screen through the system menu or a title-bar double-click.
                    handled = true;
                }
            }

            // When handled is set, WPF returns this zero to the system and does not process the
            // message any further.
            return IntPtr.Zero;
        }

        private IntPtr hwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Each time the window is shown, the Close item of its system menu is grayed again.
            if (msg == WM_SHOWWINDOW)
            {
                IntPtr hMenu = GetSystemMenu(hwnd, false);
                if (hMenu != IntPtr.Zero)
                {
                    EnableMenuItem(hMenu, SC_CLOSE, MF_GRAYED);
                }
            }
            else if (msg == WM_CLOSE)
            {
                // Swallowing WM_CLOSE blocks Alt+F4 and the title-bar close, so Closing never
                // fires while this hook is attached. The hook is removed on success, or at load
                // when the upgrade has already failed.
                handled = true;
            }

            return IntPtr.Zero;
        }
        /// <summary>
        /// Sets up the worker that runs the upgrade and its polling. ReportProgress throws
        /// InvalidOperationException unless WorkerReportsProgress is true. Because RunWorkerAsync
        /// is called from the UI thread, ProgressChanged and RunWorkerCompleted are raised back on
        /// that thread, so those handlers can touch controls.
        /// </summary>
        private void initBackgroundWorker()
        {
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = false;

            bw.DoWork += bw_DoWork;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
        }

        /// <summary>
        /// Runs on a worker thread. It starts the upgrade once, then polls the state and forwards
        /// each known state code, with its text, to bw_ProgressChanged through ReportProgress until
        /// the success state is seen.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            StringBuilder sb = new StringBuilder(256);
            Utility.StartUpGrade();
            while (!isUpdateSuccess)
            {
                // GetCurrentUpdateState writes into the reused buffer, so it is emptied before
                // each poll to keep the previous poll's text out of the report.
                sb.Clear();
                // Each known state is reported with its own enum value as the progress number.
                // bw_ProgressChanged casts that number back to the enum, so the value is a state
                // code, not a percentage.
                switch (Utility.GetCurrentUpdateState(sb))
                {
                    case (int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_INIT:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_INIT, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_PREREQUISTS:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_PREREQUISTS, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_START:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_START, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_BIOS_UPDATING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_BIOS_UPDATING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_BIOS_UPDATED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_BIOS_UPDATED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_GOODIX_UPDATING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_GOODIX_UPDATING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_GOODIX_UPDATED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_GOODIX_UPDATED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G1UWP_REMOVING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G1UWP_REMOVING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G1UWP_REMOVED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G1UWP_REMOVED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G1DRIVER_REMOVING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G1DRIVER_REMOVING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G1DRIVER_REMOVED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G1DRIVER_REMOVED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_NVRAM_ADDING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_NVRAM_ADDING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_NVRAM_ADDED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_NVRAM_ADDED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_FACTORYTOOL_SETTING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_FACTORYTOOL_SETTING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_FACTORYTOOL_SET:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_FACTORYTOOL_SET, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_ATKINF_UPDATING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_ATKINF_UPDATING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_ATKINF_UPDATED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_ATKINF_UPDATED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G2INF_INSTALLING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2INF_INSTALLING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G2INF_INSTALLED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2INF_INSTALLED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G2VIDEO_COPYING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2VIDEO_COPYING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G2VIDEO_COPIED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2VIDEO_COPIED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_NETWORK_RESTORING:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_NETWORK_RESTORING, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_NETWORK_RESTORED:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_NETWORK_RESTORED, sb.ToString());
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_SUCCESS:
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_G2UPGRADE_SUCCESS, sb.ToString());
                        // The flag is set after the success report is queued, so the loop ends
                        // after this iteration's sleep and the worker completes.
                        isUpdateSuccess = true;
                        break;
                    case (int)SXUpdateStatus.SXUpdateStatus_ERROR:
                        // The error state does not set the flag, so polling continues and the
                        // error is reported again every cycle while the state remains.
                        bw.ReportProgress((int)SXUpdateStatus.SXUpdateStatus_ERROR, sb.ToString());
                        break;
                    default:
                        // An unrecognised state is reported as 0 with no text. bw_ProgressChanged
                        // still reads the registry message, but its switch changes nothing unless
                        // 0 is one of the states it handles.
                        bw.ReportProgress(0);
                        break;
                }
                // Polling interval of 500 ms, which gives about two progress reports per second.
                Thread.Sleep(500);


            }

        }

        /// <summary>
        /// Runs on the UI thread for each worker report and for the direct call from Window_Loaded.
        /// It sends analytics for changed status text, then updates the percentage, label and
        /// markers for the reported state.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SXUpdateStatus status = (SXUpdateStatus)e.ProgressPercentage;

            // Registry.GetValue returns the given default when the value is absent under an
            // existing key.
            string CurrentMessage =
                Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\ScreenXpertUpgrade", "CurrentMessage", "").ToString();

            // Polls repeat the same message many times, so analytics are sent only on a change:
            // one status event and one step-3 page event per new message.
            if (CurrentMessage != Previous_Status)
            {
                BIManager.BISendEventNoWait("Status_" + CurrentMessage, BI_BEHAVIOR.BI_BEHAVIOR_STATUS_UPDATE, BI_PAGES.CONSOLE_PROGRESS_PAGE, 1);
                BIManager.BISendEventNoWait("Page_Step3_" + CurrentMessage, BI_BEHAVIOR.BI_BEHAVIOR_STATUS_UPDATE, BI_PAGES.CONSOLE_PROGRESS_STEP3_PAGE, 1);
                Previous_Status = CurrentMessage;
            }

            // Each stage has an "in progress" and a "done" state. The percentage usually stays
            // level as a stage starts and rises when it ends, for example NVRAM_ADDING 60% and
            // NVRAM_ADDED 68%; some pairs, such as BIOS_UPDATING 30% and BIOS_UPDATED 35%, rise at
            // both.
            switch (status)
            {
                case SXUpdateStatus.SXUpdateStatus_G2UPGRADE_INIT:
                    ProgressPage_ProgressBar.Text = "5%";
                    ProgressPage_Content_Label.Text = "ScreenXpert Upgrade Init";
                    Progress_status_15.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G2UPGRADE_PREREQUISTS:
                    ProgressPage_ProgressBar.Text = "10%";
                    ProgressPage_Content_Label.Text = "Prerequists check success";
                    Progress_status_15.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G2UPGRADE_START:
                    ProgressPage_ProgressBar.Text = "20%";
                    ProgressPage_Content_Label.Text = "Start upgrading";
                    Progress_status_15.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_BIOS_UPDATING:
                    // Each in-progress stage except network restoring first checks the
                    // precondition state. That may bring up the error overlay before the stage's
                    // text and markers are set.
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "30%";
                    ProgressPage_Content_Label.Text = "Updating BIOS";
                    Progress_status_30.Visibility = Visibility.Visible;
                    Progress_grid1.Visibility = Visibility.Visible;
                    // Only the BIOS stage checks the shutdown flag. The label is changed before
                    // ShutDownSystem is called, so "First Shutdown" is the last text written.
                    if (Utility.GetShutDownFlag())
                    {
                        ProgressPage_Content_Label.Text = "First Shutdown";
                        Utility.ShutDownSystem();
                    }
                    break;
                case SXUpdateStatus.SXUpdateStatus_BIOS_UPDATED:
                    ProgressPage_ProgressBar.Text = "35%";
                    ProgressPage_Content_Label.Text = "Finish BIOS update";
                    Progress_status_30.Visibility = Visibility.Visible;
                    Progress_grid1.Visibility = Visibility.Collapsed;
                    break;
                case SXUpdateStatus.SXUpdateStatus_GOODIX_UPDATING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "35%";
                    ProgressPage_Content_Label.Text = "Updating Gooidx FW";
                    Progress_status_30.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_GOODIX_UPDATED:
                    ProgressPage_ProgressBar.Text = "45%";
                    ProgressPage_Content_Label.Text = "Finish Goodix FW update";
                    Progress_status_45.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G1UWP_REMOVING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "45%";
                    ProgressPage_Content_Label.Text = "Removing ScreenPad UWP";
                    Progress_status_45.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G1UWP_REMOVED:
                    ProgressPage_ProgressBar.Text = "50%";
                    ProgressPage_Content_Label.Text = "ScreenPad UWP Removed";
                    Progress_status_45.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G1DRIVER_REMOVING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "50%";
                    ProgressPage_Content_Label.Text = "ScreenPad Driver Removing";
                    Progress_status_45.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G1DRIVER_REMOVED:
                    ProgressPage_ProgressBar.Text = "60%";
                    ProgressPage_Content_Label.Text = "ScreenPad Driver Removed";
                    Progress_status_60.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_NVRAM_ADDING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "60%";
                    ProgressPage_Content_Label.Text = "Apply NVRAM Setting";
                    Progress_status_60.Visibility = Visibility.Visible;
                    // The NVRAM, factory tool and INF-install stages check the reboot flag and,
                    // when it is set, show "Rebooting" and restart the system.
                    if (Utility.GetRebootFlag())
                    {
                        ProgressPage_Content_Label.Text = "Rebooting";
                        Utility.RebootSystem();
                    }
                    break;
                case SXUpdateStatus.SXUpdateStatus_NVRAM_ADDED:
                    ProgressPage_ProgressBar.Text = "68%";
                    ProgressPage_Content_Label.Text = "NVRAM Setting applying finished";
                    Progress_status_68.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_FACTORYTOOL_SETTING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "75%";
                    ProgressPage_Content_Label.Text = "Factory tool setting";
                    Progress_status_75.Visibility = Visibility.Visible;
                    // The second info grid is shown while the factory tool step runs and collapsed
                    // when it is done, mirroring the first grid during the BIOS step.
                    Progress_grid2.Visibility = Visibility.Visible;
                    if (Utility.GetRebootFlag())
                    {
                        ProgressPage_Content_Label.Text = "Rebooting";
                        Utility.RebootSystem();
                    }
                    break;
                case SXUpdateStatus.SXUpdateStatus_FACTORYTOOL_SET:
                    ProgressPage_ProgressBar.Text = "82%";
                    ProgressPage_Content_Label.Text = "Factory tool setting is finished";
                    Progress_status_82.Visibility = Visibility.Visible;
                    Progress_grid2.Visibility = Visibility.Collapsed;
                    break;
                case SXUpdateStatus.SXUpdateStatus_ATKINF_UPDATING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "82%";
                    ProgressPage_Content_Label.Text = "Updating Atk INF";
                    Progress_status_82.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_ATKINF_UPDATED:
                    ProgressPage_ProgressBar.Text = "90%";
                    ProgressPage_Content_Label.Text = "Atk INF Updated";
                    Progress_status_90.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G2INF_INSTALLING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "90%";
                    ProgressPage_Content_Label.Text = "Installing ScreenXpert INF";
                    Progress_status_90.Visibility = Visibility.Visible;
                    if (Utility.GetRebootFlag())
                    {
                        ProgressPage_Content_Label.Text = "Rebooting";
                        Utility.RebootSystem();
                    }
                    break;
                case SXUpdateStatus.SXUpdateStatus_G2INF_INSTALLED:
                    ProgressPage_ProgressBar.Text = "93%";
                    ProgressPage_Content_Label.Text = "ScreenXpert INF installed";
                    Progress_status_90.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G2VIDEO_COPYING:
                    CheckCriticalElementState();
                    ProgressPage_ProgressBar.Text = "93%";
                    ProgressPage_Content_Label.Text = "Copy video material";
                    Progress_status_90.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G2VIDEO_COPIED:
                    ProgressPage_ProgressBar.Text = "95%";
                    ProgressPage_Content_Label.Text = "Video material is ready";
                    Progress_status_90.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_NETWORK_RESTORING:
                    ProgressPage_ProgressBar.Text = "95%";
                    ProgressPage_Content_Label.Text = "Restoring Environment";
                    Progress_status_90.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_NETWORK_RESTORED:
                    ProgressPage_ProgressBar.Text = "98%";
                    ProgressPage_Content_Label.Text = "Environment is ready";
                    Progress_status_90.Visibility = Visibility.Visible;
                    break;
                case SXUpdateStatus.SXUpdateStatus_G2UPGRADE_SUCCESS:
                    ProgressPage_ProgressBar.Text = "100%";
                    // The success text comes from the application resource dictionary.
                    // FindResource throws when the key is not found.
                    ProgressPage_Content_Label.Text = (string)Application.Current.FindResource("G2UPGRADE_SUCCESS");
                    Progress_status_100.Visibility = Visibility.Visible;

                    // Detaching the close-blocking hook lets the window be closed again. The move
                    // and restore blocking in WndProc stays attached.
                    HwndSource src = PresentationSource.FromVisual(this) as HwndSource;
                    if (src != null)
                    {
                        src.RemoveHook(hwndSourceHook);
                    }
                    // SetFinishState is called before the window switch.
                    Utility.SetFinishState();
                    BIManager.BISendEventNoWait("Page_Install_UWP", BI_BEHAVIOR.BI_BEHAVIOR_ENTER, BI_PAGES.CONSOLE_MAIN_PAGE, 1);

                    // The window is hidden rather than closed. Assigning App.DownloadForm also
                    // ends the Animation_dot loop at its next check.
                    Hide();
                    App.DownloadForm = new ScreenXpertUpgradeConsoleDownload();
                    App.DownloadForm.Show();
                    break;
                case SXUpdateStatus.SXUpdateStatus_ERROR:
                    ProgressPage_ProgressBar.Text = "0%";
                    ProgressPage_Content_Label.Text = (string)Application.Current.FindResource("ERROR");
                    // Queues the third-dot frame on the dispatcher.
                    Progress_dot3();
                    BIManager.BISendEventNoWait("Error", BI_BEHAVIOR.BI_BEHAVIOR_LOGS, BI_PAGES.CONSOLE_ERROR_PAGE, 1);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Raised once bw_DoWork returns, which happens after a success poll, or when it throws, in
        /// which case e.Error holds the exception. Nothing in this class cancels the worker, and
        /// the success path has already hidden this window by the time this text is set.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == true)
            {
                ProgressPage_Content_Label.Text = "Cancel";
            }
            else if (e.Error != null)
            {
                ProgressPage_Content_Label.Text = "Error: " + e.Error.Message;
            }
            else
            {
                ProgressPage_Content_Label.Text = "Finished";
            }
        }
        /// <summary>
        /// Called at the start of most in-progress stages. It maps the precondition state from
        /// Utility to the error overlay: Error_Handling is the overlay and the other elements are
        /// its panels. Ready collapses every panel and leaves only the enabled continue button
        /// visible.
        /// </summary>
        private void CheckCriticalElementState()
        {
            switch (Utility.GetCriticalElementState())
            {
                case (int)SXCriticalElement.SXCriticalElement_Ready:
                    LoggerManager.TraceMessage("SXCriticalElement_Ready");
                    Error_Handling.Visibility = Visibility.Collapsed;
                    AC_mode.Visibility = Visibility.Collapsed;
                    Battery_life.Visibility = Visibility.Collapsed;
                    Network.Visibility = Visibility.Collapsed;
                    Update_fail.Visibility = Visibility.Collapsed;
                    Adaptor_Continue_Disable_Button.Visibility = Visibility.Collapsed;
                    Adaptor_Continue_Button.Visibility = Visibility.Visible;
                    break;
                case (int)SXCriticalElement.SXCriticalElement_NoAC:
                    LoggerManager.TraceMessage("Please plug in ac adapter!");
                    Error_Handling.Visibility = Visibility.Visible;
                    AC_mode.Visibility = Visibility.Visible;
                    // With no AC reported, the continue button is enabled only if CheckACState
                    // confirms power at this moment. Otherwise its disabled twin is shown instead.
                    if (Utility.CheckACState())
                    {
                        Adaptor_Continue_Disable_Button.Visibility = Visibility.Collapsed;
                        Adaptor_Continue_Button.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        Adaptor_Continue_Disable_Button.Visibility = Visibility.Visible;
                        Adaptor_Continue_Button.Visibility = Visibility.Collapsed;
                    }
                    break;
                // This case only shows the battery panel. It does not set either continue button.
                case (int)SXCriticalElement.SXCriticalElement_BatteryNotEnough:
                    LoggerManager.TraceMessage("The Battery life is too low! Need larger than 66%!");
                    Error_Handling.Visibility = Visibility.Visible;
                    Battery_life.Visibility = Visibility.Visible;
                    break;
                case (int)SXCriticalElement.SXCriticalElement_NetworkFail:
                    Error_Handling.Visibility = Visibility.Visible;
                    Network.Visibility = Visibility.Visible;
                    LoggerManager.TraceMessage("The network adapter can not be disable!");
                    break;
                // Shows the download-failure panel. The logged text is the only record of what led
                // to this state.
                case (int)SXCriticalElement.SXCriticalElement_DownloadFail:
                    Error_Handling.Visibility = Visibility.Visible;
                    Update_fail.Visibility = Visibility.Visible;
                    LoggerManager.TraceMessage("RetryFactoryTool failed up 4 times!");
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Shuts down the whole application. All helper threads are background threads, so they
        /// stop with it.
        /// </summary>
        private void Progress_Close(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Clicking toggles the first info grid between visible and collapsed. The two handlers
        /// below do the same for the second and third grids.
        /// </summary>
        private void Progress_info1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Progress_grid1.Visibility == Visibility.Collapsed)
            {
                Progress_grid1.Visibility = Visibility.Visible;
            }
            else
            {
                Progress_grid1.Visibility = Visibility.Collapsed;
            }
        }
        private void Progress_info2(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Progress_grid2.Visibility == Visibility.Collapsed)
            {
                Progress_grid2.Visibility = Visibility.Visible;
            }
            else
            {
                Progress_grid2.Visibility = Visibility.Collapsed;
            }
        }
        private void Progress_info3(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Progress_grid3.Visibility == Visibility.Collapsed)
            {
                Progress_grid3.Visibility = Visibility.Visible;
            }
            else
            {
                Progress_grid3.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Hides the overlay and its missing-file panel without any further check.
        /// </summary>
        private void File_miss_OK_Button_Click(object sender, RoutedEventArgs e)
        {
            Error_Handling.Visibility = Visibility.Collapsed;
            File_miss.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Clears the overlay only when CheckBatteryState passes. Otherwise it swaps the battery
        /// panel for the AC panel.
        /// </summary>
        private void Adaptor_OK_Button_Click(object sender, RoutedEventArgs e)
        {
            if (Utility.CheckBatteryState())
            {
                Error_Handling.Visibility = Visibility.Collapsed;
                AC_mode.Visibility = Visibility.Collapsed;
                Battery_life.Visibility = Visibility.Collapsed;
            }
            else
            {
                Error_Handling.Visibility = Visibility.Visible;
                Battery_life.Visibility = Visibility.Collapsed;
                AC_mode.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Rechecks AC power when the continue button is pressed. It closes the overlay if power is
        /// present and otherwise leaves the AC panel up.
        /// </summary>
        private void Adaptor_Continue_Button_Click(object sender, RoutedEventArgs e)
        {
            if (Utility.CheckACState())
            {
                Error_Handling.Visibility = Visibility.Collapsed;
                AC_mode.Visibility = Visibility.Collapsed;
                Battery_life.Visibility = Visibility.Collapsed;
            }
            else
            {
                Error_Handling.Visibility = Visibility.Visible;
                Battery_life.Visibility = Visibility.Collapsed;
                AC_mode.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// On failure the network panel stays up and only a log line is written.
        /// </summary>
        private void Network_OK_Button_Click(object sender, RoutedEventArgs e)
        {
            if (Utility.CheckNetWorkState())
            {
                Error_Handling.Visibility = Visibility.Collapsed;
                Network.Visibility = Visibility.Collapsed;
            }
            else
            {
                LoggerManager.TraceMessage("Disable Network Failed!");
            }
        }
        /// <summary>
        /// Called from the animation thread. BeginInvoke queues the change on the UI dispatcher at
        /// Background priority and returns at once, so the caller never waits on the UI thread.
        /// Each of the three methods shows one dot and collapses the other two.
        /// </summary>
        private void Progress_dot1()
        {
            Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(delegate ()
            {
                Progress__dot1.Visibility = Visibility.Visible;
                Progress__dot2.Visibility = Visibility.Collapsed;
                Progress__dot3.Visibility = Visibility.Collapsed;

            }));
        }
        private void Progress_dot2()
        {
            Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(delegate ()
            {
                Progress__dot1.Visibility = Visibility.Collapsed;
                Progress__dot2.Visibility = Visibility.Visible;
                Progress__dot3.Visibility = Visibility.Collapsed;

            }));
        }
        private void Progress_dot3()
        {
            Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(delegate ()
            {
                Progress__dot1.Visibility = Visibility.Collapsed;
                Progress__dot2.Visibility = Visibility.Collapsed;
                Progress__dot3.Visibility = Visibility.Visible;

            }));
        }
        /// <summary>
        /// Shows dot 1, 2, 3 in turn, one second apart, on its own thread. App.DownloadForm is
        /// checked only at the top of each three-second cycle, so the loop ends within about three
        /// seconds after the download window is created.
        /// </summary>
        private void Animation_dot()
        {
            while (true)
            {
                if (App.DownloadForm != null)
                {
                    break;
                }
                Progress_dot1();
                Thread.Sleep(1000);
                Progress_dot2();
                Thread.Sleep(1000);
                Progress_dot3();
                Thread.Sleep(1000);
            }
        }
    }
}
