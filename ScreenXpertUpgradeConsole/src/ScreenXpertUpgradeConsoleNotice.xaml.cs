/*
 * A WPF window that checks whether the machine is ready for an upgrade and shows a pass or warning
 * icon for each of three conditions: battery, AC power and internet being unavailable. The upgrade
 * button becomes enabled only when all three pass. Loading maximizes the window, sends a
 * page-entry event and runs the check, and the check, disable and start buttons rerun it. Starting
 * replaces this window with a new progress window held in App. A window hook keeps the window from
 * being moved, or restored while maximized.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.Windows.Interop;
using BusinessIntelligenceCollection;

using BusinessIntelligenceCollection.Collection;
using Collection = BusinessIntelligenceCollection.Collection;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// ScreenXpertUpgradeConsoleNotice.xaml 的交互逻辑
    /// </summary>
    public partial class ScreenXpertUpgradeConsoleNotice : Window
    {
        //重写Window过程
        const int WM_SYSCOMMAND = 0x0112;

        /// <summary>
        /// Compared in WndProc against the WM_SYSCOMMAND wParam after masking with 0xfff0.
        /// </summary>
        const int SC_MOVE = 0xF010;
        const int SC_RESTORE = 0xF120;

        public ScreenXpertUpgradeConsoleNotice()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each condition shows either its check icon or its notice icon, and any failure clears
        /// ReadyStatus. Step 4 decides from the check icons instead, which agrees because every
        /// failing branch also collapses its check icon. For example, if battery passes and AC
        /// fails, the result is false and Upgrade_disabled is shown.
        /// </summary>
        private bool CheckUpdateEnvReady()
        {
            bool ReadyStatus = true;

            //1.读取电量
            if(Utility.CheckBatteryState())
            {
                Battery_life_check.Visibility = Visibility.Visible;
                Battery_life_notice.Visibility = Visibility.Collapsed;
            }
            else
            {
                Battery_life_check.Visibility = Visibility.Collapsed;
                Battery_life_notice.Visibility = Visibility.Visible;
                ReadyStatus = false;
            }

            //2.AC方式
            if(Utility.CheckACState())
            {
                AC_mode_check.Visibility = Visibility.Visible;
                AC_mode_notice.Visibility = Visibility.Collapsed;
            }
            else
            {
                AC_mode_check.Visibility = Visibility.Collapsed;
                AC_mode_notice.Visibility = Visibility.Visible;
                ReadyStatus = false;
            }

            //3.网络已经断开
            if(!Utility.IsInternetAvailable())
            {
                // The test is inverted: internet not being available counts as a pass, and
                // Disable_disabled replaces Disable_enabled.
                Disable_network_adaptor_check.Visibility = Visibility.Visible;
                Disable_network_adaptor_notice.Visibility = Visibility.Collapsed;
                Disable_enabled.Visibility = Visibility.Collapsed;
                Disable_disabled.Visibility = Visibility.Visible;
            }
            else
            {
                Disable_network_adaptor_check.Visibility = Visibility.Collapsed;
                Disable_network_adaptor_notice.Visibility = Visibility.Visible;
                Disable_enabled.Visibility = Visibility.Visible;
                Disable_disabled.Visibility = Visibility.Collapsed;
                ReadyStatus = false;
            }

            //4.如果准备就绪，则启用升级按钮
            if(Battery_life_check.Visibility == Visibility.Visible 
                && AC_mode_check.Visibility == Visibility.Visible
                && Disable_network_adaptor_check.Visibility == Visibility.Visible)
            {
                Upgrade_enabled.Visibility = Visibility.Visible;
                Upgrade_disabled.Visibility = Visibility.Collapsed;
            }  
            else
            {
                Upgrade_enabled.Visibility = Visibility.Collapsed;
                Upgrade_disabled.Visibility = Visibility.Visible;
            }

            return ReadyStatus;
        }
        //返回上一页
        private void NoticePage_Back_Button_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            //回退上一页
            App.WizardForm.Show();
        }

        //开始更新按钮
        private void StartUpdate_Button_Click(object sender, RoutedEventArgs e)
        {
            // The check reruns at click time so the result reflects the current state rather than
            // the state at load. On failure the Warning_fail overlay appears and the window stays
            // open.
            if(CheckUpdateEnvReady() == false)
            {
                Warning_fail.Visibility = Visibility.Visible;
                return;
            }
            // Passes 1 to Utility.SetConfirmState before the window switch.
            Utility.SetConfirmState(1);
            this.Hide();
            // A new progress window is built on each successful click, and App.ProgressForm then
            // points to it.
            App.ProgressForm = new ScreenXpertUpgradeConsoleProgress();
            App.ProgressForm.Show();
        }

        //加载的时候，全屏展开
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as Window).WindowState = WindowState.Maximized;

            BIManager.BISendEventNoWait(
                "Page_Step2_Entry",
                Collection.BI_BEHAVIOR.BI_BEHAVIOR_ENTER_PAGE,
                Collection.BI_PAGES.BI_PAGE_CONSULIST_BASE,
                1);



            // Runs the check once on load, so the icons and the upgrade button match the state
            // when the page first appears.
            CheckUpdateEnvReady();
        }

        //自定义监测按钮
        private void Check_Button_Click(object sender, RoutedEventArgs e)
        {
            if(CheckUpdateEnvReady() == false)
            {
                Warning_fail.Visibility = Visibility.Visible;
                return;
            }
            Warning_Success.Visibility = Visibility.Visible;  
        }
        //Disable按钮
        private void Disable_Button_Click(object sender, RoutedEventArgs e)
        {
            // Calls Utility.CheckNetWorkState, then reruns the check so the network icons and the
            // upgrade button are refreshed.
            Utility.CheckNetWorkState();
            CheckUpdateEnvReady();
        }

        //弹窗确定按钮
        private void Warning_fail_OK_Button_Click(object sender, RoutedEventArgs e)
        {
            Warning_fail.Visibility = Visibility.Collapsed;
        }

        private void Warning_Success_OK_Button_Click(object sender, RoutedEventArgs e)
        {
            Warning_Success.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Handles the Closing event without setting Cancel, so the close goes ahead. It sends two
        /// leave-page events and then opens a new restart dialog stored in App.RestartForm.
        /// </summary>
        private void Notice_Close(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //用户采集
            //1.关闭窗口
            BIManager.BISendEventNoWait(
                "Page_Check",
                Collection.BI_BEHAVIOR.BI_BEHAVIOR_LEAVE_PAGE,
                Collection.BI_PAGES.BI_PAGE_CHECK,
                1);

            //2.总窗口关闭
            BIManager.BISendEventNoWait(
                "Page_Step2_Close",
                Collection.BI_BEHAVIOR.BI_BEHAVIOR_LEAVE_PAGE,
                Collection.BI_PAGES.BI_PAGE_CONSULIST_BASE,
                1);

            App.RestartForm = new ScreenXpertRestartDialog();
            App.RestartForm.Show();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            HwndSource source = HwndSource.FromHwnd(helper.Handle);
            // The hook needs a window handle, which exists by SourceInitialized; registering it
            // earlier would have no HwndSource to attach to.
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                // The low four bits are cleared before comparing. For example, 0xF012 & 0xfff0
                // gives 0xF010, which equals SC_MOVE and is swallowed.
                int command = wParam.ToInt32() & 0xfff0;
                if (command == SC_MOVE)
                {
                    handled = true;
                }
                else if (command == SC_RESTORE)
                {
                    // A restore is blocked only while maximized; in any other state it passes
                    // through to default handling.
                    if (WindowState == WindowState.Maximized)
                    {
                        handled = true;
                    }
                    
                }
            }
            // The return value is always zero; the handled flag alone decides whether WPF passes
            // the message on.
            return IntPtr.Zero;
        }
    }
}
