/*
 * Example command-line host. It initialises the process-wide uploader context with a fresh random
 * UUID and takes the upload address from the first argument. It then chooses one of three manager
 * calls by the count and value of the remaining arguments, blocks on that call's Result and prints
 * the status.
 */
using System;
using BusinessIntelligenceTransfer;

namespace BIUploadExample
{
    /// <summary>
    /// The host's part: Init, the upload address, one call, the status.
    /// Usage: BIUploadExample.exe UPLOAD_ADDRESS (TRACK_ID | all | UAP_FOLDER DESKTOP_FOLDER)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than two arguments it prints the usage text and exits with code 2, and
            // nothing is initialised.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: BIUploadExample.exe UPLOAD_ADDRESS (TRACK_ID | all | UAP_FOLDER DESKTOP_FOLDER)");
                return 2;
            }
            BusinessIntelligenceUploader context = BusinessIntelligenceUploader.Context;
            context.Init("BIUploadExample", Guid.NewGuid().ToString(), "EXAMPLE-SN-0001", "ExampleModel", 1, new DateTime(2020, 1, 1));
            context.UploadAddress = args[0];

            using (BIUploadManager manager = context.CreateBIUploadManager())
            {
                BIUploadStatus status;
                // Three or more arguments are read as the two folders, and any extra arguments are
                // ignored. A second argument of exactly "all" sends every registered app. Any
                // other second argument is taken as a track id.
                if (args.Length > 2)
                    status = manager.SendBIReportAsync(args[1], args[2]).Result;
                else if (args[1] == "all")
                    status = manager.SendBIAllReportAsync().Result;
                else
                    status = manager.SendBIAllReportAndWaitFinishAsync(args[1]).Result;
                Console.WriteLine("Status: " + status);
            }
            return 0;
        }
    }
}
