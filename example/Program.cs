/*
 * Runs a console walk-through of the transport client against the server named on the command
 * line. CommandLineLogonInfo gives device details and the command-line user and password to
 * TransportServiceProxy.CreateSession, which opens the session that every later proxy call uses.
 * Main searches folders breadth first for a report, re-reads its metadata, adds it to history and
 * favorites and prints both lists. It then asks the Content Service over a SOAP channel about the
 * same report, passing the server and credentials again, and logs out.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using GARRETRA.EC.CyvaTor.GARRETRAContentService;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;

namespace Example
{
    /// <summary>
    /// The caller's part of a logon: the credentials given on the command line.
    /// </summary>
    class CommandLineLogonInfo : IVisualAnalyticsTransportLogonInfo
    {
        /// <summary>
        /// Kept as given; CreateNewCredentials hands back these same two values through its out
        /// parameters on every call.
        /// </summary>
        private readonly string userId;
        private readonly string password;

        public CommandLineLogonInfo(string userId, string password)
        {
            this.userId = userId;
            this.password = password;
        }

        /// <summary>
        /// Device details for the logon: the machine name is the device id, the model is null, and
        /// type, app version and locale are fixed values.
        /// </summary>
        public string DeviceId { get { return Environment.MachineName; } }
        public string DeviceType { get { return "console"; } }
        public string DeviceModel { get { return null; } }
        public string OsVersion { get { return Environment.OSVersion.VersionString; } }
        public string AppVersion { get { return "1.0"; } }
        public string Locale { get { return "en-US"; } }

        public void CreateNewCredentials(out string userid, out string passwd)
        {
            userid = userId;
            passwd = password;
        }
    }

    /// <summary>
    /// Logs on to a VAT server, lists the root folder, reads the first report's metadata, adds the
    /// report to history and favorites, prints both, asks the Content Service about the report's
    /// folder, and logs off.
    /// Usage: Example VAT_URI USER PASSWORD [CONTENT_SERVICE_URI]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than three arguments, the usage line is printed and the exit code is 2; a
            // fourth argument is optional.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example VAT_URI USER PASSWORD [CONTENT_SERVICE_URI]");
                return 2;
            }
            // The using block disposes the proxy on every exit, including the return 1 below.
            // Logout is called explicitly only when the run reaches the end.
            using (TransportServiceProxy proxy = TransportServiceProxy.CreateSession(args[0], new CommandLineLogonInfo(args[1], args[2])))
            {
                Console.WriteLine("Logged on to {0}", proxy.logonResponse.Title);

                FolderContentResponse root = proxy.GetFolderContent();
                Console.WriteLine("Root folder:");
                foreach (FolderMetadata folder in root.FavoriteGroups)
                {
                    Console.WriteLine("  [folder] {0}", folder.DisplayName);
                }

                // Walk the folders, breadth first, to the first report.
                var folders = new Queue<FolderContentResponse>(new[] { root });
                ReportMetadata first = null;
                // The loop stops at the first folder in breadth-first order that holds a report,
                // and takes that folder's first report. Each dequeued folder's subfolders are
                // fetched and queued, even on the pass that finds the report. Example: root has no
                // reports and has subfolders A and B, so both are fetched. A is dequeued first, so
                // A's first report wins over B's.
                while (first == null && folders.Count > 0)
                {
                    FolderContentResponse content = folders.Dequeue();
                    first = content.Reports.Count > 0 ? content.Reports[0] : null;
                    foreach (FolderMetadata folder in content.FavoriteGroups)
                    {
                        folders.Enqueue(proxy.GetFolderContent(folder.StoregeLocation));
                    }
                }
                // This is reached when every folder was visited without finding a report, for
                // example when the root and all its subfolders are empty. The exit code is 1.
                if (first == null)
                {
                    Console.WriteLine("No report found");
                    return 1;
                }

                // Only the storage location is taken from the listing entry; the metadata printed
                // below comes from a fresh GetReportResponse.
                ReportMetadata report = proxy.GetReportResponse(first.StoregeLocation).ReportMetadata;
                Console.WriteLine("Report {0}: {1}", report.DisplayName, report.Description);
                Console.WriteLine("  location {0}, author {1}, modified {2:yyyy-MM-dd} by {3}", report.StoregeLocation, report.Author, report.LastModifiedDate, report.LastModifiedBy);

                // Both adds happen before the two lists are read back and printed.
                proxy.AddToHistory(report.StoregeLocation);
                proxy.AddToFavorites(report.StoregeLocation);
                foreach (ReportMetadata entry in proxy.GetHistory().History)
                {
                    Console.WriteLine("History: {0}", entry.DisplayName);
                }
                foreach (ReportMetadata entry in proxy.GetFavorites().Reports)
                {
                    Console.WriteLine("Favorite: {0}", entry.DisplayName);
                }

                // Without a fourth argument, the Content Service address is the proxy's BaseUrl
                // plus a fixed service path.
                string contentServiceUri = args.Length > 3 ? args[3] : proxy.BaseUrl + "/GARRETRAContentService/Service.svc";
                var factory = new ChannelFactory<IService>(new BasicHttpBinding(), new EndpointAddress(contentServiceUri));
                IService contentService = factory.CreateChannel();
                // The Content Service call does not use the VAT session; it is given the VAT URI
                // and the same user and password in a ConnectionInfo.
                var connection = new ConnectionInfo { Server = args[0], UserId = args[1], Password = args[2] };
                string errorMessage;
                ContentInfo info = contentService.GetContentInfo(out errorMessage, connection, report.StoregeLocation, FolderInfo.FileTypes.Report);
                Console.WriteLine("Content Service: {0} is a {1} at {2}", info.Name, info.Type, info.Path);
                ((IClientChannel)contentService).Close();
                factory.Close();

                proxy.Logout();
                Console.WriteLine("Logged off");
            }
            return 0;
        }
    }
}
