/*
 * Checks that the upgrade console's Utility.AtkInfUpdateReturnCode_BI records an event that the
 * transfer library then uploads. A test writes a return code under the upgrade key in HKLM, or
 * removes the key, and calls the method. It then uploads the console's recorded file to the
 * loopback BIServer and inspects the single report.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceCollection.Collection;
using BusinessIntelligenceTransfer;
using Microsoft.Win32;
using ScreenXpertUpgradeConsole;
using Xunit;

namespace ScreenXpertUpgrade.Tests
{
    public class ConsoleBITests : UploadTestBase
    {
        private const string UpgradeKey = @"SOFTWARE\BRIVERIA\ScreenXpertUpgrade";
        private const string ConsoleApp = "ScreenXpertUpgradeConsole";

        public ConsoleBITests()
        {
            // Both keys are deleted by the base Dispose, including the BIConfig entry that the
            // console's recording creates.
            Keys.Add(UpgradeKey);
            Keys.Add(BIConfig + ConsoleApp);
        }

        /// <summary>Uploads what the console recorded, as the library's host does, and returns its events.</summary>
        private async Task<BITrackingEventDataSet[]> UploadConsoleEvents()
        {
            // Waits for queued events to be written, so they are in the file before it is
            // uploaded.
            BIManager.WaitForPendingEvents();
            using (RegistryKey key = LocalMachine().OpenSubKey(BIConfig + ConsoleApp))
            {
                // The folder comes from the console's own BIConfig entry. It is added to Folders
                // so the base Dispose deletes it.
                Folders.Add((string)key.GetValue("folder"));
            }
            using (BIUploadManager manager = BusinessIntelligenceUploader.Context.CreateBIUploadManager())
            {
                Assert.Equal(BIUploadStatus.Success, await manager.SendBIAllReportAndWaitFinishAsync(ConsoleApp));
            }
            BITrackingClientReportData report = Assert.Single(Reports());
            Assert.Equal(ConsoleApp, report.Track_ID);
            return report.BITrackingEventGroups.SelectMany(g => g.Client_Events).ToArray();
        }

        [Fact]
        public async Task A_return_code_becomes_an_event_that_the_library_uploads()
        {
            using (RegistryKey key = LocalMachine().CreateSubKey(UpgradeKey))
            {
                key.SetValue("AtkInfUpdateReturnCode", "5");
            }

            // Two calls record the same event, which merges into one event with count 2.
            Assert.True(Utility.AtkInfUpdateReturnCode_BI());
            Assert.True(Utility.AtkInfUpdateReturnCode_BI());

            BITrackingEventDataSet item = Assert.Single(await UploadConsoleEvents());
            // The label is the fixed prefix followed by the registry value "5".
            Assert.Equal("ReturnCode_ATK_INF_5", item.EventLabel);
            Assert.Equal((int)BI_BEHAVIOR.BI_BEHAVIOR_EXIT_SXUPGRADE, item.EventAction);
            Assert.Equal((int)BI_PAGES.PAGE_CLIENT, item.EventPage);
            Assert.Equal(2, item.EventCount);
        }

        [Fact]
        public async Task A_missing_upgrade_key_sends_the_registry_open_failed_event()
        {
            // The false argument means no exception is thrown if the key is already absent.
            LocalMachine().DeleteSubKeyTree(UpgradeKey, false);

            // It returns false when the key cannot be opened, yet it still records one event that
            // carries the failure text.
            Assert.False(Utility.AtkInfUpdateReturnCode_BI());

            BITrackingEventDataSet item = Assert.Single(await UploadConsoleEvents());
            Assert.Equal("[ReturnCode_ATK_INF]ScreenXpertUpgrade registry open failed!", item.EventLabel);
        }
    }
}
