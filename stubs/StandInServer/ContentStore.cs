// Stand-in for the content repository behind the GARRETRA servers: reads the content file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace StandInServer
{
    /// <summary>
    /// The folders, reports, users and software components of the content file, with the storage
    /// locations the VAT service and the Content Service know them by.
    /// </summary>
    public class ContentStore
    {
        public const string Prefix = "SBIP://METASERVER";

        public XElement Root { get; private set; }

        private readonly Dictionary<string, XElement> byLocation = new Dictionary<string, XElement>();

        public ContentStore(string contentFile)
        {
            Root = XElement.Load(contentFile);
            foreach (var element in Root.Descendants().Where(e => e.Name == "folder" || e.Name == "report"))
            {
                byLocation[Location(element)] = element;
            }
        }

        /// <summary>The folder path, such as /Shared Data/Sales, of a folder or report.</summary>
        public static string Path(XElement element)
        {
            return string.Concat(element.AncestorsAndSelf().Where(e => e.Name == "folder" || e.Name == "report")
                .Reverse().Select(e => "/" + (string)e.Attribute("name")));
        }

        /// <summary>The storage location, such as SBIP://METASERVER/Shared Data/Sales(Report).</summary>
        public static string Location(XElement element)
        {
            return Prefix + Path(element) + (element.Name == "report" ? "(Report)" : "(Folder)");
        }

        /// <summary>The folder or report at a storage location; null when there is none.</summary>
        public XElement Find(string location)
        {
            XElement element;
            return location != null && byLocation.TryGetValue(location, out element) ? element : null;
        }

        /// <summary>The folder or report at a folder path such as /Shared Data, or the root for "" and "/".</summary>
        public XElement FindByPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                return Root;
            }
            return byLocation.Values.FirstOrDefault(e => Path(e) == path.TrimEnd('/'));
        }

        public XElement FindReport(string location)
        {
            XElement element = Find(location);
            return element != null && element.Name == "report" ? element : null;
        }

        public XElement FindReportByGuid(string guid)
        {
            return Reports.FirstOrDefault(r => (string)r.Attribute("guid") == guid);
        }

        public IEnumerable<XElement> Reports
        {
            get { return Root.Descendants("report"); }
        }

        public XElement FindUser(string userId, string password)
        {
            return Root.Elements("user").FirstOrDefault(u => (string)u.Attribute("id") == userId && (string)u.Attribute("password") == password);
        }
    }
}
