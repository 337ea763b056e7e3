/*
 * xUnit tests of the upload manager against the loopback BIServer that UploadTestBase starts. Each
 * test writes .abi files with AppendRecord and awaits one send call. It then checks the returned
 * status, whether each file was deleted, and the payloads the server decoded. A final test checks
 * that the event and group equality operators accept null on either side.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer;
using Xunit;

namespace ScreenXpertUpgrade.Tests
{
    public class BIUploadManagerTests : UploadTestBase
    {
        /// <summary>
        /// The shared context has already been initialised by the base constructor and pointed at
        /// this test's server.
        /// </summary>
        private static BIUploadManager NewManager()
        {
            return BusinessIntelligenceUploader.Context.CreateBIUploadManager();
        }

        [Fact]
        public async Task SendBIAllReportAndWaitFinish_uploads_the_app_file_merged_with_the_client_identity()
        {
            // Register records this folder under BIConfig\AppOne. The track-id call is expected to
            // find the folder there.
            string file = Path.Combine(Register("AppOne"), "day.abi");
            // The first three records share language "" and label "Open", so page 1 merges to 1 +
            // 2 = 3 and page 2 stays 1. The "en" record forms a second group with count 4.
            AppendRecord(file, "AppOne", "", "Open", 1, 1);
            AppendRecord(file, "AppOne", "", "Open", 1, 2);
            AppendRecord(file, "AppOne", "", "Open", 2, 1);
            AppendRecord(file, "AppOne", "en", "Open", 1, 4);

            using (BIUploadManager manager = NewManager())
            {
                Assert.Equal(BIUploadStatus.Success, await manager.SendBIAllReportAndWaitFinishAsync("AppOne"));
            }

            // A successful upload deletes the file it sent.
            Assert.False(File.Exists(file));
            BITrackingClientReportData report = Assert.Single(Reports());
            // Track_ID and caller name come from the file, not from the "InitTrack" passed to
            // Init. The identity fields checked below come from Init.
            Assert.Equal("AppOne", report.Track_ID);
            Assert.Equal("AppOne", report.Client_CallerAppName);
            Assert.Equal("SN-0001", report.SerialNumber);
            Assert.Equal("uuid-1234", report.Client_RandomUUID);
            Assert.Equal("TestModel", report.Client_DeviceModel);
            Assert.Equal(7, report.Client_DeviceProductType);
            Assert.Equal(new DateTime(2021, 2, 3), report.Client_ManufacturingDate);
            Assert.True(report.Track_Serial_Count > 0);
            Assert.Equal(2, report.BITrackingEventGroups.Count);
            BITrackingEventConfigSet plain = report.BITrackingEventGroups.Single(g => g.UI_Language == "");
            Assert.Equal(3, plain.Client_Events.Single(e => e.EventPage == 1).EventCount);
            Assert.Equal(1, plain.Client_Events.Single(e => e.EventPage == 2).EventCount);
            Assert.Equal(4, report.BITrackingEventGroups.Single(g => g.UI_Language == "en").Client_Events.Single().EventCount);
        }

        [Fact]
        public async Task SendBIAllReport_uploads_every_registered_app_each_with_its_own_serial()
        {
            string first = Path.Combine(Register("AppOne"), "a.abi");
            string second = Path.Combine(Register("AppTwo"), "b.abi");
            AppendRecord(first, "AppOne", "", "Open", 1, 1);
            AppendRecord(second, "AppTwo", "", "Close", 1, 1);

            using (BIUploadManager manager = NewManager())
            {
                Assert.Equal(BIUploadStatus.Success, await manager.SendBIAllReportAsync());
            }

            Assert.False(File.Exists(first) || File.Exists(second));
            Assert.Equal(new[] { "AppOne", "AppTwo" }, Reports().Select(r => r.Track_ID).OrderBy(t => t));
            // Two distinct serial counts show that each app's upload gets its own value.
            Assert.Equal(2, Reports().Select(r => r.Track_Serial_Count).Distinct().Count());
        }

        [Fact]
        public async Task SendBIReport_uploads_the_files_of_both_folders()
        {
            // These folders are not registered. SendBIReportAsync takes the paths directly.
            string uap = Path.Combine(NewFolder(), "uap.abi");
            string desktop = Path.Combine(NewFolder(), "desktop.abi");
            AppendRecord(uap, "UapApp", "", "Open", 1, 2);
            AppendRecord(desktop, "DesktopApp", "", "Open", 1, 3);

            using (BIUploadManager manager = NewManager())
            {
                Assert.Equal(BIUploadStatus.Success, await manager.SendBIReportAsync(Path.GetDirectoryName(uap), Path.GetDirectoryName(desktop)));
            }

            // The manager is disposed as soon as the call returns: the uploads are done by then.
            Assert.False(File.Exists(uap) || File.Exists(desktop));
            Assert.Equal(2, Reports().Single(r => r.Track_ID == "UapApp").BITrackingEventGroups.Single().Client_Events.Single().EventCount);
            Assert.Equal(3, Reports().Single(r => r.Track_ID == "DesktopApp").BITrackingEventGroups.Single().Client_Events.Single().EventCount);
        }

        [Fact]
        public async Task SendBIReport_checks_its_folders_and_deletes_an_oversize_file_unsent()
        {
            string folder = NewFolder();
            using (BIUploadManager manager = NewManager())
            {
                // An empty path gives PathFail. Two folders with no files give NoRecords.
                Assert.Equal(BIUploadStatus.PathFail, await manager.SendBIReportAsync("", folder));
                Assert.Equal(BIUploadStatus.NoRecords, await manager.SendBIReportAsync(folder, NewFolder()));

                string big = Path.Combine(folder, "big.abi");
                using (FileStream fs = new FileStream(big, FileMode.Create))
                {
                    // The file is sized to 50 MiB. The manager deletes it without uploading it,
                    // and with nothing else in the folder the call reports NoRecords.
                    fs.SetLength(50 * 1024 * 1024);
                }
                // The same folder is passed as both arguments.
                Assert.Equal(BIUploadStatus.NoRecords, await manager.SendBIReportAsync(folder, folder));
                Assert.False(File.Exists(big));
            }
            Assert.Empty(Reports());
        }

        [Fact]
        public async Task A_file_that_is_not_sent_stays()
        {
            string folder = Register("AppOne");
            string file = Path.Combine(folder, "day.abi");
            AppendRecord(file, "AppOne", "", "Open", 1, 1);
            using (BIUploadManager manager = NewManager())
            {
                // A track id with no BIConfig entry gives Fail.
                Assert.Equal(BIUploadStatus.Fail, await manager.SendBIAllReportAndWaitFinishAsync("NoSuchApp"));

                // FreePort returns a port that it has just released, so no server answers there.
                // The upload fails and the file must stay.
                BusinessIntelligenceUploader.Context.UploadAddress = "http://127.0.0.1:" + FreePort() + "/";
                Assert.Equal(BIUploadStatus.Fail, await manager.SendBIAllReportAndWaitFinishAsync("AppOne"));
                Assert.True(File.Exists(file));
                Assert.Equal(BIUploadStatus.Fail, await manager.SendBIReportAsync(folder, NewFolder()));
                Assert.True(File.Exists(file));

                // The parser rejects these bytes, so the call gives Fail and the file is kept.
                File.WriteAllBytes(file, new byte[] { 0xFF, 0xFF, 0xFF });
                Assert.Equal(BIUploadStatus.Fail, await manager.SendBIAllReportAndWaitFinishAsync("AppOne"));
                Assert.True(File.Exists(file));

                // An empty file gives NoRecords but, unlike the oversize file, is kept.
                File.WriteAllBytes(file, new byte[0]);
                Assert.Equal(BIUploadStatus.NoRecords, await manager.SendBIAllReportAndWaitFinishAsync("AppOne"));
                Assert.True(File.Exists(file));
            }
            // None of the failed or empty cases reached the server.
            Assert.Empty(Reports());
        }

        [Fact]
        public void Event_and_group_equality_operators_take_null_on_either_side()
        {
            // Covers null on the left, null on the right, and null on both sides.
            BITrackingEventDataSet item = new BITrackingEventDataSet(), noItem = null, otherNoItem = null;
            Assert.False(item == noItem);
            Assert.True(item != noItem);
            Assert.True(noItem != item);
            Assert.False(noItem != otherNoItem);

            BITrackingEventConfigSet group = new BITrackingEventConfigSet(), noGroup = null, otherNoGroup = null;
            Assert.False(group == noGroup);
            Assert.True(group != noGroup);
            Assert.True(noGroup != group);
            Assert.False(noGroup != otherNoGroup);
        }
    }
}
