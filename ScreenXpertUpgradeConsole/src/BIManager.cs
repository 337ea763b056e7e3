using System;
using System.IO;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceCollection.Collection;
using Microsoft.Win32;

namespace ScreenXpertUpgradeConsole
{
    /// <summary>
    /// Records the console's BI events: each event appends one BITrackingClientReportData record to
    /// today's .abi file in the folder of the console's BIConfig key, from which
    /// BusinessIntelligenceTransfer uploads it.
    /// </summary>
    static class BIManager
    {
        private const string AppName = "ScreenXpertUpgradeConsole";
        private const string BIConfigKey = @"SOFTWARE\BRIVERIA\BIConfig\" + AppName;

        private static readonly object QueueLock = new object();
        // Writes run one after another in the order they were asked for, so two never interleave.
        private static Task _pending = Task.FromResult(0);

        public static void BISendEventNoWait(string label, BI_BEHAVIOR behavior, BI_PAGES page, uint count)
        {
            lock (QueueLock)
            {
                _pending = _pending.ContinueWith(t => WriteEvent(label, behavior, page, count), TaskScheduler.Default);
            }
        }

        /// <summary>Blocks until every event asked for so far is written.</summary>
        public static void WaitForPendingEvents()
        {
            Task pending;
            lock (QueueLock)
            {
                pending = _pending;
            }
            pending.Wait();
        }

        private static void WriteEvent(string label, BI_BEHAVIOR behavior, BI_PAGES page, uint count)
        {
            try
            {
                BITrackingClientReportData record = new BITrackingClientReportData(1);
                record.Track_ID = AppName;
                record.Client_CallerAppName = AppName;
                record.Client_utcDateTime = DateTime.UtcNow;
                BITrackingEventConfigSet group = new BITrackingEventConfigSet();
                BITrackingEventDataSet item = new BITrackingEventDataSet();
                item.EventLabel = label;
                item.EventAction = (int)behavior;
                item.EventPage = (int)page;
                item.EventCount = (int)count;
                group.Client_Events.Add(item);
                record.BITrackingEventGroups.Add(group);

                string folder = GetBIFolder();
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".abi");
                using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    ProtoBuf.Serializer.Serialize(fs, record);
                }
            }
            catch (Exception ex)
            {
                LoggerManager.TraceMessage(ex.ToString(), "BIManager.WriteEvent", 0);
            }
        }

        /// <summary>The folder of the console's BIConfig key, which is created when it is missing.</summary>
        private static string GetBIFolder()
        {
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = lm.CreateSubKey(BIConfigKey))
            {
                string folder = key.GetValue("folder") as string;
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIVERIA", AppName, "BI");
                    key.SetValue("folder", folder);
                    key.SetValue("trackid", AppName);
                }
                return folder;
            }
        }
    }
}
