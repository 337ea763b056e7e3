/*
 * Base class for the upload tests. Each test instance starts its own BIServer on a free loopback
 * port and runs it on a background task. It calls Init on the process-wide uploader context with
 * fixed identity values and points the context at that server. Tests register apps in HKLM and
 * create temp folders, and Dispose closes the server and deletes them. The context is static and
 * HKLM is machine-wide, so every test that derives from this class runs in the one non-parallel
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer;
using Microsoft.Win32;
using Xunit;

namespace ScreenXpertUpgrade.Tests
{
    /// <summary>Tests that touch HKLM run one after another.</summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }

    /// <summary>
    /// Starts the stand-in BI server on a free loopback port, points the library at it, and
    /// removes the registry keys and folders that a test made.
    /// </summary>
    [Collection("Registry")]
    public abstract class UploadTestBase : IDisposable
    {
        /// <summary>
        /// The trailing backslash lets a track id be appended directly as the subkey name.
        /// </summary>
        protected const string BIConfig = @"SOFTWARE\BRIVERIA\BIConfig\";
        protected readonly BIServer.BIServer Server;
        protected readonly List<string> Keys = new List<string>();
        protected readonly List<string> Folders = new List<string>();

        protected UploadTestBase()
        {
            string address = "http://127.0.0.1:" + FreePort() + "/";
            Server = new BIServer.BIServer(address);
            // Run blocks in GetContext. It returns once Dispose closes the listener, so this task
            // is never awaited.
            Task.Run(() => Server.Run());
            // The tests assert these identity values in every payload.
            BusinessIntelligenceUploader.Context.Init("InitTrack", "uuid-1234", "SN-0001", "TestModel", 7, new DateTime(2021, 2, 3));
            BusinessIntelligenceUploader.Context.UploadAddress = address;
        }

        protected static int FreePort()
        {
            // Port 0 lets the operating system pick any free port. Its number is read and the port
            // is released again.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static RegistryKey LocalMachine()
        {
            // The 64-bit view keeps a 32-bit test process from being redirected to the WOW6432Node
            // keys.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        protected string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a new folder
            // name.
            string folder = Path.Combine(Path.GetTempPath(), "bi-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Folders.Add(folder);
            return folder;
        }

        /// <summary>Registers an app in BIConfig as its programs do, and returns its folder.</summary>
        protected string Register(string trackId)
        {
            string folder = NewFolder();
            using (RegistryKey key = LocalMachine().CreateSubKey(BIConfig + trackId))
            {
                // Stores "folder" and "trackid" under the app's own BIConfig subkey.
                key.SetValue("folder", folder);
                key.SetValue("trackid", trackId);
            }
            Keys.Add(BIConfig + trackId);
            return folder;
        }

        /// <summary>Appends one record with one event to an .abi file, as a recording program does.</summary>
        protected static void AppendRecord(string file, string trackId, string language, string label, int page, int count)
        {
            // Each call writes one complete message without a length prefix. Protobuf merges
            // messages written back to back and appends their repeated fields, so the file reads
            // as one report holding every group.
            BITrackingClientReportData record = new BITrackingClientReportData(1) { Track_ID = trackId, Client_CallerAppName = trackId };
            BITrackingEventConfigSet group = new BITrackingEventConfigSet { UI_Language = language };
            group.Client_Events.Add(new BITrackingEventDataSet { EventLabel = label, EventAction = 3, EventPage = page, EventCount = count });
            record.BITrackingEventGroups.Add(group);
            using (FileStream fs = new FileStream(file, FileMode.Append))
            {
                ProtoBuf.Serializer.Serialize(fs, record);
            }
        }

        protected List<BITrackingClientReportData> Reports()
        {
            // Run adds reports from its own thread under the same lock. ToList returns a snapshot
            // for the test to inspect.
            lock (Server.Reports)
            {
                return Server.Reports.ToList();
            }
        }

        public void Dispose()
        {
            // Closing the server first ends Run's loop. Each key is then deleted with
            // throwOnMissing false, so a key that is already gone is skipped.
            Server.Dispose();
            foreach (string key in Keys)
            {
                LocalMachine().DeleteSubKeyTree(key, false);
            }
            // Folders that were never created or are already gone are skipped.
            foreach (string folder in Folders.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
