/*
 * Static helpers for an upgrade console. They read per-model targets from an INI file through
 * kernel32 profile calls, query WMI for board, BIOS, driver and video data, and run SCHTASKS,
 * service executables, batch files and PowerShell as child processes, most of them hidden and
 * waited on. The CheckIsNeed* methods compare a detected version with a fixed or INI-supplied
 * threshold and return true when an update is needed. The *_DetectReturnCode methods loop forever
 * on named global events. On each signal they read return codes from the registry and send them as
 * BI events, caching some of them in public static string fields. Native entry points of an RPC
 * client DLL and an ETW logging DLL are declared here for callers elsewhere.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Management;
using System.Diagnostics;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using BusinessIntelligenceCollection;
using IWshRuntimeLibrary;
using BI_BEHAVIOR = BusinessIntelligenceCollection.Collection.BI_BEHAVIOR;
using BI_PAGES = BusinessIntelligenceCollection.Collection.BI_PAGES;

namespace ScreenXpertUpgradeConsole {
    /// <summary>
    /// Has only static members, so callers use it without an instance; the public string fields are
    /// shared mutable state that the *_BI methods overwrite each time they run.
    /// </summary>
    class Utility {

        /// <summary>
        /// INI section read by isModelSupport: the key is the baseboard product from
        /// WMIGetModelName, and the integer value 1 marks a supported model.
        /// </summary>
        public const string SXUPGRADE_MODEL_INI_SECTION_NAME = "Model";
        /// <summary>
        /// Both INI readers, isModelSupport and GetStandardBIOSVersion, look up this one file by
        /// model name.
        /// </summary>
        public const string SXUPGRADE_INIPATH = @"C:\Program Files\BRIVERIA\BRIVERIA ScreenPad2.0 Upgrade Tool\Data\ScreenXpertUpgrade.ini";
        /// <summary>
        /// Task name passed to SCHTASKS /create and /delete and to the native DisableTaskSchedule,
        /// so all three act on the same scheduled task.
        /// </summary>
        public const string consoleTaskScheduleName = "ScreenXpertUpgradeConsole";

        /// <summary>
        /// StartService looks the service up by this name, while InstallService and RemoveService
        /// run the executable at ServiceFilePath instead.
        /// </summary>
        public const string ServiceName = "ScreenXpertUpgradeServiceManager";

        public const string ServiceFilePath = @"C:\Program Files\BRIVERIA\BRIVERIA ScreenPad2.0 Upgrade Tool\Service\ScreenXpertUpgradeServiceManager.exe";

        /// <summary>
        /// Used by StartBIService through ServiceController; install and remove go through
        /// BIServiceFilePath.
        /// </summary>
        public const string BIServiceName = "BriveriaScreenXpertService";
        /// <summary>
        /// CopyBIFiles fills this folder, and InstallBIService and RemoveBIService run the
        /// executable from here.
        /// </summary>
        public const string BIServiceFilePath = @"C:\ProgramData\BRIVERIA\ScreenXpert\BriveriaScreenXpertService\BriveriaScreenXpertService.exe";

        public const string ConsoleName = "ScreenXpertUpgradeConsole";
        /// <summary>
        /// StartConsole launches this file and AddShortcut points the Start Menu shortcut at it.
        /// </summary>
        public const string ConsolePath = @"C:\Program Files\BRIVERIA\BRIVERIA ScreenPad2.0 Upgrade Tool\Client\ScreenXpertUpgradeConsole.exe";

        /// <summary>
        /// INI section read by GetStandardBIOSVersion; each key is a model name and each value a
        /// dotted BIOS name whose second part is the target.
        /// </summary>
        public const string SXUPGRADE_BIOS_INI_SECTION_NAME = "Bios";

        /// <summary>
        /// Full hive-prefixed form, as Registry.GetValue needs; the *_BI methods open the same key
        /// by the relative path under Registry.LocalMachine.
        /// </summary>
        public static string ScreenXpertUpgrade_Registry = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\ScreenXpertUpgrade";
        /// <summary>
        /// Each return-code field starts empty and holds the last value its *_BI method read and
        /// sent.
        /// </summary>
        public static string AtkInfUpdateReturnCode = "";
        public static string FactoryToolReturnCode = "";
        public static string G1UWPRemoveReturnCode = "";
        public static string GoodixResetReturnCode = "";
        public static string GoodixUpdateBinReturnCode = "";
        public static string GoodixUpdateCfgReturnCode = "";
        /// <summary>
        /// These three are filled only by GoodixReturnCode_BI, from three separate registry values.
        /// </summary>
        public static string GoodixFwVersion = "";
        public static string GoodixCfgVersion = "";
        public static string GoodixCfgCheckSum = "";
        public static string ScreenXpertInfReturnCode = "";

        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int description, int reservedValue);

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool InitScreenXpertRPCClientDll();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern void ShutDownScreenXpertRPCClientDll();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetModelName(StringBuilder modelname);

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CheckModelSupport();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetCriticalElementState();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SetConfirmState(int state);

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SetFinishState();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetFinishState();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool DisableTaskSchedule(StringBuilder taskname);

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetAtkUWPUrl(StringBuilder url);

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetScreenXpertUWPUrl(StringBuilder url);

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartUpGrade();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetConfirmState();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetCurrentUpdateState(StringBuilder state);

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetRebootFlag();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetShutDownFlag();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CheckBatteryState();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CheckACState();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CheckNetWorkState();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool RebootSystem();

        [DllImport("ScreenXpertRPCClientDll.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ShutDownSystem();

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileInt(string section, string key, int def, string filePath);

        [DllImport("ScreenXpertUpgradeConsoleETWDLL.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern void TraceLoggerWriteA(string message);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// Passed to WaitForSingleObject so the wait never times out.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint WAIT_ABANDONED = 0x00000080;
        private const uint WAIT_OBJECT_0 = 0x00000000;
        private const uint WAIT_TIMEOUT = 0x00000102;

        /// <summary>
        /// True when wininet reports any connection; which kind of connection is not checked.
        /// </summary>
        public static bool IsInternetAvailable() {

            int desc;

            return InternetGetConnectedState(out desc, 0);
        }
        public static string WMIGetModelName() {
            // A scope path with no server part targets the local machine's cimv2 namespace.
            ManagementScope scope = new ManagementScope(@"\root\cimv2");
            SelectQuery query = new SelectQuery("select Product from Win32_Baseboard");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
           
            // Returns the first board whose Product is non-null. If none has one, it falls through
            // to an empty string.
            foreach (ManagementObject mo in searcher.Get()) {

                try {
                    // A null Product makes ToString throw NullReferenceException, which is caught
                    // so that the next board is tried.
                    return mo.GetPropertyValue("Product").ToString();
                }
                catch (NullReferenceException) {
                    continue;
                }
            }
            return "";
        }

        public static bool isModelSupport() {
            // Only the exact value 1 counts. For example, a line "X=1" under [Model] gives true
            // for model X, while "X=0", any other number or a missing key (default -1) gives
            // false.
            if (GetPrivateProfileInt(SXUPGRADE_MODEL_INI_SECTION_NAME, WMIGetModelName(), -1, SXUPGRADE_INIPATH) == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Runs schtasks /delete synchronously; /f skips the confirmation prompt. The exit code is
        /// not read, so a task that does not exist goes unnoticed.
        /// </summary>
        public static void RemoveTaskSchedule() {
            // The third argument is passed to the logger as given.
            LoggerManager.TraceMessage("RemoveTaskSchedule Strt", "RemoveTaskSchedule", 153);

            Process removeTaskScheduleProc = new Process();
            removeTaskScheduleProc.StartInfo.FileName = "SCHTASKS.exe";
            removeTaskScheduleProc.StartInfo.Arguments = "/delete /tn " + consoleTaskScheduleName + " /f";
            removeTaskScheduleProc.StartInfo.ErrorDialog = true;
            removeTaskScheduleProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            removeTaskScheduleProc.Start();
            removeTaskScheduleProc.WaitForExit();

            LoggerManager.TraceMessage("RemoveTaskSchedule End", "RemoveTaskSchedule", 161);
        }

        public static void InstallTaskSchedule() {

            LoggerManager.TraceMessage("InstallTaskSchedule Strt", "InstallTaskSchedule", 166);

            Process installTaskScheduleProc = new Process();
            installTaskScheduleProc.StartInfo.FileName = "SCHTASKS.exe";
            // The XML path is wrapped in quotes because it contains spaces and would otherwise
            // split into several arguments.
            installTaskScheduleProc.StartInfo.Arguments = "/create /tn " + consoleTaskScheduleName + " /xml "+ "\""+ @"C:\Program Files\BRIVERIA\BRIVERIA ScreenPad2.0 Upgrade Tool\Client\ScreenXpertUpgradeConsole.xml"+"\"";
            installTaskScheduleProc.StartInfo.ErrorDialog = true;
            installTaskScheduleProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            installTaskScheduleProc.Start();
            // Blocks until schtasks finishes, so the task exists, or has failed, before the method
            // returns.
            installTaskScheduleProc.WaitForExit();

            LoggerManager.TraceMessage("InstallTaskSchedule End", "InstallTaskSchedule", 174);
        }

        /// <summary>
        /// Wraps the native call. Any exception, for example the DLL or entry point not loading, is
        /// logged instead of propagating, and the native bool result is discarded.
        /// </summary>
        public static void DisableTaskSchedule() {
            try {
                DisableTaskSchedule(new StringBuilder(consoleTaskScheduleName));
            } catch(Exception ex) {
                LoggerManager.TraceMessage(ex.ToString(), "DisableTaskSchedule", 187);
            }
        }

        /// <summary>
        /// Runs the service executable with -install and waits for it to finish. ErrorDialog asks
        /// the shell to show a dialog if the file cannot be started.
        /// </summary>
        public static void InstallService() {

            LoggerManager.TraceMessage("InstallService Strt", "InstallService", 198);

            Process installServiceProc = new Process();
            installServiceProc.StartInfo.FileName = ServiceFilePath;
            installServiceProc.StartInfo.Arguments = "-install";
            installServiceProc.StartInfo.ErrorDialog = true;
            installServiceProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            installServiceProc.Start();
            installServiceProc.WaitForExit();

            LoggerManager.TraceMessage("InstallService End", "InstallService", 206);
        }

        /// <summary>
        /// Unlike RemoveBIService it does not check that the file exists first, so Process.Start
        /// throws if ServiceFilePath is absent.
        /// </summary>
        public static void RemoveService() {

            LoggerManager.TraceMessage("RemoveService Strt", "RemoveService", 211);

            Process removeServiceProc = new Process();
            removeServiceProc.StartInfo.FileName = ServiceFilePath;
            removeServiceProc.StartInfo.Arguments = "-remove";
            removeServiceProc.StartInfo.ErrorDialog = true;
            removeServiceProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            removeServiceProc.Start();
            removeServiceProc.WaitForExit();

            LoggerManager.TraceMessage("RemoveService End", "RemoveService", 219);
        }

        /// <summary>
        /// Starts the service and waits up to 10 seconds for Running, logging the result.
        /// </summary>
        public static bool StartService() {
            
            LoggerManager.TraceMessage("StartService Strt", "StartService", 224);

            ServiceController sc = new ServiceController(ServiceName);
            TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
            // ServiceController.Start throws InvalidOperationException if the service is not
            // installed or cannot be started, so callers see an exception rather than false in
            // that case.
            sc.Start();
            // WaitForStatus polls and refreshes the controller, and throws
            // System.ServiceProcess.TimeoutException if Running is not reached within the timeout.
            sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

            if (sc.Status != ServiceControllerStatus.Running) {
                LoggerManager.TraceMessage("StartService Return false", "StartService", 234);
                return false;
            }

            LoggerManager.TraceMessage("StartService Return true", "StartService", 238);
            return true;
        }

        /// <summary>
        /// Runs the copied executable in ProgramData with -install and waits for it to finish.
        /// </summary>
        public static void InstallBIService() {

            LoggerManager.TraceMessage("InstallBIService Start", "InstallBIService", 248);

            Process installServiceProc = new Process();
            installServiceProc.StartInfo.FileName = BIServiceFilePath;
            installServiceProc.StartInfo.Arguments = "-install";
            installServiceProc.StartInfo.ErrorDialog = true;
            installServiceProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            installServiceProc.Start();
            installServiceProc.WaitForExit();

            LoggerManager.TraceMessage("InstallService End", "InstallBIService", 256);
        }

        /// <summary>
        /// Same steps as StartService, but for BIServiceName, with the same 10-second wait.
        /// </summary>
        public static bool StartBIService() {

            LoggerManager.TraceMessage("StartService Strt", "StartBIService", 261);

            ServiceController sc = new ServiceController(BIServiceName);
            TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

            if (sc.Status != ServiceControllerStatus.Running) {
                LoggerManager.TraceMessage("StartService Return false", "StartBIService", 271);
                return false;
            }

            LoggerManager.TraceMessage("StartService Return true", "StartBIService", 275);
            return true;
        }

        /// <summary>
        /// Does nothing but log when the executable is absent, so calling it twice or before
        /// CopyBIFiles throws nothing.
        /// </summary>
        public static void RemoveBIService() {

            LoggerManager.TraceMessage("RemoveBIService Start", "RemoveBIService", 281);

            if (File.Exists(BIServiceFilePath)) {
                Process removeServiceProc = new Process();
                removeServiceProc.StartInfo.FileName = BIServiceFilePath;
                removeServiceProc.StartInfo.Arguments = "-remove";
                removeServiceProc.StartInfo.ErrorDialog = true;
                removeServiceProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                removeServiceProc.Start();
                removeServiceProc.WaitForExit();
            }

            LoggerManager.TraceMessage("RemoveService End", "RemoveBIService", 292);
        }

        /// <summary>
        /// Copies every top-level file, but no subfolders, from the tool's
        /// Service\BriveriaScreenXpertService folder into ProgramData. It must run before
        /// InstallBIService, which runs the copy at BIServiceFilePath.
        /// </summary>
        public static void CopyBIFiles() {
            string targetDirectory = @"C:\ProgramData\BRIVERIA\ScreenXpert\BriveriaScreenXpertService";
            string fileName = "BriveriaScreenXpertService.exe";
            string sourcePath = @"C:\Program Files\BRIVERIA\BRIVERIA ScreenPad2.0 Upgrade Tool\Service\BriveriaScreenXpertService";
            string targetPath = @"C:\ProgramData\BRIVERIA\ScreenXpert\BriveriaScreenXpertService";

            // CreateDirectory also creates any missing parent folders under ProgramData.
            if (!Directory.Exists(targetDirectory)) {
                Directory.CreateDirectory(targetDirectory);
            }

            string destFile = Path.Combine(targetPath, fileName);

            if (Directory.Exists(sourcePath)) {
                // Only top-level files are copied, in the order GetFiles returns them, and
                // fileName and destFile are reassigned for each one.
                foreach (string file in Directory.GetFiles(sourcePath)) {
                    fileName = Path.GetFileName(file);
                    destFile = Path.Combine(targetPath, fileName);
                    // Overwrite is true, so existing copies are replaced; a destination file
                    // locked by a running process makes File.Copy throw IOException and stops the
                    // rest of the copy.
                    File.Copy(file, destFile, true);
                }
            }
            else {
                // With no source folder, nothing is copied and no exception is raised; only a log
                // line records it.
                LoggerManager.TraceMessage("Source path does not exist!", "CopyBIFiles", 325);
            }
        }

        /// <summary>
        /// Launches the console with a normal window and returns at once without waiting for it to
        /// exit.
        /// </summary>
        public static void StartConsole() {

            LoggerManager.TraceMessage("StartConsole Strt", "StartConsole", 337);
            
            Process startConsoleProc = new Process();
            startConsoleProc.StartInfo.FileName = ConsolePath;
            startConsoleProc.StartInfo.Arguments = "";
            startConsoleProc.StartInfo.ErrorDialog = true;
            startConsoleProc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            startConsoleProc.Start();

            LoggerManager.TraceMessage("StartConsole End", "StartConsole", 344);
        }

        public static void CloseConsole() {
            LoggerManager.TraceMessage("CloseConsole Strt", "CloseConsole", 349);

            // Matches by process name, so every running instance is killed, including the calling
            // process if it was itself started from ConsolePath.
            Process[] Proc = Process.GetProcessesByName("ScreenXpertUpgradeConsole");
            foreach(Process p in Proc) {
                p.Kill();
            }

            LoggerManager.TraceMessage("CloseConsole End", "CloseConsole", 354);
        }

        /// <summary>
        /// Returns the second dot-separated part of the Win32_BIOS Name; if several BIOS objects
        /// are returned, the last one wins.
        /// </summary>
        public static string GetBIOSVersion() {
            string t_biosName = "";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ObjectQuery("select * from Win32_BIOS"));
            foreach (ManagementObject moConfiguration in searcher.Get()) {
                t_biosName = Convert.ToString(moConfiguration.GetPropertyValue("Name"));
            }

            // For example, a name "ABC.310" splits into {"ABC", "310"} and "310" is returned; an
            // empty name returns empty without indexing.
            string[] SMBIOSSplitChar = t_biosName.Split('.');

            if (t_biosName != string.Empty) {
                return SMBIOSSplitChar[1];
            }
            else {
                
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the target BIOS name for this board model from the [Bios] section and returns its
        /// second dot-separated part, or empty when the key is missing.
        /// </summary>
        public static string GetStandardBIOSVersion() {
            StringBuilder table = new StringBuilder(255);
            // The empty default makes a missing key come back as an empty string, which takes the
            // string.Empty branch below.
            GetPrivateProfileString(SXUPGRADE_BIOS_INI_SECTION_NAME, WMIGetModelName(), "", table, 260, SXUPGRADE_INIPATH);
            string t_stdBIOSName = table.ToString();
            string[] SMBIOSSplitChar = t_stdBIOSName.Split('.');

            if (t_stdBIOSName != string.Empty) {
                return SMBIOSSplitChar[1];
            }
            else {
                return string.Empty;
            }
        }

        /// <summary>
        /// Compares the two BIOS parts as integers, so "310" against a target "305" gives false (no
        /// update), while a string compare would misorder cases such as "99" and "100".
        /// </summary>
        public static bool CheckIsNeedBIOSUpdate() {
            // The target is parsed first, so a missing or non-numeric INI value throws
            // FormatException before WMI is queried.
            int stdBIOSVersion = Int32.Parse(GetStandardBIOSVersion());
            string biosVersion = GetBIOSVersion();

            // An empty installed version short-circuits to true, so an unreadable BIOS name counts
            // as needing the update.
            if ((biosVersion != string.Empty) && (Int32.Parse(biosVersion) >= stdBIOSVersion)) {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Stops the related service with a batch file, runs Mousepad_APP.exe -p vid to read the
        /// firmware version, then starts the service again with another batch file, in that order.
        /// </summary>
        public static string GetGoodixVersion()
        {
            // Stop Service
            var startInfoForStop = new ProcessStartInfo("C:\\Program Files\\BRIVERIA\\BRIVERIA ScreenPad2.0 Upgrade Tool\\Data\\Goodix\\StopServiceAP.bat");
            startInfoForStop.RedirectStandardOutput = true;
            startInfoForStop.RedirectStandardError = true;
            startInfoForStop.UseShellExecute = false;
            startInfoForStop.CreateNoWindow = true;

            var processForStop = new Process();
            processForStop.StartInfo = startInfoForStop;
            processForStop.Start();
            processForStop.WaitForExit();
            // An exit code of -1 from the stop script aborts with its output as the message,
            // before the version tool runs.
            if (processForStop.ExitCode == -1)
                throw new Exception(processForStop.StandardOutput.ReadToEnd());
            processForStop.Close();

            // Get Version
            var startInfoForGetVersion = new ProcessStartInfo("C:\\Program Files\\BRIVERIA\\BRIVERIA ScreenPad2.0 Upgrade Tool\\Data\\Goodix\\Mousepad_APP.exe");
            startInfoForGetVersion.Arguments = "-p vid";
            startInfoForGetVersion.RedirectStandardOutput = true;
            startInfoForGetVersion.RedirectStandardError = true;
            startInfoForGetVersion.UseShellExecute = false;
            startInfoForGetVersion.CreateNoWindow = true;

            var processForGetVersion = new Process();
            processForGetVersion.StartInfo = startInfoForGetVersion;
            processForGetVersion.Start();
            processForGetVersion.WaitForExit();
            // Output is read only after the tool exits, and the tool's exit code is saved before
            // the process object is closed.
            string tmp = processForGetVersion.StandardOutput.ReadToEnd();
            // A failure is thrown only after the StartService.bat step below, so the service runs again.
            bool getVersionFailed = processForGetVersion.ExitCode == -1;
            processForGetVersion.Close();

            // Start Service
            var startInfoForStart = new ProcessStartInfo("C:\\Program Files\\BRIVERIA\\BRIVERIA ScreenPad2.0 Upgrade Tool\\Data\\Goodix\\StartService.bat");
            startInfoForStart.RedirectStandardOutput = true;
            startInfoForStart.RedirectStandardError = true;
            startInfoForStart.UseShellExecute = false;
            startInfoForStart.CreateNoWindow = true;

            var processForStart = new Process();
            processForStart.StartInfo = startInfoForStart;
            processForStart.Start();
            processForStart.WaitForExit();
            // A failed restart throws here, which takes precedence over a version-read failure
            // saved earlier.
            if (processForStart.ExitCode == -1)
                throw new Exception(processForStart.StandardOutput.ReadToEnd());
            processForStart.Close();
            if (getVersionFailed)
                throw new Exception(tmp);

            if (tmp != string.Empty)
            {
                // Takes the last space-separated token and cuts it at the first CR or LF; for
                // example, "FW version: 1D\r\n" gives "1D".
                string[] GoodixSplitChar = tmp.Split(' ');
                string[] GoodixSplitChar_Tmp = GoodixSplitChar[GoodixSplitChar.Length - 1].Split('\n', '\r');
                return GoodixSplitChar_Tmp[0];
            }
            else
            {

                return string.Empty;
            }
        }

        /// <summary>
        /// Parses both versions as hexadecimal, so the threshold "1D" is 29. For example, "1C" (28)
        /// returns true and "20" (32) returns false; exceptions from GetGoodixVersion are not
        /// caught here.
        /// </summary>
        public static bool CheckIsNeedGoodixUpdate() {
            //Convert the Hex to INT for compare version
            int stdGoodixVersion = Convert.ToInt32("1D", 16);
            string goodixVersion = GetGoodixVersion();

            if ((goodixVersion != string.Empty) && (Convert.ToInt32(goodixVersion, 16) >= stdGoodixVersion)) {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Scans all signed PnP drivers and returns the DriverVersion of the first one whose
        /// DeviceName matches the literal below exactly, or empty if none does.
        /// </summary>
        public static string GetINFVersion() {

            string t_INFVersion = "";

            ManagementObjectSearcher INFVersionResult = new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver");
            foreach (ManagementObject currentObj in INFVersionResult.Get()) {

                // Formatting through string.Format turns a null WMI property into an empty string
                // instead of throwing.
                string deviceName = string.Format("{0}", currentObj["DeviceName"]);
                t_INFVersion = string.Format("{0}", currentObj["DriverVersion"]);

                if (deviceName == "BRIVERIA ScreenXpert Interface") {
                    return t_INFVersion;
                }

            }
            return string.Empty;
        }

        public static bool CheckIsNeedINFUpdate() {
            Version standardINFVersion = new Version("1.1.0.0");
            string infVersion = GetINFVersion();

            // A driver version string that Version cannot parse throws here, because this method
            // has no catch.
            if ((infVersion != string.Empty) && (new Version(infVersion) >= standardINFVersion)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs PowerShell with redirected input, sends a Get-AppxPackage query and an exit
        /// command, then pulls the version line out of the captured output.
        /// </summary>
        public static string GetUWPVersion()
        {
            Regex regex = new Regex(@"^[0-9]");
            string t_UWPVersion = "UWP_Not_Exist";
            ProcessStartInfo GetUWPVersionInfo = new ProcessStartInfo();
            GetUWPVersionInfo.FileName = "PowerShell";
            GetUWPVersionInfo.RedirectStandardOutput = true;
            GetUWPVersionInfo.RedirectStandardError = true;
            GetUWPVersionInfo.UseShellExecute = false;
            GetUWPVersionInfo.RedirectStandardInput = true;
            GetUWPVersionInfo.CreateNoWindow = true;

            var processForGetVersion = new Process();
            processForGetVersion.StartInfo = GetUWPVersionInfo;
            processForGetVersion.Start();
            // Let PowerShell to exit automatically
            processForGetVersion.StandardInput.WriteLine("Get-AppxPackage *B9ECED6F.ScreenPadMaster* | Select-Object Version");
            processForGetVersion.StandardInput.WriteLine("exit");
            // ReadToEnd runs before WaitForExit and returns only when PowerShell closes its output
            // after the "exit" line, so the child cannot block on a full pipe.
            string tmp = processForGetVersion.StandardOutput.ReadToEnd();
            processForGetVersion.WaitForExit();
            if (processForGetVersion.ExitCode == -1)
                throw new Exception(processForGetVersion.StandardOutput.ReadToEnd());
            processForGetVersion.Close();

            if (tmp != string.Empty)
            {
                var match = tmp.LastIndexOf('.');
                // If the output has no dot, match is -1 and Substring throws
                // ArgumentOutOfRangeException; CheckIsNeedUWPUpdate catches this.
                var match2 = tmp.Substring(0, match).LastIndexOf('\n');
                string[] UWPSplitChar = tmp.Substring(match2 + 1, tmp.Length - match2 - 1).Split('\n', '\r');
                // A candidate that does not start with a digit leaves the sentinel
                // "UWP_Not_Exist", which new Version later rejects.
                if (regex.IsMatch(UWPSplitChar[0]))
                {
                    t_UWPVersion = UWPSplitChar[0];
                }
                return t_UWPVersion;


            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Any exception, whether from PowerShell, the parsing, or new Version on the
        /// "UWP_Not_Exist" sentinel, is treated as needing the update.
        /// </summary>
        public static bool CheckIsNeedUWPUpdate() {

            try {
                Version standardUWPVersion = new Version("1.1.0.0");
                string UWPVersion = GetUWPVersion();

                if ((UWPVersion != string.Empty) && (new Version(UWPVersion) >= standardUWPVersion)) {
                    return false;
                }
                return true;
            } catch {
                return true;
            }
        }
        /// <summary>
        /// Same PowerShell query and last-dot line parsing as GetUWPVersion, for a different
        /// package pattern, with "HotKey_Not_Exist" as the sentinel when no digit-led line is
        /// found.
        /// </summary>
        public static string GetHotKeyVersion()
        {
            Regex regex = new Regex(@"^[0-9]");
            string t_HotKeyVersion = "HotKey_Not_Exist";

            ProcessStartInfo GetHotKeyVersionInfo = new ProcessStartInfo();
            GetHotKeyVersionInfo.FileName = "PowerShell";
            GetHotKeyVersionInfo.RedirectStandardOutput = true;
            GetHotKeyVersionInfo.RedirectStandardError = true;
            GetHotKeyVersionInfo.UseShellExecute = false;
            GetHotKeyVersionInfo.RedirectStandardInput = true;
            GetHotKeyVersionInfo.CreateNoWindow = true;

            var processForGetVersion = new Process();
            processForGetVersion.StartInfo = GetHotKeyVersionInfo;
            processForGetVersion.Start();
            // Let PowerShell to exit automatically
            processForGetVersion.StandardInput.WriteLine("Get-AppxPackage *B9ECED6F.BRIVERIAKeyboardHotkeys* | Select-Object Version");
            processForGetVersion.StandardInput.WriteLine("exit");
            string tmp = processForGetVersion.StandardOutput.ReadToEnd();
            processForGetVersion.WaitForExit();
            if (processForGetVersion.ExitCode == -1)
                throw new Exception(processForGetVersion.StandardOutput.ReadToEnd());
            processForGetVersion.Close();

            if (tmp != string.Empty)
            {
                var match = tmp.LastIndexOf('.');
                var match2 = tmp.Substring(0, match).LastIndexOf('\n');
                string[] HotKeySplitChar = tmp.Substring(match2 + 1, tmp.Length - match2 - 1).Split('\n', '\r');
                if (regex.IsMatch(HotKeySplitChar[0]))
                {
                    t_HotKeyVersion = HotKeySplitChar[0];
                }
                return t_HotKeyVersion;


            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Any exception returns true, as in CheckIsNeedUWPUpdate.
        /// </summary>
        public static bool CheckIsNeedHotKeyUpdate() {

            try {
                Version standardHotKeyVersion = new Version("1.0.12.0");
                string hotKeyVersion = GetHotKeyVersion();

                if ((hotKeyVersion != string.Empty) && (new Version(hotKeyVersion) >= standardHotKeyVersion)) {
                    return false;
                }
                return true;
            } catch {
                return true;
            }
        }

        /// <summary>
        /// Returns false only when the FactoryConfig key exists and its MultiScreenSeries value is
        /// exactly "ScreenPad"; a missing key or any other value returns true.
        /// </summary>
        public static bool CheckIsNeedFactoryUpdate() {

            // The key is checked first because Registry.GetValue returns null rather than the
            // default when the key itself is missing, and ToString on null would throw.
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\FactoryConfig") != null) {

                if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\FactoryConfig", "MultiScreenSeries", "").ToString() == "ScreenPad") {
                    return false;
                }
                else {
                    return true;
                }
            }
            else {
                return true;
            }
        }

        public static void AddShortcut() {

            string targetPath = Utility.ConsolePath;
            // Uses the all-users Start Menu, so writing here needs rights to that shared folder.
            string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
            if (!Directory.Exists(shortcutPath)) {
                Directory.CreateDirectory(shortcutPath);
            }
            string shortcutFile = Path.Combine(shortcutPath, "BRIVERIA ScreenPad2.0 Upgrade Tool.lnk");

            WshShell shell = new WshShell();
            // CreateShortcut returns a shortcut object for the path; nothing is written to disk
            // until Save.
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutFile);

            shortcut.Description = "BRIVERIA ScreenPad2.0 Upgrade Tool";

            // Set the location of the shortcut icon
            shortcut.IconLocation = (@"C:\Program Files\BRIVERIA\BRIVERIA ScreenPad2.0 Upgrade Tool\Data\Upgrade.ico");
            shortcut.TargetPath = targetPath;

            // Create the shortcut at the given path
            shortcut.Save();
        }

        public static void RemoveShortcut() {
            string shortcutPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"), "BRIVERIA ScreenPad2.0 Upgrade Tool.lnk");

            // File.Delete raises no error when the shortcut is already gone, so this is safe to
            // repeat.
            File.Delete(shortcutPath);
        }

        /// <summary>
        /// Never returns, so callers must run it on its own thread. Each pass opens the named event
        /// in the Global namespace, blocks until it is signaled, reports the code, and closes the
        /// handle before opening it again.
        /// </summary>
        public static void AtkInfUpdate_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_AtkInfUpdate_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if(hEvent!=IntPtr.Zero)
                {
                    // Reads and sends the code before the handle is closed and the loop goes back
                    // to waiting.
                    AtkInfUpdateReturnCode_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Reads AtkInfUpdateReturnCode, caches it, and sends it as an event. For example, "0"
        /// becomes "ReturnCode_ATK_INF_0", and a missing value (default "") becomes
        /// "ReturnCode_ATK_INF_".
        /// </summary>
        public static bool AtkInfUpdateReturnCode_BI()
        {
            // The using disposes the opened key; the following if/else is its body, and the null
            // check stands in for a missing key.
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                AtkInfUpdateReturnCode = Registry.GetValue(ScreenXpertUpgrade_Registry, "AtkInfUpdateReturnCode", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_ATK_INF_" + AtkInfUpdateReturnCode, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            }
            else
            {
                // A missing key is reported as its own event and leaves the cached field
                // unchanged.
                BIManager.BISendEventNoWait("[ReturnCode_ATK_INF]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return false;
            }
        }

        /// <summary>
        /// Same endless event-wait loop as AtkInfUpdate_DetectReturnCode, keyed to its own event
        /// name and reporter.
        /// </summary>
        public static void G1UWPRemove_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_G1UWPRemove_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if (hEvent != IntPtr.Zero)
                {
                    G1UWPRemoveReturnCode_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Sends the G1UWPRemoveReturnCode value with the "ReturnCode_G1UWPRemove_" prefix, or a
        /// failure event when the key is missing.
        /// </summary>
        public static bool G1UWPRemoveReturnCode_BI()
        {
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                G1UWPRemoveReturnCode = Registry.GetValue(ScreenXpertUpgrade_Registry, "G1UWPRemoveReturnCode", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_G1UWPRemove_" + G1UWPRemoveReturnCode, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            }
            else
            {
                BIManager.BISendEventNoWait("[ReturnCode_G1UWPRemove]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return false;
            }
        }

        /// <summary>
        /// Endless wait loop for the GoodixReset event; run on a dedicated thread.
        /// </summary>
        public static void GoodixReset_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_GoodixReset_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if (hEvent != IntPtr.Zero)
                {
                    GoodixResetReturnCode_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Caches and sends GoodixResetReturnCode; on a missing key only the failure event is sent
        /// and false is returned.
        /// </summary>
        public static bool GoodixResetReturnCode_BI()
        {
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                GoodixResetReturnCode = Registry.GetValue(ScreenXpertUpgrade_Registry, "GoodixResetReturnCode", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_GoodixReset_" + GoodixResetReturnCode, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            }
            else
            {
                BIManager.BISendEventNoWait("[ReturnCode_GoodixReset]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return false;
            }
        }

        /// <summary>
        /// Endless wait loop for the GoodixUpdateBin event; run on a dedicated thread.
        /// </summary>
        public static void GoodixUpdateBin_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_GoodixUpdateBin_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if (hEvent != IntPtr.Zero)
                {
                    GoodixUpdateBinReturnCode_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Caches and sends GoodixUpdateBinReturnCode with its prefix, or a failure event when the
        /// key is missing.
        /// </summary>
        public static bool GoodixUpdateBinReturnCode_BI()
        {
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                GoodixUpdateBinReturnCode = Registry.GetValue(ScreenXpertUpgrade_Registry, "GoodixUpdateBinReturnCode", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_GoodixUpdateBin_" + GoodixUpdateBinReturnCode, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            }
            else
            {
                BIManager.BISendEventNoWait("[ReturnCode_GoodixUpdateBin]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return false;
            }
        }

        /// <summary>
        /// Endless wait loop for the GoodixUpdateCfg event; run on a dedicated thread.
        /// </summary>
        public static void GoodixUpdateCfg_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_GoodixUpdateCfg_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if (hEvent != IntPtr.Zero)
                {
                    GoodixUpdateCfgReturnCode_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Caches and sends GoodixUpdateCfgReturnCode with its prefix, or a failure event when the
        /// key is missing.
        /// </summary>
        public static bool GoodixUpdateCfgReturnCode_BI()
        {
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                GoodixUpdateCfgReturnCode = Registry.GetValue(ScreenXpertUpgrade_Registry, "GoodixUpdateCfgReturnCode", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_GoodixUpdateCfg_" + GoodixUpdateCfgReturnCode, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            }
            else
            {
                BIManager.BISendEventNoWait("[ReturnCode_GoodixUpdateCfg]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return false;
            }
        }

        /// <summary>
        /// Endless wait loop for the combined Goodix event; each signal reports three version
        /// values.
        /// </summary>
        public static void Goodix_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_Goodix_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if (hEvent != IntPtr.Zero)
                {
                    GoodixReturnCode_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Reads firmware version, config version and config checksum into the three cached fields,
        /// then sends three events in that order, each with its own prefix.
        /// </summary>
        public static bool GoodixReturnCode_BI() {
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null) {
                GoodixFwVersion = Registry.GetValue(ScreenXpertUpgrade_Registry, "GoodixFwVersion", "").ToString();
                GoodixCfgVersion = Registry.GetValue(ScreenXpertUpgrade_Registry, "GoodixCfgVersion", "").ToString();
                GoodixCfgCheckSum = Registry.GetValue(ScreenXpertUpgrade_Registry, "GoodixCfgCheckSum", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_Goodix_FwVersion_" + GoodixFwVersion, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                BIManager.BISendEventNoWait("ReturnCode_Goodix_CfgVersion_" + GoodixCfgVersion, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                BIManager.BISendEventNoWait("ReturnCode_Goodix_CfgCheckSum_" + GoodixCfgCheckSum, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            } else {
                BIManager.BISendEventNoWait("[ReturnCode_Goodix]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return false;
            }
        }

        /// <summary>
        /// Endless wait loop for the ScreenXpertInf event; run on a dedicated thread.
        /// </summary>
        public static void ScreenXpertInf_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_ScreenXpertInf_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if (hEvent != IntPtr.Zero)
                {
                    ScreenXpertInfReturnCode_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Caches and sends ScreenXpertInfReturnCode, or a failure event when the key is missing.
        /// </summary>
        public static bool ScreenXpertInfReturnCode_BI()
        {
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                ScreenXpertInfReturnCode = Registry.GetValue(ScreenXpertUpgrade_Registry, "ScreenXpertInfReturnCode", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_ScreenXpertINF_" + ScreenXpertInfReturnCode, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            }
            else
            {
                BIManager.BISendEventNoWait("[ReturnCode_ScreenXpertINF]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return false;
            }
        }

        /// <summary>
        /// Endless loop; each signal sends the factory tool code, then graphics driver, BIOS name,
        /// ATK INF version and WMI series events, in that order, before the handle is closed.
        /// </summary>
        public static void FactoryTool_DetectReturnCode()
        {
            while (true)
            {
                IntPtr hEvent = OpenEvent(0x001F0003, false, @"Global\Event_FactoryTool_ReturnCode");
                WaitForSingleObject(hEvent, INFINITE);
                if (hEvent != IntPtr.Zero)
                {
                    FactoryToolReturnCode_BI();
                    Graphic_Driver_BI();
                    Bios_BI();
                    AtkINFVersion_BI();
                    One_WMIMethod_BI();
                    CloseHandle(hEvent);
                }
            }
        }

        /// <summary>
        /// Unlike the other reporters, a missing key sends no event at all; the method just returns
        /// false.
        /// </summary>
        public static bool FactoryToolReturnCode_BI()
        {
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                FactoryToolReturnCode = Registry.GetValue(ScreenXpertUpgrade_Registry, "FactoryToolReturnCode", "").ToString();
                BIManager.BISendEventNoWait("ReturnCode_FactoryTool_" + FactoryToolReturnCode, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends one event per video controller in the form "ReturnCode_GraphicDriver_" +
        /// Description + "_" + DriverVersion.
        /// </summary>
        public static void Graphic_Driver_BI()
        {
            // Send BI event to get Graphic driver version
            ManagementObjectSearcher t_searcher = new ManagementObjectSearcher("SELECT * FROM " + "Win32_VideoController");
            string t_description = string.Empty;
            string t_driverVersion = string.Empty;
            string t_graphicDriverBI = string.Empty;

            try {
                foreach (ManagementObject currentObj in t_searcher.Get()) {
                    foreach (PropertyData mprop in currentObj.Properties) {

                        if (mprop.Name == "Description") {
                            // A null property value makes ToString throw. The catch below then
                            // sends a single GetNullPointer event and skips the remaining
                            // controllers.
                            t_description = mprop.Value.ToString();
                        }

                        if (mprop.Name == "DriverVersion") {
                            t_driverVersion = mprop.Value.ToString();

                        }
                    }
                    // The two fields are not reset per controller, so a controller lacking a
                    // property reuses the previous controller's value.
                    t_graphicDriverBI = t_description + "_" + t_driverVersion;
                    BIManager.BISendEventNoWait("ReturnCode_GraphicDriver_" + t_graphicDriverBI, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
                }
            }
            catch (NullReferenceException) {
                BIManager.BISendEventNoWait("ReturnCode_GraphicDriver_GetNullPointer", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
            }
        }

        /// <summary>
        /// Returns the full, unsplit Win32_BIOS Name of the last BIOS object returned, or an empty
        /// string when WMI yields none.
        /// </summary>
        public static string GetBiosName()
        {
            string t_biosName = "";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ObjectQuery("select * from Win32_BIOS"));
            foreach (ManagementObject moConfiguration in searcher.Get())
            {
                t_biosName = Convert.ToString(moConfiguration.GetPropertyValue("Name"));
            }


            if (t_biosName != string.Empty)
            {
                return t_biosName;
            }
            else
            {

                return string.Empty;
            }
        }
        /// <summary>
        /// Sends the full BIOS name; with no name the event text ends in the bare prefix.
        /// </summary>
        public static void Bios_BI()
        {
            string biosName = GetBiosName();

            BIManager.BISendEventNoWait("ReturnCode_BIOS_Version_" + biosName, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);

        }

        /// <summary>
        /// Reads AtkInfVersion into a local, not a cached field, and sends it, or a failure event
        /// when the key is missing.
        /// </summary>
        public static void AtkINFVersion_BI()
        {
            string t_AtkINFVersion = "";
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                t_AtkINFVersion = Registry.GetValue(ScreenXpertUpgrade_Registry, "AtkInfVersion", "").ToString();

                BIManager.BISendEventNoWait("ReturnCode_ATK_Version_" + t_AtkINFVersion, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);

            }
            else
            {
                BIManager.BISendEventNoWait("[ReturnCode_ATK_Version]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
            }
        }

        /// <summary>
        /// Reads One_WMIMethod_INT and sends it with the "ReturnCode_WMI_SP_Series_" prefix, or a
        /// failure event when the key is missing.
        /// </summary>
        public static void One_WMIMethod_BI()
        {
            string t_One_WMIMethod_INT = "";
            using (RegistryKey upgradeKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ScreenXpertUpgrade"))
            if (upgradeKey != null)
            {
                t_One_WMIMethod_INT = Registry.GetValue(ScreenXpertUpgrade_Registry, "One_WMIMethod_INT", "").ToString();

                BIManager.BISendEventNoWait("ReturnCode_WMI_SP_Series_" + t_One_WMIMethod_INT, BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);

            }
            else
            {
                BIManager.BISendEventNoWait("[ReturnCode_WMI_SP_Series]ScreenXpertUpgrade registry open failed!", BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, BI_PAGES.PAGE_CLIENT, 1u);
            }
        }

        /// <summary>
        /// True only when the FactoryConfig key exists and holds an HDIVersion value of any
        /// content, even an empty string; a missing key or value returns false.
        /// </summary>
        public static Boolean notPureOS()
        {
            string factoryConfigRegistry = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\FactoryConfig";
            string HDIVersion = "HDIVersion";
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\FactoryConfig") != null)
            {

                // The null default is what lets a missing value be told apart from a present but
                // empty one.
                if (Registry.GetValue(factoryConfigRegistry, HDIVersion, null) == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

    }
}
