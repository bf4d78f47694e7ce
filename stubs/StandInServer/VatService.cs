// Stand-in for the GARRETRA Visual Analytics Transport (VAT) REST service. It keeps sessions,
// history, favorites, comments and report generations in memory and computes every answer from
// that state, the content file and the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace StandInServer
{
    public class VatService
    {
        private class Session
        {
            public XElement User;
            public DateTime LastUsed;
        }

        private class FavoritesGroup
        {
            public string Location;
            public string Name;
            public List<object> Items = new List<object>();
        }

        private class UserState
        {
            public List<string> History = new List<string>();
            public FavoritesGroup Favorites = new FavoritesGroup();
        }

        private class StoredComment
        {
            public int Id;
            public int ParentId;
            public string Subject;
            public string Text;
            public string Author;
            public DateTime Date;
            public List<KeyValuePair<int, string>> Attachments = new List<KeyValuePair<int, string>>();
            public List<StoredComment> Replies = new List<StoredComment>();
        }

        private class Generation
        {
            public string Token;
            public XElement Report;
            public string Level;
            public DateTime ReadyAt;
        }

        private class Answer
        {
            public int Status = 200;
            public XElement Xml;
            public byte[] Bytes;
            public string ContentType = "application/xml";
            public string Token;
        }

        /// <summary>The blank PNG that stands in for every report thumbnail.</summary>
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        private static readonly string[] SearchFields =
        {
            "Title", "GARRETRA Owner", "Description", "Dataitems", "Comment Content", "Comment Subject", "Prompt Description", "Chart Types"
        };

        private readonly StandInSettings settings;
        private readonly ContentStore content;
        private readonly object stateLock = new object();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, UserState> userStates = new Dictionary<string, UserState>();
        private readonly Dictionary<string, List<StoredComment>> comments = new Dictionary<string, List<StoredComment>>();
        private readonly Dictionary<int, byte[]> attachmentBytes = new Dictionary<int, byte[]>();
        private readonly Dictionary<string, Generation> generations = new Dictionary<string, Generation>();
        private int nextId = 1;

        public VatService(StandInSettings settings, ContentStore content)
        {
            this.settings = settings;
            this.content = content;
        }

        /// <summary>The path every VAT URL starts with, such as /sasvisualanalyticstransport.</summary>
        public string BasePath
        {
            get { return "/" + settings.TransportPath; }
        }

        private string ServicesPath
        {
            get { return BasePath + "/onebi/services/"; }
        }

        /// <summary>Answers one request under {BasePath}/onebi/.</summary>
        public async Task Handle(HttpContext ctx, string rest)
        {
            string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            Answer answer;
            string[] parts = rest.Split('/');
            if (parts[0] == "services" && parts.Length > 2 && parts[1] == "checkReportGeneration")
            {
                await WaitForGeneration(parts[2], Query(ctx, "timeout"));
            }
            lock (stateLock)
            {
                answer = Dispatch(ctx, parts, body);
            }
            ctx.Response.StatusCode = answer.Status;
            if (answer.Token != null)
            {
                ctx.Response.Headers["garretra_authentication_token"] = answer.Token;
            }
            if (answer.Xml != null || answer.Bytes != null)
            {
                ctx.Response.ContentType = answer.ContentType;
                byte[] bytes = answer.Bytes ?? System.Text.Encoding.UTF8.GetBytes(answer.Xml.ToString(settings.IndentAnswers ? SaveOptions.None : SaveOptions.DisableFormatting));
                await ctx.Response.Body.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        private static string Query(HttpContext ctx, string name)
        {
            return ctx.Request.Query[name];
        }

        private static Answer Result(string root, int returnCode, string message, params object[] children)
        {
            var xml = new XElement(root, new XElement("returncode", returnCode));
            if (message != null)
            {
                xml.Add(new XElement("message", message));
            }
            xml.Add(children);
            return new Answer { Xml = xml };
        }

        private static Answer Failure(string message)
        {
            return Result("response", 2, message);
        }

        private static Answer Ok(params object[] children)
        {
            return Result("response", 0, null, children);
        }

        private Answer Dispatch(HttpContext ctx, string[] parts, string body)
        {
            string method = ctx.Request.Method;
            if (parts.Length == 1 && parts[0] == "logon" && method == "POST")
            {
                return Logon(body);
            }
            if (parts.Length == 1 && parts[0] == "getServerConfig")
            {
                return ServerConfig();
            }
            if (parts[0] != "services" || parts.Length < 2)
            {
                return new Answer { Status = 404 };
            }

            Session session = CurrentSession(ctx);
            if (session == null)
            {
                return new Answer { Status = 401 };
            }
            string userId = (string)session.User.Attribute("id");
            UserState state;
            if (!userStates.TryGetValue(userId, out state))
            {
                userStates[userId] = state = new UserState();
            }
            string location = Query(ctx, "location");

            switch (parts[1])
            {
                case "logoff":
                    sessions.Remove(parts.Length > 2 ? parts[2] : "");
                    return Ok();
                case "getFolderContent":
                    return FolderContent(location);
                case "getReport":
                    XElement report = content.FindReport(location);
                    return report == null ? Failure("Report not found: " + location) : Ok(ReportMetadata(report));
                case "getDuidLabels":
                    return VisualElements(location);
                case "getUserCapabilities":
                    return Ok(new XElement("capabilities", session.User.Elements("capability").Select(c => new XElement("capability", c.Value))));
                case "getSharedURL":
                    return SharedUrl(location, Query(ctx, "section"));
                case "addToHistory":
                case "removeFromHistory":
                case "getHistory":
                case "clearHistory":
                    return History(parts[1], state, location);
                case "addToFavorites":
                case "addToFavoritesBefore":
                case "removeFromFavorites":
                case "clearFavorites":
                case "createFavoritesGroup":
                case "deleteFavoritesGroup":
                case "renameFavoritesGroup":
                case "getFavorites":
                case "getFlatListOfFavorites":
                    return Favorites(ctx, parts[1], state, location);
                case "search":
                    return Search(ctx);
                case "addComment":
                    return AddComment(body, session);
                case "getComments":
                    return GetComments(Query(ctx, "GUID"), Query(ctx, "DUID"), location);
                case "getAttachment":
                    byte[] bytes;
                    int attachmentId;
                    return parts.Length > 2 && int.TryParse(parts[2], out attachmentId) && attachmentBytes.TryGetValue(attachmentId, out bytes)
                        ? new Answer { Bytes = bytes, ContentType = "application/octet-stream" } : new Answer { Status = 404 };
                case "thumbnail":
                    return content.FindReport(location) == null ? new Answer { Status = 404 } : new Answer { Bytes = BlankPng, ContentType = "image/png" };
                case "regenerateDocument":
                    return RegenerateDocument(location, Query(ctx, "dataLevel"));
                case "checkReportGeneration":
                    return CheckReportGeneration(parts.Length > 2 ? parts[2] : "");
                case "reportFile":
                    return ReportFile(parts.Length > 3 ? parts[2] : "", parts.Length > 3 ? parts[3] : "");
                case "requery":
                    return Requery(parts.Length > 2 ? parts[2] : "", body);
                default:
                    return new Answer { Status = 404 };
            }
        }

        // ---- sessions and configuration ----

        private Session CurrentSession(HttpContext ctx)
        {
            string authorization = ctx.Request.Headers["Authorization"];
            const string scheme = "GARRETRARest ";
            if (authorization == null || !authorization.StartsWith(scheme, StringComparison.Ordinal))
            {
                return null;
            }
            Session session;
            string token = authorization.Substring(scheme.Length);
            if (!sessions.TryGetValue(token, out session))
            {
                return null;
            }
            if ((DateTime.UtcNow - session.LastUsed).TotalSeconds > settings.SessionIdleSeconds)
            {
                sessions.Remove(token);
                return null;
            }
            session.LastUsed = DateTime.UtcNow;
            return session;
        }

        private Answer Logon(string body)
        {
            XElement request = XElement.Parse(body);
            XElement user = content.FindUser((string)request.Element("userid"), (string)request.Element("password"));
            if (user == null)
            {
                return Result("logonResponse", 1, "Invalid user id or password");
            }
            string token = Guid.NewGuid().ToString("N");
            sessions[token] = new Session { User = user, LastUsed = DateTime.UtcNow };
            Answer answer = Result("logonResponse", 0, null,
                new XElement("title", settings.Title),
                new XElement("bannermessage", settings.Banner),
                new XElement("logourl", BasePath + "/onebi/logo.png"),
                new XElement("passcodeattempts", settings.PasscodeAttempts),
                new XElement("passcodetimeout", settings.PasscodeTimeout),
                SupportedTypes());
            answer.Token = token;
            return answer;
        }

        private XElement SupportedTypes()
        {
            return new XElement("supportedtypes", content.Reports.Select(r => (string)r.Attribute("type")).Distinct()
                .Select(t => new XElement("type", new XAttribute("name", t),
                    new XAttribute("supportsReportLevelComments", "true"), new XAttribute("supportsObjectLevelComments", "true"))));
        }

        private Answer ServerConfig()
        {
            return Result("serverConfigResponse", 0, null,
                new XElement("title", settings.Title),
                new XElement("bannermessage", settings.Banner),
                new XElement("logourl", BasePath + "/onebi/logo.png"),
                new XElement("transportservicesversion", settings.Version),
                new XElement("allowguest", settings.AllowGuest),
                new XElement("searchavailable", settings.SearchAvailable),
                new XElement("passcodeattempts", settings.PasscodeAttempts),
                new XElement("passcodetimeout", settings.PasscodeTimeout),
                SupportedTypes());
        }

        // ---- browsing ----

        private XElement ReportMetadata(XElement report)
        {
            string location = ContentStore.Location(report);
            string encoded = Uri.EscapeDataString(location);
            return new XElement("reportmetadata",
                new XElement("guid", (string)report.Attribute("guid")),
                new XElement("displayname", (string)report.Attribute("name")),
                new XElement("shortname", (string)report.Attribute("shortname")),
                new XElement("description", (string)report.Element("description")),
                new XElement("author", (string)report.Attribute("author")),
                new XElement("created", (string)report.Attribute("created")),
                new XElement("createdby", (string)report.Attribute("createdby")),
                new XElement("lastmodified", (string)report.Attribute("lastmodified")),
                new XElement("modifiedby", (string)report.Attribute("modifiedby")),
                new XElement("keywords", report.Elements("keyword").Select(k => new XElement("keyword", k.Value))),
                new XElement("type", (string)report.Attribute("type")),
                new XElement("storagelocation", location),
                new XElement("thumbnail", ServicesPath + "thumbnail?location=" + encoded),
                new XElement("regeneratedocument", ServicesPath + "regenerateDocument?dataLevel=baseline&location=" + encoded),
                new XElement("shareurl", ShareUrlOf(report, null)),
                new XElement("cachedreports", generations.Values
                    .Where(g => g.Report == report && g.ReadyAt <= DateTime.UtcNow).Select(CachedReport)));
        }

        private Answer FolderContent(string location)
        {
            XElement folder = string.IsNullOrEmpty(location) ? content.Root : content.Find(location);
            if (folder == null || folder.Name == "report")
            {
                return Failure("Folder not found: " + location);
            }
            return Ok(new XElement("reportmetadatas", folder.Elements("report").Select(ReportMetadata)),
                new XElement("foldermetadatas", folder.Elements("folder").Select(f => new XElement("foldermetadata",
                    new XElement("displayname", (string)f.Attribute("name")),
                    new XElement("shortname", (string)f.Attribute("name")),
                    new XElement("description", (string)f.Attribute("description")),
                    new XElement("storagelocation", ContentStore.Location(f)),
                    new XElement("type", "Folder")))));
        }

        private Answer VisualElements(string location)
        {
            XElement report = content.FindReport(location);
            if (report == null)
            {
                return Failure("Report not found: " + location);
            }
            return Ok(new XElement("duids", report.Elements("element").Select(e => new XElement("duid",
                new XElement("elementid", (string)e.Attribute("id")),
                new XElement("label", (string)e.Attribute("label")),
                new XElement("type", (string)e.Attribute("type"))))));
        }

        public string ShareUrlOf(XElement report, string section)
        {
            string url = BasePath + "/report/" + (string)report.Attribute("guid");
            return section == null ? url : url + "?section=" + Uri.EscapeDataString(section);
        }

        private Answer SharedUrl(string location, string section)
        {
            XElement report = content.FindReport(location);
            if (report == null)
            {
                return Failure("Report not found: " + location);
            }
            if (section != null && !report.Elements("element").Any(e => (string)e.Attribute("id") == section))
            {
                return Failure("Section not found: " + section);
            }
            return Ok(new XElement("shareurl", ShareUrlOf(report, section)));
        }

        // ---- history ----

        private Answer History(string operation, UserState state, string location)
        {
            switch (operation)
            {
                case "addToHistory":
                    if (content.FindReport(location) == null)
                    {
                        return Failure("Report not found: " + location);
                    }
                    state.History.Remove(location);
                    state.History.Insert(0, location);
                    return Ok();
                case "removeFromHistory":
                    return state.History.Remove(location) ? Ok() : Failure("Not in history: " + location);
                case "clearHistory":
                    state.History.Clear();
                    return Ok();
                default:
                    return Ok(new XElement("reportmetadatas", state.History.Select(l => ReportMetadata(content.FindReport(l)))));
            }
        }

        // ---- favorites ----

        private static FavoritesGroup FindGroup(FavoritesGroup group, string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return group;
            }
            foreach (FavoritesGroup child in group.Items.OfType<FavoritesGroup>())
            {
                FavoritesGroup found = child.Location == location ? child : FindGroup(child, location);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The group whose items hold the report or group at location.</summary>
        private static FavoritesGroup FindHolder(FavoritesGroup group, string location)
        {
            if (group.Items.Any(i => i as string == location || (i as FavoritesGroup)?.Location == location))
            {
                return group;
            }
            return group.Items.OfType<FavoritesGroup>().Select(g => FindHolder(g, location)).FirstOrDefault(h => h != null);
        }

        private static object FindItem(FavoritesGroup holder, string location)
        {
            return holder.Items.First(i => i as string == location || (i as FavoritesGroup)?.Location == location);
        }

        private static IEnumerable<string> FlatList(FavoritesGroup group)
        {
            return group.Items.SelectMany(i => i is string ? new[] { (string)i } : FlatList((FavoritesGroup)i));
        }

        private Answer Favorites(HttpContext ctx, string operation, UserState state, string location)
        {
            FavoritesGroup root = state.Favorites;
            string name = Query(ctx, "name");
            switch (operation)
            {
                case "addToFavorites":
                {
                    FavoritesGroup target = FindGroup(root, Query(ctx, "targetLocation"));
                    if (target == null || content.FindReport(location) == null)
                    {
                        return Failure("Report or favorites group not found");
                    }
                    if (!target.Items.Contains(location))
                    {
                        target.Items.Add(location);
                    }
                    return Ok();
                }
                case "addToFavoritesBefore":
                {
                    string before = Query(ctx, "favoriteLocation");
                    FavoritesGroup holder = FindHolder(root, before);
                    if (holder == null || content.FindReport(location) == null)
                    {
                        return Failure("Report or favorite to add before not found");
                    }
                    holder.Items.Remove(location);
                    holder.Items.Insert(holder.Items.IndexOf(FindItem(holder, before)), location);
                    return Ok();
                }
                case "removeFromFavorites":
                {
                    FavoritesGroup target = FindGroup(root, Query(ctx, "targetLocation"));
                    return target != null && target.Items.Remove(location) ? Ok() : Failure("Not a favorite: " + location);
                }
                case "clearFavorites":
                {
                    FavoritesGroup target = FindGroup(root, location);
                    if (target == null)
                    {
                        return Failure("Favorites group not found: " + location);
                    }
                    target.Items.Clear();
                    return Ok();
                }
                case "createFavoritesGroup":
                {
                    FavoritesGroup parent = FindGroup(root, location);
                    if (parent == null)
                    {
                        return Failure("Favorites group not found: " + location);
                    }
                    if (parent.Items.OfType<FavoritesGroup>().Any(g => g.Name == name))
                    {
                        return Failure("A favorites group of that name exists: " + name);
                    }
                    parent.Items.Add(new FavoritesGroup { Name = name, Location = "FAVORITES://" + nextId++ });
                    return Ok();
                }
                case "deleteFavoritesGroup":
                {
                    FavoritesGroup holder = string.IsNullOrEmpty(location) ? null : FindHolder(root, location);
                    if (holder == null || !(FindItem(holder, location) is FavoritesGroup))
                    {
                        return Failure("Favorites group not found: " + location);
                    }
                    holder.Items.Remove(FindItem(holder, location));
                    return Ok();
                }
                case "renameFavoritesGroup":
                {
                    FavoritesGroup group = string.IsNullOrEmpty(location) ? null : FindGroup(root, location);
                    if (group == null)
                    {
                        return Failure("Favorites group not found: " + location);
                    }
                    group.Name = name;
                    return Ok();
                }
                case "getFlatListOfFavorites":
                    return new Answer
                    {
                        Xml = new XElement("flatFavoritesResponse", new XElement("returnCode", 0),
                            new XElement("flatFavoritesList", FlatList(root).Select(l => new XElement("location", l))))
                    };
                default:
                {
                    FavoritesGroup group = FindGroup(root, location);
                    if (group == null)
                    {
                        return Failure("Favorites group not found: " + location);
                    }
                    return Ok(new XElement("reportmetadatas", group.Items.OfType<string>().Select(l => ReportMetadata(content.FindReport(l)))),
                        new XElement("foldermetadatas", group.Items.OfType<FavoritesGroup>().Select(g => new XElement("foldermetadata",
                            new XElement("displayname", g.Name),
                            new XElement("storagelocation", g.Location),
                            new XElement("type", "FavoritesGroup")))));
                }
            }
        }

        // ---- search ----

        private IEnumerable<string> FieldValues(XElement report, string field)
        {
            string guid = (string)report.Attribute("guid");
            IEnumerable<StoredComment> reportComments = comments.Where(c => c.Key.StartsWith(guid + "|", StringComparison.Ordinal))
                .SelectMany(c => AllComments(c.Value));
            switch (field)
            {
                case "Title": return new[] { (string)report.Attribute("name") };
                case "GARRETRA Owner": return new[] { (string)report.Attribute("author") };
                case "Description": return new[] { (string)report.Element("description") };
                case "Dataitems": return report.Elements("data").Select(d => (string)d.Attribute("item"));
                case "Comment Content": return reportComments.Select(c => c.Text);
                case "Comment Subject": return reportComments.Select(c => c.Subject);
                case "Prompt Description": return report.Elements("prompt").Select(p => (string)p.Attribute("description"));
                default: return report.Elements("element").Select(e => (string)e.Attribute("type"));
            }
        }

        private Answer Search(HttpContext ctx)
        {
            string query = Query(ctx, "query") ?? "";
            string filter = Query(ctx, "filter");
            int max;
            int.TryParse(Query(ctx, "num"), out max);
            DateTime start = ParseDate(Query(ctx, "modDateStart"), DateTime.MinValue);
            DateTime end = ParseDate(Query(ctx, "modDateEnd"), DateTime.MaxValue);

            var results = new List<XElement>();
            foreach (XElement report in content.Reports)
            {
                DateTime modified = DateTime.Parse((string)report.Attribute("lastmodified"), CultureInfo.InvariantCulture).Date;
                List<string> matching = SearchFields.Where(f => filter == null || f == filter)
                    .Where(f => FieldValues(report, f).Any(v => v != null && v.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                if (matching.Count > 0 && modified >= start && modified <= end && results.Count < max)
                {
                    results.Add(new XElement("searchmetadata", ReportMetadata(report), new XElement("matchingfields", string.Join(";", matching))));
                }
            }
            return Ok(new XElement("searchmetadatas", results));
        }

        private static DateTime ParseDate(string value, DateTime otherwise)
        {
            return string.IsNullOrEmpty(value) ? otherwise : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        // ---- comments ----

        private static IEnumerable<StoredComment> AllComments(IEnumerable<StoredComment> list)
        {
            return list.SelectMany(c => new[] { c }.Concat(AllComments(c.Replies)));
        }

        private List<StoredComment> CommentList(XElement report, string duid)
        {
            string key = (string)report.Attribute("guid") + "|" + duid;
            List<StoredComment> list;
            if (!comments.TryGetValue(key, out list))
            {
                comments[key] = list = new List<StoredComment>();
            }
            return list;
        }

        private XElement CommentXml(StoredComment comment)
        {
            return new XElement("comment",
                new XElement("id", comment.Id),
                new XElement("parentid", comment.ParentId),
                new XElement("subject", comment.Subject),
                new XElement("text", comment.Text),
                new XElement("author", comment.Author),
                new XElement("date", comment.Date.ToString("s", CultureInfo.InvariantCulture)),
                new XElement("attachmentinfos", comment.Attachments.Select(a => new XElement("attachmentinfo",
                    new XElement("name", a.Value),
                    new XElement("url", ServicesPath + "getAttachment/" + a.Key)))),
                new XElement("threads", comment.Replies.Select(CommentXml)));
        }

        private Answer AddComment(string body, Session session)
        {
            XElement request = XElement.Parse(body);
            XElement report = request.Element("guid") != null ? content.FindReportByGuid((string)request.Element("guid"))
                : content.FindReport((string)request.Element("storagelocation"));
            string duid = (string)request.Element("duid") ?? "-1";
            if (report == null)
            {
                return Failure("Report not found");
            }
            if (duid != "-1" && !report.Elements("element").Any(e => (string)e.Attribute("id") == duid))
            {
                return Failure("Visual element not found: " + duid);
            }
            List<StoredComment> list = CommentList(report, duid);
            int parentId = int.Parse((string)request.Element("parentid") ?? "0");
            if (parentId == 0)
            {
                parentId = int.Parse((string)request.Element("id") ?? "0");
            }
            StoredComment parent = AllComments(list).FirstOrDefault(c => c.Id == parentId);
            if (parentId != 0 && parent == null)
            {
                return Failure("Comment to reply to not found: " + parentId);
            }
            var comment = new StoredComment
            {
                Id = nextId++,
                ParentId = parentId,
                Subject = (string)request.Element("subject"),
                Text = (string)request.Element("text"),
                Author = (string)session.User.Attribute("displayName"),
                Date = DateTime.Now
            };
            foreach (XElement attachment in request.Descendants("attachmentinfo"))
            {
                int id = nextId++;
                attachmentBytes[id] = Convert.FromBase64String((string)attachment.Element("content"));
                comment.Attachments.Add(new KeyValuePair<int, string>(id, (string)attachment.Element("name")));
            }
            (parent == null ? list : parent.Replies).Add(comment);
            return Ok(CommentXml(comment));
        }

        private Answer GetComments(string guid, string duid, string location)
        {
            XElement report = guid != null ? content.FindReportByGuid(guid) : content.FindReport(location);
            if (report == null)
            {
                return Failure("Report not found");
            }
            return Ok(new XElement("commenttree", new XElement("threads", CommentList(report, duid ?? "-1").Select(CommentXml))));
        }

        // ---- report generation ----

        private XElement CachedReport(Generation generation)
        {
            string files = ServicesPath + "reportFile/" + generation.Token + "/";
            var urls = new XElement("urls", new XElement("serverfile", new XElement("name", "report.xml"), new XElement("url", files + "report.xml")));
            if (generation.Level == "baseline")
            {
                urls.Add(new XElement("serverfile", new XElement("name", "data.xml"), new XElement("url", files + "data.xml")));
            }
            var cachedReport = new XElement("cachedreport", new XElement("datalevel", generation.Level), urls);
            if (generation.Level == "interactive")
            {
                cachedReport.Add(new XElement("interactivedata", ServicesPath + "requery/" + generation.Token));
            }
            return cachedReport;
        }

        private Answer GenerationAnswer(Generation generation, int readyCode)
        {
            if (generation.ReadyAt > DateTime.UtcNow)
            {
                return Result("cachedReportResponse", 3, "The report is being generated", new XElement("token", generation.Token));
            }
            return Result("cachedReportResponse", readyCode, null, new XElement("token", generation.Token), CachedReport(generation));
        }

        private Answer RegenerateDocument(string location, string dataLevel)
        {
            XElement report = content.FindReport(location);
            if (report == null)
            {
                return Result("cachedReportResponse", 2, "Report not found: " + location);
            }
            if (!report.Elements("element").Any())
            {
                return Result("cachedReportResponse", 2, "The report has no visual element to generate");
            }
            if (dataLevel != "baseline" && dataLevel != "interactive" && dataLevel != "nodata")
            {
                return Result("cachedReportResponse", 2, "Unknown data level: " + dataLevel);
            }
            Generation generation = generations.Values.FirstOrDefault(g => g.Report == report && g.Level == dataLevel);
            if (generation != null)
            {
                // 1: answered from the cache of an earlier generation.
                return GenerationAnswer(generation, 1);
            }
            bool background = double.Parse(settings.Version, CultureInfo.InvariantCulture) > 6.2;
            generation = new Generation
            {
                Token = Guid.NewGuid().ToString("N"),
                Report = report,
                Level = dataLevel,
                ReadyAt = background ? DateTime.UtcNow.AddSeconds(settings.GenerationSeconds) : DateTime.UtcNow
            };
            generations[generation.Token] = generation;
            return GenerationAnswer(generation, 0);
        }

        /// <summary>Waits, within the timeout, until the generation of token is done.</summary>
        private async Task WaitForGeneration(string token, string timeout)
        {
            Generation generation;
            lock (stateLock)
            {
                generations.TryGetValue(token, out generation);
            }
            double seconds;
            if (generation != null && double.TryParse(timeout, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                while (generation.ReadyAt > DateTime.UtcNow && DateTime.UtcNow < end)
                {
                    TimeSpan wait = (generation.ReadyAt < end ? generation.ReadyAt : end) - DateTime.UtcNow;
                    await Task.Delay(wait > TimeSpan.FromMilliseconds(1) ? wait : TimeSpan.FromMilliseconds(1));
                }
            }
        }

        private Answer CheckReportGeneration(string token)
        {
            Generation generation;
            if (!generations.TryGetValue(token, out generation))
            {
                return Result("cachedReportResponse", 2, "Unknown generation token: " + token);
            }
            return GenerationAnswer(generation, 0);
        }

        private static XElement DataXml(XElement report)
        {
            return new XElement("data", report.Elements("data").Select(d => new XElement(d)));
        }

        private Answer ReportFile(string token, string name)
        {
            Generation generation;
            if (!generations.TryGetValue(token, out generation) || generation.ReadyAt > DateTime.UtcNow)
            {
                return new Answer { Status = 404 };
            }
            XElement report = generation.Report;
            if (name == "report.xml")
            {
                return new Answer
                {
                    Xml = new XElement("report", new XAttribute("guid", (string)report.Attribute("guid")), new XAttribute("name", (string)report.Attribute("name")),
                        report.Elements("element").Select(e => new XElement(e)))
                };
            }
            return name == "data.xml" && generation.Level == "baseline" ? new Answer { Xml = DataXml(report) } : new Answer { Status = 404 };
        }

        /// <summary>
        /// Stand-in for the analytics engine: answers each query request from the content file's
        /// rows of the data item it names. Baseline data is the data as saved; at other levels a
        /// filter expression (Column=Value) keeps the rows that match, a brush expression marks
        /// them, and a steps expression keeps the first N rows.
        /// </summary>
        private Answer Requery(string token, string body)
        {
            Generation generation;
            if (!generations.TryGetValue(token, out generation) || generation.Level != "interactive")
            {
                return new Answer { Status = 404 };
            }
            var responses = new XElement("queryResponses");
            foreach (XElement request in XElement.Parse(body).Elements("queryRequest"))
            {
                string item = (string)request.Attribute("data");
                string level = (string)request.Attribute("dataLevel");
                var response = new XElement("queryResponse", new XAttribute("data", item), new XAttribute("dataLevel", level));
                responses.Add(response);
                XElement data = generation.Report.Elements("data").FirstOrDefault(d => (string)d.Attribute("item") == item);
                if (data == null)
                {
                    response.Add(new XAttribute("returncode", 2), new XAttribute("message", "Data item not found: " + item));
                    continue;
                }
                List<XElement> rows = data.Elements("row").Select(r => new XElement(r)).ToList();
                foreach (XElement expression in level == "baseline" ? Enumerable.Empty<XElement>() : request.Descendants("expression"))
                {
                    string[] condition = expression.Value.Split(new[] { '=' }, 2);
                    Func<XElement, bool> matches = r => condition.Length == 2 && (string)r.Attribute(condition[0].Trim()) == condition[1].Trim();
                    switch ((string)expression.Attribute("type"))
                    {
                        case "filter":
                            rows = rows.Where(matches).ToList();
                            break;
                        case "brush":
                            rows.Where(matches).ToList().ForEach(r => r.SetAttributeValue("brushed", "true"));
                            break;
                        case "steps":
                            rows = rows.Take(int.Parse(expression.Value, CultureInfo.InvariantCulture)).ToList();
                            break;
                    }
                }
                response.Add(new XAttribute("returncode", 0), rows);
            }
            return new Answer { Xml = responses };
        }
    }
}
