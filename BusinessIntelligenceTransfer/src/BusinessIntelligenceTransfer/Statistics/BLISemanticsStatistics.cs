/*
 * Turns one .abi file into the report that gets uploaded, and takes the identity fields from the
 * process-wide BusinessIntelligenceUploader.Context. A caller first awaits ParserAndStatistics. It
 * reads UploadPayload only after Success, because every other result returns before the property
 * is set and leaves it null. Duplicates are found with the group and event types' own ==
 * operators. Each group keeps the order in which it first appears in the file. Dispose releases
 * nothing, because the file is read whole and closed inside ParserAndStatistics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer.Uploader;

namespace BusinessIntelligenceTransfer.Statistics
{
    /// <summary>
    /// Reads one .abi file (protobuf records written back to back, read as one merged report),
    /// merges equal groups and equal events (EventCount summed) and builds the upload payload.
    /// </summary>
    internal sealed class SemanticsStatistics : IDisposable
    {
        private string _abiFile;
        private string _clientSerialNumber;

        public BITrackingClientReportData UploadPayload { get; private set; }

        public SemanticsStatistics(string abiFile, string clientSerialNumber)
        {
            this._abiFile = abiFile;
            this._clientSerialNumber = clientSerialNumber;
        }

        /// <summary>
        /// Returns Fail if reading or deserialising throws or gives null. Returns NoRecords if no
        /// event is left after merging. Returns Success once UploadPayload is set.
        /// </summary>
        public async Task<BIUploadStatus> ParserAndStatistics()
        {
            BITrackingClientReportData report;
            try
            {
                // ReadAllBytes closes the file, so the uploader can delete it afterwards.
                byte[] data = await Task.Run(() => File.ReadAllBytes(_abiFile));
                report = ProtoBuffer.ProtoDeserialize<BITrackingClientReportData>(data);
            }
            catch (Exception)
            {
                return BIUploadStatus.Fail;
            }
            if (report == null)
            {
                return BIUploadStatus.Fail;
            }

            List<BITrackingEventConfigSet> groups = new List<BITrackingEventConfigSet>();
            foreach (BITrackingEventConfigSet group in report.BITrackingEventGroups)
            {
                // The cast to object on the next line compares references only, so the type's
                // overloaded == is used for matching and not for the null check.
                BITrackingEventConfigSet merged = groups.FirstOrDefault(g => g == group);
                if ((object)merged == null)
                {
                    // The merged group is built from the first equal group and a new empty list,
                    // so each event list grows only with the events that this loop adds.
                    merged = new BITrackingEventConfigSet(group, new List<BITrackingEventDataSet>());
                    groups.Add(merged);
                }
                // Example from the tests: the events ("", page 1, 1), ("", page 1, 2), ("", page
                // 2, 1) and ("en", page 1, 4) become two groups. The "" group holds page 1 with 3
                // and page 2 with 1, and the "en" group holds page 1 with 4.
                foreach (BITrackingEventDataSet item in group.Client_Events)
                {
                    BITrackingEventDataSet same = merged.Client_Events.FirstOrDefault(e => e == item);
                    if ((object)same == null)
                        merged.Client_Events.Add(item);
                    else
                        same.EventCount += item.EventCount;
                }
            }
            // A file whose groups all have empty event lists also counts as having no records.
            if (groups.Sum(g => g.Client_Events.Count) == 0)
            {
                return BIUploadStatus.NoRecords;
            }

            BusinessIntelligenceUploader context = BusinessIntelligenceUploader.Context;
            BITrackingClientReportData payload = new BITrackingClientReportData(1);
            payload.Track_ID = string.IsNullOrEmpty(report.Track_ID) ? context.ClientTrackID : report.Track_ID;
            payload.Track_ProtocolVer = report.Track_ProtocolVer;
            // Read from the context each time a payload is built. The tests expect two uploads in
            // one run to get different values.
            payload.Track_Serial_Count = context.TrackSerialCount;
            // This is the time the payload was built, in UTC, and not when the events were
            // recorded.
            payload.Client_utcDateTime = DateTime.UtcNow;
            // The serial number comes from the constructor argument, not from the context.
            payload.SerialNumber = _clientSerialNumber;
            payload.Client_RandomUUID = context.ClientRandomUUID;
            payload.Client_DeviceModel = context.ClientDeviceModel;
            payload.Client_DeviceProductType = context.ClientDeviceProductType;
            payload.Client_CallerAppName = string.IsNullOrEmpty(report.Client_CallerAppName) ? context.ClientCallerAppName : report.Client_CallerAppName;
            payload.Client_ManufacturingDate = context.ClientManufacturingDate;
            payload.BITrackingEventGroups = groups;
            this.UploadPayload = payload;
            return BIUploadStatus.Success;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
