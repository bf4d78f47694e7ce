// Stand-in for the GARRETRA Content Service (SOAP, IService): answers each operation from its
// inputs and the same content file as the VAT stand-in.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using GARRETRA.EC.CyvaTor.GARRETRAContentService;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;
using IHttpContextAccessor = Microsoft.AspNetCore.Http.IHttpContextAccessor;

namespace StandInServer
{
    public class ContentService : IService
    {
        private readonly StandInSettings settings;
        private readonly ContentStore content;
        private readonly VatService vat;
        private readonly IHttpContextAccessor httpContextAccessor;

        public ContentService(StandInSettings settings, ContentStore content, VatService vat, IHttpContextAccessor httpContextAccessor)
        {
            this.settings = settings;
            this.content = content;
            this.vat = vat;
            this.httpContextAccessor = httpContextAccessor;
        }

        private bool Authenticate(ConnectionInfo connectionInfo, out string errorMessage)
        {
            errorMessage = null;
            if (connectionInfo == null || content.FindUser(connectionInfo.UserId, connectionInfo.Password) == null)
            {
                errorMessage = "Invalid user id or password";
                return false;
            }
            return true;
        }

        private static FolderInfo.FileTypes TypeOf(XElement element)
        {
            return element.Name == "report" ? FolderInfo.FileTypes.Report : FolderInfo.FileTypes.Folder;
        }

        /// <summary>The folder or report at a storage location or a folder path.</summary>
        private XElement Find(string path)
        {
            return content.Find(path) ?? content.FindByPath(TransportServiceProxy.ConvertStorageLocationToMetadataPath(path ?? ""));
        }

        private static ContentInfo Info(XElement element)
        {
            return new ContentInfo
            {
                Name = (string)element.Attribute("name"),
                Path = ContentStore.Location(element),
                Type = TypeOf(element),
                Description = (string)element.Element("description") ?? (string)element.Attribute("description")
            };
        }

        public string[] ParsePath(out string errorMessage, string path)
        {
            errorMessage = null;
            if (string.IsNullOrEmpty(path))
            {
                errorMessage = "The path is empty";
                return new string[0];
            }
            return TransportServiceProxy.ConvertStorageLocationToMetadataPath(path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public FolderInfo GetFolderInfo(out string errorMessage, ConnectionInfo connectionInfo, string path, FolderInfo.FileTypes filter)
        {
            if (!Authenticate(connectionInfo, out errorMessage))
            {
                return null;
            }
            XElement folder = Find(path);
            if (folder == null || folder.Name == "report")
            {
                errorMessage = "Folder not found: " + path;
                return null;
            }
            return new FolderInfo
            {
                Name = folder == content.Root ? "" : (string)folder.Attribute("name"),
                Path = folder == content.Root ? "" : ContentStore.Location(folder),
                Items = folder.Elements().Where(e => e.Name == "folder" || e.Name == "report")
                    .Where(e => filter == FolderInfo.FileTypes.All || TypeOf(e) == filter).Select(Info).ToArray()
            };
        }

        /// <summary>The first component named in the comma delimited directive whose version is at least minVer.</summary>
        private XElement FindComponent(string directive, string minVer, out string errorMessage)
        {
            double minimum = string.IsNullOrEmpty(minVer) ? 0 : double.Parse(minVer, CultureInfo.InvariantCulture);
            XElement component = (directive ?? "").Split(',').Select(n => n.Trim())
                .SelectMany(n => content.Root.Elements("component").Where(c => (string)c.Attribute("name") == n))
                .FirstOrDefault(c => double.Parse((string)c.Attribute("version"), CultureInfo.InvariantCulture) >= minimum);
            errorMessage = component == null ? "No software component found for " + directive + " at version " + minVer : null;
            return component;
        }

        public string GetSoftwareComponentURI(out string errorMessage, ConnectionInfo connectionInfo, string component)
        {
            return GetSoftwareComponentURIMinVer(out errorMessage, connectionInfo, component, null);
        }

        public string GetSoftwareComponentName(out string errorMessage, ConnectionInfo connectionInfo, string directive, string minVer)
        {
            XElement component = Authenticate(connectionInfo, out errorMessage) ? FindComponent(directive, minVer, out errorMessage) : null;
            return (string)component?.Attribute("name");
        }

        public string GetSoftwareComponentURIMinVer(out string errorMessage, ConnectionInfo connectionInfo, string directive, string minVer)
        {
            XElement component = Authenticate(connectionInfo, out errorMessage) ? FindComponent(directive, minVer, out errorMessage) : null;
            return (string)component?.Attribute("uri");
        }

        public string GetOneTimePassword(out string errorMessage, ref ConnectionInfo connectionInfo)
        {
            return Authenticate(connectionInfo, out errorMessage) ? Guid.NewGuid().ToString("N").Substring(0, 12) : null;
        }

        public bool TestConnection(ConnectionInfo connectionInfo)
        {
            string errorMessage;
            return Authenticate(connectionInfo, out errorMessage);
        }

        public bool ConfirmObjectExists(out string errorMessage, ConnectionInfo connectionInfo, string fullPath, FolderInfo.FileTypes type)
        {
            if (!Authenticate(connectionInfo, out errorMessage))
            {
                return false;
            }
            XElement element = Find(fullPath);
            return element != null && element != content.Root && (type == FolderInfo.FileTypes.All || TypeOf(element) == type);
        }

        public bool ShowThumbnails(out string errorMessage, ConnectionInfo connectionInfo)
        {
            return Authenticate(connectionInfo, out errorMessage) && settings.ShowThumbnails;
        }

        public ContentInfo GetContentInfo(out string errorMessage, ConnectionInfo connectionInfo, string contentSBIP, FolderInfo.FileTypes fileType)
        {
            if (!Authenticate(connectionInfo, out errorMessage))
            {
                return null;
            }
            XElement element = Find(contentSBIP);
            if (element == null || element == content.Root || (fileType != FolderInfo.FileTypes.All && TypeOf(element) != fileType))
            {
                errorMessage = "Content not found: " + contentSBIP;
                return null;
            }
            return Info(element);
        }

        public string GetSharedUrl(out string errorMessage, ConnectionInfo connectionInfo, string fullSbip)
        {
            if (!Authenticate(connectionInfo, out errorMessage))
            {
                return null;
            }
            XElement report = content.FindReport(fullSbip);
            if (report == null)
            {
                errorMessage = "Report not found: " + fullSbip;
                return null;
            }
            HttpRequest request = httpContextAccessor.HttpContext.Request;
            return request.Scheme + "://" + request.Host + vat.ShareUrlOf(report, null);
        }
    }
}
