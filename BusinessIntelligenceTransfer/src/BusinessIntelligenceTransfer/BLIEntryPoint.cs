/*
 * Finds BI report files and uploads them one at a time. BusinessIntelligenceUploader is a lazily
 * created process-wide singleton holding device identity, the upload address and a serial counter.
 * Init or the setters must run before CreateBIUploadManager, and UploadAddress must be set before
 * any upload. BIUploadManager gets folders either from the registry (track id to folder) or from
 * the caller, and collects the *.abi files in them. SemanticsStatistics parses each file, and on
 * success PayloadUploader posts its UploadPayload. A one-slot semaphore keeps file processing
 * sequential.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer.Statistics;
using BusinessIntelligenceTransfer.Uploader;
using Microsoft.Win32;

namespace BusinessIntelligenceTransfer
{
    public sealed class BusinessIntelligenceUploader
    {
        private string _clientRandomUUID;
        private string _clientDeviceModel;
        private int _clientDeviceProductType;
        private DateTime _clientManufacturingDate;
        private string _clientCallerAppName;
        private string _clientSerialNumber;
        private string _TrackID;
        private string _uploadAddress;
        private object _serialCountLock;
        private long _trackSerialCount;
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode is thread-safe, so concurrent first reads of Context
        /// still build a single instance.
        /// </summary>
        private static Lazy<BusinessIntelligenceUploader> LazyInstance = new Lazy<BusinessIntelligenceUploader>(() => { return new BusinessIntelligenceUploader(); });

        public static BusinessIntelligenceUploader Context
        {
            get { return LazyInstance.Value; }
        }

        /// <summary>
        /// Private, so Context is the only way to obtain an instance. Until Init runs, the identity
        /// fields hold empty or placeholder defaults, the counter starts at 1, and track id, serial
        /// number and upload address stay null.
        /// </summary>
        private BusinessIntelligenceUploader()
        {
            this._serialCountLock = new object();
            this._clientRandomUUID = string.Empty;
            this._clientDeviceModel = string.Empty;
            this._clientDeviceProductType = 0;
            this._clientManufacturingDate = new DateTime(1900, 1, 1);
            this._clientCallerAppName = @"BriveriaSoftwareManager";
            this._trackSerialCount = 1;
        }

        /// <summary>
        /// Overwrites the identity fields without locking; the caller app name and the upload
        /// address are not touched here.
        /// </summary>
        public void Init(string TrackID,
                              string UUID,
                              string SerialNumber,
                              string DeviceModel,
                              int ProductType,
                              DateTime ManufacturingDate)
        {
            this._TrackID = TrackID;
            this._clientRandomUUID = UUID;
            this._clientDeviceModel = DeviceModel;
            this._clientDeviceProductType = ProductType;
            this._clientManufacturingDate = ManufacturingDate;
            this._clientSerialNumber = SerialNumber;
        }

        /// <summary>
        /// Captures the serial number current at this call; a later change to ClientSerialNumber
        /// does not reach managers already created.
        /// </summary>
        public BIUploadManager CreateBIUploadManager()
        {
            return new BIUploadManager(_clientSerialNumber);
        }

        public string ClientRandomUUID
        {
            get { return this._clientRandomUUID; }
        }

        public string ClientDeviceModel
        {
            get { return this._clientDeviceModel; }
        }

        public int ClientDeviceProductType
        {
            get { return this._clientDeviceProductType; }
        }

        public DateTime ClientManufacturingDate
        {
            get { return this._clientManufacturingDate; }
        }

        public string ClientCallerAppName
        {
            get { return this._clientCallerAppName; }
            set { this._clientCallerAppName = value; }
        }

        public string ClientSerialNumber
        {
            get { return this._clientSerialNumber; }
            set { this._clientSerialNumber = value; }
        }

        /// <summary>
        /// Each read consumes a number: the value is returned before the increment under the lock,
        /// so the first read gives 1, the second 2, and so on. Even a logging read advances the
        /// counter.
        /// </summary>
        public long TrackSerialCount
        {
            get
            {
                lock (this._serialCountLock)
                {
                    return this._trackSerialCount++;
                }
            }
        }

        public string ClientTrackID
        {
            get { return this._TrackID; }
            set { this._TrackID = value; }
        }

        /// <summary>
        /// PayloadUploader reads this at post time, so it must be set before any send method runs.
        /// </summary>
        public string UploadAddress
        {
            get { return this._uploadAddress; }
            set { this._uploadAddress = value; }
        }
    }

    public sealed class BIUploadManager : IDisposable
    {
        private string _uapBISource;
        private string _desktopBISource;
        private string _clientSerialNumber;

        List<string> _uploadFileList;
        SemaphoreSlim _concurrencySemaphore;
        /// <summary>
        /// One slot means at most one folder or file is processed at a time by all send methods of
        /// this manager, even across concurrent calls.
        /// </summary>
        private readonly int _maxConcurrency = 1;

        public BIUploadManager(string clientSerialNumber)
        {
            this._uapBISource = string.Empty;
            this._desktopBISource = string.Empty;
            this._clientSerialNumber = clientSerialNumber;
            this._concurrencySemaphore = new SemaphoreSlim(_maxConcurrency);
            this._uploadFileList = new List<string>();
        }

        /// <summary>
        /// Maps track id to folder from the subkeys under BIConfig; each subkey needs the string
        /// values "trackid" and "folder". A subkey that cannot be opened, lacks a value, or repeats
        /// a track id throws inside the inner try and is skipped, so the first duplicate wins. A
        /// missing BIConfig key gives an empty map; a failure outside the loop gives null, which
        /// callers treat as failure.
        /// </summary>
        private Dictionary<string,string> GetAllTrackIdAndPath()
        {
            Dictionary<string, string> dicPathTrackID= new Dictionary<string, string>();

            try
            {
                // Registry64 reads the 64-bit view whatever the bitness of the current process.
                using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey biconfig = lm.OpenSubKey(@"SOFTWARE\BRIVERIA\BIConfig"))
                if (biconfig != null)
                {
                    string[] names = biconfig.GetSubKeyNames();
                    foreach (string apptrackid in names)
                    {
                        try
                        {
                            RegistryKey key = lm.OpenSubKey($@"SOFTWARE\BRIVERIA\BIConfig\{apptrackid}");
                            string folder = key.GetValue("folder") as string;
                            string tkid = key.GetValue("trackid") as string;
                            key.Close();
                            string sz_folder = folder.ToString();
                            string strtkid = tkid.ToString();
                           
                            dicPathTrackID.Add(strtkid, sz_folder);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
                dicPathTrackID.Clear();
                dicPathTrackID = null;
            }

            return dicPathTrackID;
        }

        /// <summary>
        /// Lists only the *.abi files directly in path. A missing folder, no matches or an I/O
        /// error all return null, so callers need only a null check.
        /// </summary>
        private List<string> GetAllAbiFileListByPath(string path)
        {
            List<string> abiFileList = new List<string>();

            try
            {
                abiFileList.Clear();
                if (Directory.Exists(path))
                {
                    abiFileList = Directory.GetFiles(path, "*.abi").ToList();
                }

                if (abiFileList.Count == 0)
                    return null;
            }
            catch 
            {
                abiFileList = null;
            }

            return abiFileList;
        }

        /// <summary>
        /// Returns the status of the last file handled, because every task writes the one captured
        /// result. It stays Fail when the registry read fails, no folder is registered, or no
        /// folder has files.
        /// </summary>
        public async Task<BIUploadStatus> SendBIAllReportAsync()
        {
            var result = BIUploadStatus.Fail;

            return await Task.Run(async () =>
            {
                var dicPathTrackId = GetAllTrackIdAndPath();
                if (dicPathTrackId == null)
                {
                    return result;
                }

                List<Task> uploadTasks = new List<Task>();
                foreach (var item in dicPathTrackId)
                {
                    // The loop takes the semaphore before starting each task, and the task
                    // releases it in finally. So the next folder starts only after the previous
                    // one has finished, even though each runs as its own task.
                    _concurrencySemaphore.Wait();

                    // StartNew with an async lambda yields Task<Task>. Unwrap gives a task that
                    // completes when the lambda's awaits finish, so WhenAll waits for the uploads
                    // themselves and not just for their start.
                    uploadTasks.Add(Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            string key = item.Key;
                            var fileList = GetAllAbiFileListByPath(item.Value);

                            if (fileList != null)
                            {
                                foreach (var fileItem in fileList)
                                {
                            
                                    // Disposed per file. The upload runs only on Success, and the
                                    // registry track id is passed so that, when non-empty, it
                                    // takes precedence over the payload's own Track_ID.
                                    using (SemanticsStatistics ss = new SemanticsStatistics(fileItem, _clientSerialNumber))
                                    {
                                        result = await ss.ParserAndStatistics();

                                        if (BIUploadStatus.Success == result)
                                        {
                                            using (PayloadUploader uploader = new PayloadUploader())
                                            {
                                                result = uploader.SendBIPayLoad(ss.UploadPayload, fileItem,key);
                                            }
                                        }
                                    
                                    }
                                

                                }
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            // An exception abandons the rest of this folder's files; the finally
                            // still releases the semaphore so the loop can go on to the next
                            // folder.
                            Trace.WriteLine(@"[SendBIAllReportAsync] Exception: " + ex.ToString());
                        }
                        finally
                        {
                            _concurrencySemaphore.Release();
                        }
                    
                    }).Unwrap());
                }

                await Task.WhenAll(uploadTasks);
                return result;
            });
        }


        /// <summary>
        /// Awaits each folder inline instead of starting tasks. A null SpecifiedTrackID processes
        /// every registered folder; otherwise only the entry whose track id equals it is processed.
        /// Returns the status of the last file handled, or Fail when nothing was processed.
        /// </summary>
        public async Task<BIUploadStatus> SendBIAllReportAndWaitFinishAsync(string SpecifiedTrackID)
        {
            var result = BIUploadStatus.Fail;

            return await Task.Run(async() =>
            {
                bool TrackIDInRegistry = false;
                var dicPathTrackId = GetAllTrackIdAndPath();
                if (dicPathTrackId == null)
                {
                    return result;
                }

                foreach (var item in dicPathTrackId)
                {
                    if (SpecifiedTrackID != null)
                    {
                        if (item.Key != SpecifiedTrackID)
                        {
                            continue;   //skip BI_reports without specified TrackID
                        }
                        // Set only when a registry track id equals SpecifiedTrackID.
                        TrackIDInRegistry = true;
                    }

                    // Shares the one-slot semaphore with the other send methods, so it waits while
                    // any of them is processing. The Release below is reached on every path
                    // because the catch swallows all exceptions.
                    _concurrencySemaphore.Wait();

                    try
                    {
                        string key = item.Key;
                        var fileList = GetAllAbiFileListByPath(item.Value);

                        if (fileList != null)
                        {
                            foreach (var fileItem in fileList)
                            {

                                using (SemanticsStatistics ss = new SemanticsStatistics(fileItem, _clientSerialNumber))
                                {
                                    result = await ss.ParserAndStatistics();

                                    if (BIUploadStatus.Success == result)
                                    {
                                        using (PayloadUploader uploader = new PayloadUploader())
                                        {
                                            result = uploader.SendBIPayLoad(ss.UploadPayload, fileItem, key);
                                        }
                                    }

                                }


                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(@"[SendBIAllReportAsync] Exception: " + ex.ToString());
                    }

                    _concurrencySemaphore.Release();
                }

                if (!TrackIDInRegistry)
                {
                    Trace.WriteLine(@"[SendBIAllReportAsync] Info:  The specified TrackID is not in registry BRIVERIA\BIConfig");
                }

                return result;
            });
        }





        /// <summary>
        /// Processes two caller-given folders instead of the registry. A null or empty path returns
        /// PathFail without scanning, and a NoRecords or Fail result from GetAllAbiFileList is
        /// returned before any upload starts.
        /// </summary>
        public async Task<BIUploadStatus> SendBIReportAsync(string UapBISource, string DesktopBISource)
        {
            var result = BIUploadStatus.Fail;

            if (string.IsNullOrEmpty(UapBISource) || string.IsNullOrEmpty(DesktopBISource))
            {
                return (BIUploadStatus.PathFail);
            }

            return await Task.Run(async () =>
            {
                // GetAllAbiFileList reads these fields rather than taking parameters, so they must
                // be set before it is called.
                this._uapBISource = UapBISource;
                this._desktopBISource = DesktopBISource;

                result = GetAllAbiFileList();
                if (BIUploadStatus.Success != result)
                {
                    return (result);
                }

                ////processing with thread task pool
                List<Task> uploadTasks = new List<Task>();
                // All file tasks start at once, and each blocks on the semaphore inside its body.
                // Files are still handled one at a time, but the waiting tasks occupy thread-pool
                // threads.
                foreach (var fileItem in this._uploadFileList)
                {
                    uploadTasks.Add(Task.Factory.StartNew(async () =>
                    {
                            try
                            {
                        _concurrencySemaphore.Wait();

                        using (SemanticsStatistics ss = new SemanticsStatistics(fileItem, _clientSerialNumber))
                        {
                            result = await ss.ParserAndStatistics();

                            if (BIUploadStatus.Success == result)
                            {
                                using (PayloadUploader uploader = new PayloadUploader())
                                {
                                    // An empty track id makes PayloadUploader use the Track_ID
                                    // inside the parsed payload.
                                    result = uploader.SendBIPayLoad(ss.UploadPayload, fileItem, "");
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Marks the shared result Fail, though a later file can still overwrite it
                        // with Success. The return still runs finally, so the semaphore is
                        // released.
                        result = BIUploadStatus.Fail;
                        return;
                    }
                    finally
                    {
                        _concurrencySemaphore.Release();
                    }
                }).Unwrap());
            }

                await Task.WhenAll(uploadTasks);
                return result;
            });
        }


        /// <summary>
        /// Disposes only the semaphore, so this manager must not be used for sending afterwards.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _concurrencySemaphore.Dispose();
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Rebuilds _uploadFileList from both folders, UAP first; a missing folder contributes
        /// nothing. Returns Success if any file remains, NoRecords if none, and Fail on an
        /// unexpected error.
        /// </summary>
        private BIUploadStatus GetAllAbiFileList()
        {
            var status = BIUploadStatus.NoRecords;

            try
            {
                _uploadFileList.Clear();
                if (Directory.Exists(_uapBISource))
                {
                    // Replaces the cleared list with a new one, so the Clear above matters only
                    // when the UAP folder is missing.
                    _uploadFileList = Directory.GetFiles(_uapBISource, "*.abi").ToList();
                }

                if (Directory.Exists(_desktopBISource))
                {
                    _uploadFileList.AddRange(Directory.GetFiles(_desktopBISource, "*.abi").ToList());
                }

                if (_uploadFileList.Count == 0)
                {
                    return (BIUploadStatus.NoRecords);
                }

                // Iterates over a ToList() copy because removing from the list being enumerated
                // would throw.
                foreach (var file in _uploadFileList.ToList())
                {
                    try
                    {
                        FileInfo fi = new FileInfo(file);
                        // 52428800 is 50 × 1024 × 1024 bytes; files at or above it are dropped
                        // from the list and deleted from disk.
                        if (fi.Length >= 52428800)
                        {
                            // over size issue, delete it
                            _uploadFileList.Remove(file);
                            fi.Delete();
                        }
                    }
                    catch (Exception)
                    {
                        // A file whose size cannot be read, or that cannot be deleted, is dropped
                        // from the list only.
                        _uploadFileList.Remove(file);
                    }
                }

                //success?
                status = (_uploadFileList.Count > 0) ? BIUploadStatus.Success : BIUploadStatus.NoRecords;
            }
            catch (Exception)
            {
                status = BIUploadStatus.Fail;
            }

            return (status);
        }

    }

}
