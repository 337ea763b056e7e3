// Stand-in for the BI server, which is not available here. It takes the uploads of
// BusinessIntelligenceTransfer over HTTP, decodes the envelope and the payload with the library's
// own ProtoBuffer and CryptoURLHelper, prints one line per event and answers 200 (400 for a body
// that does not decode).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer.Uploader;

namespace BIServer
{
    public sealed class BIServer : IDisposable
    {
        private HttpListener _listener = new HttpListener();

        /// <summary>Every payload that decoded, in the order received.</summary>
        public List<BITrackingClientReportData> Reports { get; } = new List<BITrackingClientReportData>();

        public BIServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
        }

        /// <summary>Answers uploads until the server is disposed.</summary>
        public void Run()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                BITrackingClientReportData report = Decode(context.Request.InputStream);
                if (report == null)
                {
                    Console.WriteLine("Upload rejected: the body does not decode");
                    context.Response.StatusCode = 400;
                }
                else
                {
                    foreach (BITrackingEventConfigSet group in report.BITrackingEventGroups)
                    {
                        foreach (BITrackingEventDataSet item in group.Client_Events)
                        {
                            Console.WriteLine("Track_ID={0} SerialCount={1} SerialNumber={2} Label={3} Action={4} Page={5} Count={6}",
                                report.Track_ID, report.Track_Serial_Count, report.SerialNumber,
                                item.EventLabel, item.EventAction, item.EventPage, item.EventCount);
                        }
                    }
                    lock (Reports)
                    {
                        Reports.Add(report);
                    }
                }
                context.Response.Close();
            }
        }

        private static BITrackingClientReportData Decode(Stream body)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                using (CryptoURLHelper crypto = new CryptoURLHelper())
                {
                    body.CopyTo(ms);
                    BITrackingClientEncryptedData envelope = ProtoBuffer.ProtoDeserialize<BITrackingClientEncryptedData>(ms.ToArray());
                    return ProtoBuffer.ProtoDeserialize<BITrackingClientReportData>(crypto.GetCode2(envelope.Package, envelope.Track_ID));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            using (BIServer server = new BIServer(prefix))
            {
                Console.WriteLine("BI server stand-in listening on " + prefix);
                server.Run();
            }
        }
    }
}
