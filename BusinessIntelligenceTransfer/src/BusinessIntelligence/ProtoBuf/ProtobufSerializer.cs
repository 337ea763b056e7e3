/*
 * Defines the protobuf-net contracts for a BI tracking report, plus a locked helper that converts
 * them to bytes and back. A BITrackingClientReportData carries device and caller details and a
 * list of BITrackingEventConfigSet groups, each holding BITrackingEventDataSet events.
 * BITrackingClientEncryptedData is the outer envelope whose Package holds the encoded report.
 * Equality on events and groups compares identity fields only; counters, nested lists and
 * myFormatVer are left out. ProtobufSerializer returns null or default instead of throwing, so
 * callers must check the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;

namespace BusinessIntelligence.ProtoBuf
{
    /// <summary>
    /// <para>
    /// {資料集 : 1筆追蹤資料}
    /// </para>
    /// 內容包含： Event Name, 主類別,子類別,指標, Counter
    ///  EventCount不可與ClientEventDataSet中Counter同義
    /// </summary>
    [ProtoContract]
    public class BITrackingEventDataSet
    {
        /// <summary>
        /// Reference checks go through object casts so the overloaded == is not re-entered; two
        /// nulls are equal, and one null is not. Events match when subject, category, app id,
        /// action, label and page all match. EventCount and myFormatVer are ignored, so two tallies
        /// of the same event compare equal.
        /// </summary>
        public static bool operator ==(BITrackingEventDataSet x, BITrackingEventDataSet y)
        {
            bool identical = false;
            if (((object)x) == null)
            {
                if (((object)y) == null)
                    return true;
                else
                    return false;
            }
            if (((object)y) == null)
                return false;
            if ((x.EventSubject == y.EventSubject) &&
                (x.EventCategory == y.EventCategory) &&
                (x.EventAppID == y.EventAppID) &&
                (x.EventAction == y.EventAction) &&
                (x.EventLabel == y.EventLabel) &&
                (x.EventPage == y.EventPage))
                identical = true;
            return identical;
        }
        /// <summary>
        /// Mirrors == field for field, so x != y is always the negation of x == y, including the
        /// null cases handled by reference comparison.
        /// </summary>
        public static bool operator !=(BITrackingEventDataSet x, BITrackingEventDataSet y)
        {
            bool different = false;
            if (((object)x) == null || ((object)y) == null)
                return ((object)x) != ((object)y);
            if ((x.EventSubject != y.EventSubject) ||
                (x.EventCategory != y.EventCategory) ||
                (x.EventAppID != y.EventAppID) ||
                (x.EventAction != y.EventAction) ||
                (x.EventLabel != y.EventLabel) ||
                (x.EventPage != y.EventPage))
                different = true;
            return different;
        }
        /// <summary>
        /// Uses the same six-field test as ==; null or an object of another type yields false.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool identical = false;
            if (obj == null)
                return identical;
            BITrackingEventDataSet objToCompare = obj as BITrackingEventDataSet;
            if ((object)objToCompare == null)
                return identical;
            if ((this.EventSubject == objToCompare.EventSubject) &&
                (this.EventCategory == objToCompare.EventCategory) &&
                (this.EventAppID == objToCompare.EventAppID) &&
                (this.EventAction == objToCompare.EventAction) &&
                (this.EventLabel == objToCompare.EventLabel) &&
                (this.EventPage == objToCompare.EventPage))
                identical = true;
            return identical;
        }
        /// <summary>
        /// GetFields() returns public fields only, and this type declares only auto-properties, so
        /// the loop runs zero times and every instance hashes to 0. Equal instances therefore
        /// always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            foreach (var field in typeof(BITrackingEventDataSet).GetFields())
            {
                hash ^= field.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Tag numbers are the wire identity of each property; renumbering or reusing one stops
        /// data written under the old numbers from being read back into the same properties.
        /// </summary>
        [ProtoMember(1)]
        public int EventSubject { get; set; }
        [ProtoMember(2)]
        public string EventCategory { get; set; }
        [ProtoMember(3)]
        public int EventAppID { get; set; }
        [ProtoMember(4)]
        public int EventAction { get; set; }
        [ProtoMember(5)]
        public int EventPage { get; set; }
        /// <summary>
        /// Not part of equality, so it can differ between instances that compare equal.
        /// </summary>
        [ProtoMember(6)]
        public int EventCount { get; set; }
        [ProtoMember(7)]
        public string EventLabel { get; set; }
        [ProtoMember(8)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// New instances are written with format 2; when deserializing, a value present in the data
        /// overwrites it.
        /// </summary>
        public BITrackingEventDataSet()
        {
            this.myFormatVer = 2;
        }
    }

    /// <summary>
    ///  {SET : [1筆必包含數據(per_day_per_product)] + [多筆追蹤資料(amount_per_day_per_product)]}
    /// </summary>
    [ProtoContract]
    public class BITrackingEventConfigSet
    {
        /// <summary>
        /// Groups match on UI language, UAP version, service version and caller OS version.
        /// Client_Events is not compared, so groups with the same environment strings but different
        /// event lists are equal.
        /// </summary>
        public static bool operator ==(BITrackingEventConfigSet x, BITrackingEventConfigSet y)
        {
            bool identical = false;
            if (((object)x) == null)
            {
                if (((object)y) == null)
                    return true;
                else
                    return false;
            }
            if (((object)y) == null)
                return false;
            if ((x.UI_Language == y.UI_Language) &&
                (x.UAP_Version == y.UAP_Version) &&
                (x.Service_Version == y.Service_Version) &&
                (x.CallerOSVersion == y.CallerOSVersion))
                identical = true;
            return identical;
        }
        public static bool operator !=(BITrackingEventConfigSet x, BITrackingEventConfigSet y)
        {
            bool different = false;
            if (((object)x) == null || ((object)y) == null)
                return ((object)x) != ((object)y);
            if ((x.UI_Language != y.UI_Language) ||
                (x.UAP_Version != y.UAP_Version) ||
                (x.Service_Version != y.Service_Version) ||
                (x.CallerOSVersion != y.CallerOSVersion))
                different = true;
            return different;
        }
        public override bool Equals(object obj)
        {
            bool identical = false;
            if (obj == null)
                return identical;
            BITrackingEventConfigSet objToCompare = obj as BITrackingEventConfigSet;
            if ((object)objToCompare == null)
                return identical;
            if ((this.UI_Language == objToCompare.UI_Language) &&
                (this.UAP_Version == objToCompare.UAP_Version) &&
                (this.Service_Version == objToCompare.Service_Version) &&
                (this.CallerOSVersion == objToCompare.CallerOSVersion))
                identical = true;
            return identical;
        }
        /// <summary>
        /// Same reflection pattern as the event set: there are no public fields, so the result is 0
        /// for every instance.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            foreach (var field in typeof(BITrackingEventConfigSet).GetFields())
            {
                hash ^= field.GetHashCode();
            }
            return hash;
        }
        [ProtoMember(1)]
        public string UI_Language { get; set; }
        [ProtoMember(2)]
        public string UAP_Version { get; set; }
        [ProtoMember(3)]
        public string Service_Version { get; set; }
        [ProtoMember(4)]
        public string CallerOSVersion { get; set; }
        [ProtoMember(5)]
        public List<BITrackingEventDataSet> Client_Events { get; set; }
        [ProtoMember(6)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// Strings start as string.Empty and the event list starts empty, so a fresh group can be
        /// filled in without null checks.
        /// </summary>
        public BITrackingEventConfigSet()
        {
            this.Client_Events = new List<BITrackingEventDataSet>();
            this.UI_Language = string.Empty;
            this.UAP_Version = string.Empty;
            this.Service_Version = string.Empty;
            this.CallerOSVersion = string.Empty;
            this.myFormatVer = 1;
        }
        /// <summary>
        /// Copies the four environment strings from p and stores newEvents by reference, so later
        /// changes to that list show in this group. p must not be null.
        /// </summary>
        public BITrackingEventConfigSet(BITrackingEventConfigSet p, List<BITrackingEventDataSet> newEvents)
        {
            this.UI_Language = p.UI_Language;
            this.UAP_Version = p.UAP_Version;
            this.Service_Version = p.Service_Version;
            this.CallerOSVersion = p.CallerOSVersion;
            this.Client_Events = newEvents;
            this.myFormatVer = 1;
        }
    }

    /// <summary>
    /// {群組 : 多資料集}
    /// </summary>
    [ProtoContract]
    public class BITrackingClientReportData
    {
        [ProtoMember(1)]
        public string Track_ID { get; set; }
        [ProtoMember(2)]
        public string Track_ProtocolVer { get; set; }
        [ProtoMember(3)]
        public Int64 Track_Serial_Count { get; set; }
        [ProtoMember(4)]
        public DateTime Client_utcDateTime { get; set; }
        [ProtoMember(5)]
        public string SerialNumber { get; set; }
        [ProtoMember(6)]
        public string Client_RandomUUID { get; set; }
        [ProtoMember(7)]
        public string Client_DeviceModel { get; set; }
        [ProtoMember(8)]
        public int Client_DeviceProductType { get; set; }
        [ProtoMember(9)]
        public string Client_CallerAppName { get; set; }
        [ProtoMember(10)]
        public DateTime Client_ManufacturingDate { get; set; }
        [ProtoMember(11)]
        public List<BITrackingEventConfigSet> BITrackingEventGroups { get; set; }
        [ProtoMember(12)]
        public int myFormatVer { get; set; }
        [ProtoMember(13)]
        public byte[] Code { get; set; }
        [ProtoMember(14)]
        public string Code2 { get; set; }    // for amended upload address
        [ProtoMember(15)]
        public string Code3 { get; set; }

        /// <summary>
        /// Shared setup for both constructors. Because it is a public method, calling it later
        /// resets the group list and these fields.
        /// </summary>
        public void BITrackingClientReportData_base()
        {
            this.BITrackingEventGroups = new List<BITrackingEventConfigSet>();
            // The same 1900-01-01 default that the BusinessIntelligenceUploader constructor uses
            // for the manufacturing date.
            this.Client_ManufacturingDate = new DateTime(1900, 1, 1);
            this.Client_RandomUUID = "n/a";
            this.Client_DeviceModel = string.Empty;
            this.Client_DeviceProductType = 0;
            this.Code2 = string.Empty;
            this.Code3 = string.Empty;
        }
        /// <summary>
        /// protobuf-net calls this parameterless constructor when it creates instances during
        /// deserialization, so the -1 survives only if the data carries no field 12.
        /// </summary>
        public BITrackingClientReportData()
        {
            BITrackingClientReportData_base();
            this.myFormatVer = -1;
        }
        /// <summary>
        /// The argument is not read; this overload differs from the parameterless one only by
        /// setting myFormatVer to 2.
        /// </summary>
        public BITrackingClientReportData(int forSerialize)
        {
            BITrackingClientReportData_base();
            this.myFormatVer = 2;
        }
    }

    /// <summary>
    /// {最外層加密結構}
    /// </summary>
    [ProtoContract]
    public class BITrackingClientEncryptedData
    {
        [ProtoMember(1)]
        public string Track_ID { get; set; }
        [ProtoMember(2)]
        public string Track_ProtocolVer { get; set; }
        [ProtoMember(3)]
        public string Code { get; set; }
        [ProtoMember(4)]
        public string Package { get; set; }
        [ProtoMember(5)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// Same split as the report: the parameterless constructor gives -1, and the int overload
        /// (argument unused), which PayloadUploader calls, gives 1.
        /// </summary>
        public BITrackingClientEncryptedData()
        {
            this.Code = string.Empty;
            this.myFormatVer = -1;
        }
        public BITrackingClientEncryptedData(int forSerialize)
        {
            this.Code = string.Empty;
            this.myFormatVer = 1;
        }
    }

    internal class ProtobufSerializer
    {
        /// <summary>
        /// One static lock per direction: serializations run one at a time process-wide, and so do
        /// deserializations, but a serialize can overlap a deserialize.
        /// </summary>
        private static object SerializeLock = new object();
        private static object DeserializeLock = new object();

        /// <summary>
        /// Returns null both for a null record and when protobuf-net throws, so a null result can
        /// mean either. ToArray copies the written bytes before the stream is disposed.
        /// </summary>
        internal static byte[] PBSerialize<T>(T record) where T : class
        {
            if (record == null)
                return null;
            try
            {
                lock (SerializeLock)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Serialize call: Protocol Serializer (T -> byte[])
                        Serializer.Serialize(ms, record);
                        return ms.ToArray();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Null data gives default(T), which is null because T is a class; an exception from
        /// malformed bytes is swallowed and gives the same null.
        /// </summary>
        internal static T PBDeserialize<T>(byte[] data) where T : class
        {
            if (data == null)
                return default(T);
            try
            {
                lock (DeserializeLock)
                {
                    T result = default(T);
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        // Deserialize call: Protocol Serializer (byte[] -> T)
                        result = Serializer.Deserialize<T>(ms);
                    }
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return default(T);
        }
    }
}
