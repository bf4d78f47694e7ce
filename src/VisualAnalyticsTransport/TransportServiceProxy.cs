/*
 * Keeps one logged-on session with a report transport web service and exposes its history,
 * favorites, comments, search, report and attachment operations. A static CreateSession posts an
 * XML logon, takes the token from a response header and keeps the session cookies, then builds the
 * proxy. Most operations check that the session is still open, build a service URI under the
 * server address with URL-encoded query values, and send it through MakeHttpWebRequest. They then
 * parse the XML reply into a response object, so the last top-level node read decides the result.
 * MakeHttpWebRequest runs requests one at a time under a lock, adds the Authorization header,
 * refreshes the token from each response, and retries once after a fresh logon on 401 when logon
 * info was supplied. Logout or Dispose sends a logoff request and clears the URI, token and
 * cookies, after which guarded operations throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// Instances are created only by the CreateSession overloads, because the constructor is
    /// private. Each instance holds one server session; disposing it logs that session off.
    /// </summary>
    public class TransportServiceProxy: System.IDisposable
    {
        public string BaseUrl
        {
            get
            {
                string baseUrl = birdTransportServerUri.AbsoluteUri;
                try
                {
                    // The lowercased copy is used only to find the segment, so the match ignores
                    // case while the slice keeps the original casing.
                    string lowerUri = birdTransportServerUri.AbsoluteUri.ToLower();
                    string transportPath = "/sasvisualanalyticstransport";
                    // When the segment is absent, IndexOf returns -1 and Substring(0, -1) throws
                    // ArgumentOutOfRangeException. The catch below then supplies the fallback
                    // value.
                    baseUrl = birdTransportServerUri.AbsoluteUri.Substring(0, lowerUri.IndexOf(transportPath));

                }
                catch
                {
                    baseUrl = string.Format("{0}://{1}", birdTransportServerUri.Scheme, birdTransportServerUri.Authority);
                }
                return baseUrl;
            }
        }
        /// <summary>
        /// Set once by Dispose(bool), so a second Dispose call does not send a second logoff.
        /// </summary>
        private bool disposed = false;
        
        // authTokenLock is all about putting update/use of 
        // currentAuthenticationToken in lock so we can't step
        // on ourselves accidently
        private object authTokenLock = new object();
        /// <summary>
        /// Keeps Logout calls one at a time, so two callers cannot both send the logoff and clear
        /// the fields at once. This lock is separate from authTokenLock, which MakeHttpWebRequest
        /// takes inside Logout.
        /// </summary>
        private object logoutLock = new object();

        /// <summary>
        /// The root from which every service URI is built by string concatenation. Logout sets it
        /// to null, so later URI building fails.
        /// </summary>
        private System.Uri birdTransportServerUri;
        /// <summary>
        /// Token sent in the Authorization header. It is replaced whenever a response carries a new
        /// token header, and after a re-logon. Null means GetHeaders sends no Authorization header.
        /// </summary>
        private string currentAuthenticationTokenValue;
        /// <summary>
        /// The parsed reply of the last successful logon. reCreateSession replaces it and Logout
        /// clears it.
        /// </summary>
        private LogonResponse _logonResponse;

        /// <summary>
        /// Cookie container shared by the logon and every later request, so the server sees one
        /// session. CheckForLogon treats null here as "not logged on".
        /// </summary>
        private System.Net.CookieContainer _ccSession;

        // our enum for various levels of data
        public enum DataLevel
        {
            baseline,
            interactive,
            nodata
        }

        /// <summary>
        /// GetEncodedSearchField maps each member to a filter label for the search URI. With none,
        /// no filter parameter is sent.
        /// </summary>
        public enum SearchField
        {
            none,
            Title,
            GARRETRAOwner,
            Description,
            Dataitems,
            CommentContent,
            CommentSubject,
            PromptDescription,
            ChartTypes
        }
        
        /// <summary>
        /// Receives a session already established by DoLogon: the token, the parsed logon reply and
        /// the cookie container that holds the session cookies.
        /// </summary>
        private TransportServiceProxy(System.Uri birdTransportServerUri, string authenticationTokenValue, LogonResponse lr, System.Net.CookieContainer sessionCookieContainer)
        {
            // The server URI is the only argument checked here. A null token or cookie container
            // is accepted, although CreateSession refuses an empty token before it gets here.
            if (birdTransportServerUri == null)
            {
                throw new System.ArgumentNullException("birdTransportServerUri");
            }
            _logonResponse = lr;

            this.birdTransportServerUri = birdTransportServerUri;
            this.currentAuthenticationTokenValue = authenticationTokenValue;
            _ccSession = sessionCookieContainer;
        }
        /// <summary>
        /// Passes false so that a finalizer thread never sends the logoff request. Only an explicit
        /// Dispose logs the session off.
        /// </summary>
        ~TransportServiceProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// Suppressing finalization after the explicit dispose keeps the finalizer from running
        /// Dispose(false) later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);

        }
        /// <summary>
        /// Logs off only on an explicit dispose and only while a token is still held. After Logout
        /// has cleared the token, disposing does nothing more than set the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && currentAuthenticationTokenValue != null)
                {
                    // Any failure of the logoff request is swallowed, so Dispose does not throw
                    // even when the server cannot be reached.
                    try
                    {
                        Logout();
                    }
                    catch (System.Exception)
                    {
                    }
                }
                // Marked disposed whether or not a logoff was sent, so later Dispose calls are
                // no-ops.
                this.disposed = true;
            }
        }

        /// <summary>
        /// Builds the logon XML, posts it with a fresh cookie container and wraps the result in a
        /// proxy. DoLogon throws a TransportException when the reply is missing or carries a
        /// nonzero return code. A successful reply without a token header is turned into an "Unable
        /// to logon" TransportException here.
        /// </summary>
        public static TransportServiceProxy CreateSession(string birdTransportServerUri, string userId, string password, string deviceId, string locale = null, string deviceType = null
, string deviceModel = null, string osVersion = null, string mobileAppVersion = null)
        {
            TransportServiceProxy tsApi = null;

            string logonPayLoadBuffer = GetLogonPayLoad(userId, password, deviceId, locale, deviceType
, deviceModel, osVersion, mobileAppVersion);

            // Each session gets its own container, so cookies from separate sessions never mix.
            System.Net.CookieContainer ccSession = new System.Net.CookieContainer();

            string authTokenValue = null;
            LogonResponse lr = null;

            DoLogon(birdTransportServerUri, logonPayLoadBuffer,
                ccSession, out lr, out authTokenValue);
            
            // Only a non-empty token produces a proxy. A reply with return code 0 but no token
            // header leaves tsApi null.
            if (!string.IsNullOrEmpty(authTokenValue))
            {
                tsApi = new TransportServiceProxy(new System.Uri(birdTransportServerUri), authTokenValue, lr, ccSession);
            } 
            // The parsed logon reply is attached to the exception, so callers can still inspect
            // whatever the server returned.
            if (tsApi == null)
            {
                throw new TransportException(lr, new System.Net.WebException("Unable to logon"));
            }
            return tsApi;
        }

        /// <summary>
        /// Set only by the logon-info overload of CreateSession. When it is non-null,
        /// MakeHttpWebRequest may log on again after a 401 response.
        /// </summary>
        IVisualAnalyticsTransportLogonInfo _iVATLogonInfo = null;
        /// <summary>
        /// Logs on with credentials obtained from the logon info and keeps that object, so that
        /// later 401 responses can trigger an automatic re-logon with freshly created credentials.
        /// </summary>
        public static TransportServiceProxy CreateSession(string birdTransportServerUri, IVisualAnalyticsTransportLogonInfo iVATLogonInfo)
        {

            TransportServiceProxy tsp = null;

            string userId = null;
            string password = null;

            // The credentials come from the logon info rather than from the caller.
            // reCreateSession calls the same method again for each re-logon.
            iVATLogonInfo.CreateNewCredentials(out userId, out password);

            tsp = CreateSession(birdTransportServerUri, userId, password, iVATLogonInfo.DeviceId, iVATLogonInfo.Locale, iVATLogonInfo.DeviceType
                ,iVATLogonInfo.DeviceModel, iVATLogonInfo.OsVersion, iVATLogonInfo.AppVersion);
            // Assigned only after the first logon has succeeded. A failure during that first logon
            // throws out of CreateSession and never reaches the retry logic.
            tsp._iVATLogonInfo = iVATLogonInfo;

            return tsp;
        }

        /// <summary>
        /// Reads the token from the response header and removes every double quote. A header value
        /// of "abc" including the quote marks becomes abc. A missing header gives null, which
        /// callers treat as "keep the current token".
        /// </summary>
        private static string GetCurrentAuthToken(System.Net.HttpWebResponse wr)
        {
            if (wr == null)
            {
                throw new System.ArgumentNullException("HttpWebResponse may not be null");
            }
            string retVal = wr.Headers["garretra_authentication_token"];
            if (!string.IsNullOrEmpty(retVal))
            {
                retVal = retVal.Replace("\"", "");
            }
            return retVal;
        }

        /// <summary>
        /// Joins the base with /onebi/logon exactly as given. A base that already ends in a slash
        /// therefore produces a double slash in the path.
        /// </summary>
        private static System.Uri GetLogonUriFor(string birdTransportServerUri)
        {
            if (birdTransportServerUri == null)
            {
                throw new System.ArgumentNullException("birdTransportServerUri");
            }
            return new System.Uri(birdTransportServerUri + "/" + "onebi" + "/" + "logon");
        }

        /// <summary>
        /// Builds the logon request XML by hand. userid and password are always written; each
        /// device field is written only when it is not null.
        /// </summary>
        private static string GetLogonPayLoad(string userId, string password, string deviceId, string locale, string deviceType
                                                , string deviceModel, string osVersion, string mobileAppVersion)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("<?xml version='1.0' encoding='UTF-8'?>");
            sb.Append("<logonRequest>");

            // Escaping turns XML-special characters into entities, so a password such as a<b is
            // sent as a&lt;b and the document stays well formed.
            string encUserId = System.Security.SecurityElement.Escape(userId);
            string encPassword = System.Security.SecurityElement.Escape(password);

            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<userid>{0}</userid><password>{1}</password>", encUserId, encPassword);
            
            // Optional elements are appended in a fixed order (deviceId, deviceModel, deviceType,
            // locale, mobileAppVersion, osVersion), whatever order the parameters have, and their
            // values are inserted as given.
            if (deviceId != null)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<deviceId>{0}</deviceId>", deviceId);
            }

            if (deviceModel != null)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<deviceModel>{0}</deviceModel>", deviceModel);
            }

            if (deviceType != null)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<deviceType>{0}</deviceType>", deviceType);
            }
            if (locale != null)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<locale>{0}</locale>", locale);
            }
            if (mobileAppVersion != null)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<mobileAppVersion>{0}</mobileAppVersion>", mobileAppVersion);
            }
            if (osVersion != null)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<osVersion>{0}</osVersion>", osVersion);
            }
            sb.Append("</logonRequest>");
            return sb.ToString();
        }

        /// <summary>
        /// Posts the logon XML and parses the reply into a LogonResponse. The token is set only on
        /// success; any other outcome throws. The cookie container passed in is filled with the
        /// session cookies, which is why reCreateSession can hand over the existing one.
        /// </summary>
        private static void DoLogon(string birdTransportServerUri, string requestPayloadBuffer,
            System.Net.CookieContainer sessionCookieContainer, out LogonResponse lr, out string authTokenValue)
        {
            
            authTokenValue = null;
            //send the login request
            System.Uri logonRequestUri = GetLogonUriFor(birdTransportServerUri);

            // Uses the static transport helper directly with no extra headers, because no token
            // exists yet. Redirects are allowed, and the cookie container collects the server's
            // session cookies.
            using (System.Net.HttpWebResponse wrLogonResponse = TransportServiceAPI.MakeHttpWebRequest(logonRequestUri, WebRequestMethod.POST,
                requestPayloadBuffer, null, "application/xml", sessionCookieContainer, true))
            {

                lr = null;
                
                //read xml from logon response
                using (System.IO.Stream loginResponseStream = wrLogonResponse.GetResponseStream())
                {
                    using (var reader = System.Xml.XmlReader.Create(loginResponseStream))
                    {
                        reader.MoveToContent();
                        // Each pass reads one top-level node, and the assignment overwrites lr.
                        // When the stream holds several nodes, the last one read decides the
                        // result.
                        while (!reader.EOF)
                        {
                            System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                            System.Xml.Linq.XElement xElementLogonResponse = nd as System.Xml.Linq.XElement;
                            lr = new LogonResponse(xElementLogonResponse);
                        }
                    }
                }

                // A return code of 0 counts as success. A missing reply or any other code goes to
                // the throw below.
                if (lr != null && lr.ReturnCode == 0)
                {
                    //grab the xAuthorizationToken
                    if (wrLogonResponse.Headers != null && wrLogonResponse.Headers.Count > 0)
                    {
                        // The header is read only when the response has headers at all. Otherwise
                        // the token stays null, and CreateSession then reports the logon as
                        // failed.
                        authTokenValue = TransportServiceProxy.GetCurrentAuthToken(wrLogonResponse);
                    }
                }
                else
                {
                    // lr may be null here when the reply held no parsable element; the exception
                    // is still built with it.
                    throw new TransportException(lr);
                }
            }
        }
        /// <summary>
        /// Logs on again in place for an existing proxy. It requires _iVATLogonInfo, and
        /// MakeHttpWebRequest calls it while holding authTokenLock, so no other request can read
        /// the token while it is replaced.
        /// </summary>
        private void reCreateSession()
        {
            {
                string userId =null;
                string password = null;
                // Fresh credentials are requested on every re-logon rather than reusing the
                // previous pair.
                _iVATLogonInfo.CreateNewCredentials(out userId, out password);

                string logonPayLoadBuffer = GetLogonPayLoad(userId, password, _iVATLogonInfo.DeviceId, _iVATLogonInfo.Locale, _iVATLogonInfo.DeviceType
        , _iVATLogonInfo.DeviceModel, _iVATLogonInfo.OsVersion, _iVATLogonInfo.AppVersion);

                string authTokenValue = null;
                LogonResponse lr = null;

                // The existing cookie container is reused, so the new logon cookies replace the
                // old ones in the same container that later requests send.
                DoLogon(birdTransportServerUri.ToString(), logonPayLoadBuffer,
                    _ccSession, out lr, out authTokenValue);
                // Reached only when DoLogon did not throw. The token may still be null if the
                // success reply carried no headers.
                _logonResponse = lr;
              currentAuthenticationTokenValue = authTokenValue;
            }
        }

        /// <summary>
        /// Adds a report location to the user's history with a PUT and returns the parsed reply, or
        /// null when the status is not OK. The location is URL-encoded into the query by
        /// GetAddToHistoryUri.
        /// </summary>
        public TransportResponse AddToHistory(string reportSBIP)
        {
            if (string.IsNullOrEmpty(reportSBIP))
            {
                throw new ArgumentNullException("reportSBIP may not be null or empty.");
            }
            // The argument check runs before the logon check, so a bad argument is reported even
            // on a closed session.
            CheckForLogon();

            TransportResponse tr = null;

            var uriAddToHistory = GetAddToHistoryUri(reportSBIP);

            // PUT with no body; the only data sent is the location query parameter.
            using (var wr = MakeHttpWebRequest(uriAddToHistory, WebRequestMethod.PUT, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            // Last top-level node wins, as in DoLogon.
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementAddToHistoryResponse = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xElementAddToHistoryResponse, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }

        /// <summary>
        /// Sends a DELETE to clearHistory with no parameters and returns the parsed reply, or null
        /// for a non-OK status.
        /// </summary>
        public TransportResponse ClearHistory()
        {
            CheckForLogon();
            TransportResponse tr = null;
            // The base Uri is formatted through its ToString value, followed by
            // /onebi/services/clearHistory.
            System.Uri uriClearHistory = new System.Uri(string.Format("{0}/{1}/{2}/{3}", this.birdTransportServerUri, "onebi", "services","clearHistory"));

            using (var wr = MakeHttpWebRequest(uriClearHistory, WebRequestMethod.DELETE, null))
            {

                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementClearHistorySBIP = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xElementClearHistorySBIP, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }
        /// <summary>
        /// Fetches the history list with a GET and parses it into a ReportListResponse. It returns
        /// null when the status is not OK.
        /// </summary>
        public ReportListResponse GetHistory()
        {
            CheckForLogon();
            ReportListResponse rlr = null;

            System.Uri uriGetHistory = new System.Uri(string.Format("{0}/{1}/{2}/{3}", this.birdTransportServerUri, "onebi", "services", "getHistory"));

            using (System.Net.HttpWebResponse wr = MakeHttpWebRequest(uriGetHistory))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementReportList = nd as System.Xml.Linq.XElement;
                                rlr = new ReportListResponse(xElementReportList, BaseUrl);
                            }
                        }
                    }
                }
            }
            return rlr;
        }
        /// <summary>
        /// Deletes one location from the history. The location goes into the query as an encoded
        /// value, not into the path.
        /// </summary>
        public TransportResponse RemoveFromHistory(string reportSBIP)
        {
            if (string.IsNullOrEmpty(reportSBIP))
            {
                throw new ArgumentNullException("reportSBIP may not be null or empty.");
            }

            CheckForLogon();
            TransportResponse tr = null;

            System.Uri uriRemoveFromHistory = GetRemoveFromHistoryUri(reportSBIP);

            using (var wr = MakeHttpWebRequest(uriRemoveFromHistory, WebRequestMethod.DELETE, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementRemoveFromHistory = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xElementRemoveFromHistory, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }
        /// <summary>
        /// Adds a favorite, optionally into a favorites folder. A null or empty folder adds at the
        /// top level, because GetAddToFavoritesUri then leaves out targetLocation.
        /// </summary>
        public TransportResponse AddToFavorites(string favoriteSBIP, string favFolderSBIP = null)
        {
            if (string.IsNullOrEmpty(favoriteSBIP))
            {
                throw new ArgumentNullException("favoriteSBIP may not be null or empty.");
            }

            CheckForLogon();
            TransportResponse tr = null;

            System.Uri uriAddToFavorites = GetAddToFavoritesUri(favoriteSBIP, favFolderSBIP);

            using (var wr = MakeHttpWebRequest(uriAddToFavorites, WebRequestMethod.PUT, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xAddToFavorites = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xAddToFavorites, BaseUrl);                                
                            }
                        }
                    }
                }
            }
            return tr;
        }

        /// <summary>
        /// Adds a favorite positioned before an existing favorite. Both locations are required and
        /// are sent as location and favoriteLocation.
        /// </summary>
        public TransportResponse AddToFavoritesBefore(string favoriteSBIP, string beforeSBIP)
        {
            if (string.IsNullOrEmpty(favoriteSBIP))
            {
                throw new ArgumentNullException("favoriteSBIP may not be null or empty.");
            }
            if (string.IsNullOrEmpty(beforeSBIP))
            {
                throw new ArgumentNullException("beforeSBIP may not be null or empty.");
            }

            CheckForLogon();
            TransportResponse tr = null;

            System.Uri uriAddToFavoritesBefore = GetAddToFavoritesBeforeUri(favoriteSBIP, beforeSBIP);

            using (var wr = MakeHttpWebRequest(uriAddToFavoritesBefore, WebRequestMethod.PUT, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xAddToFavoritesBefore = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xAddToFavoritesBefore, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }
        /// <summary>
        /// Clears favorites. With no folder the request has no query string; with one, the folder
        /// is sent as location.
        /// </summary>
        public TransportResponse ClearFavorites(string favFolderSBIP = null)
        {
            CheckForLogon();
            TransportResponse tr = null;

            System.Uri uriClearFavorites = GetClearFavoritesUri(favFolderSBIP);

            using (var wr = MakeHttpWebRequest(uriClearFavorites, WebRequestMethod.DELETE, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xClearFavorites = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xClearFavorites, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }
        /// <summary>
        /// Creates a favorites group with the given name, optionally under a parent folder. Only an
        /// empty name is checked here; the stricter name rules apply only to RenameFavoritesGroup.
        /// </summary>
        public TransportResponse CreateFavoritesGroup(string Name, string favFolderSBIP = null)
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new ArgumentNullException("Name may not be null or empty.");
            }

            CheckForLogon();
            TransportResponse tr = null;
                        
            System.Uri uriCreateFavoritesGroup = GetCreateFavoritesGroupUri(Name, favFolderSBIP);

            using (var wr = MakeHttpWebRequest(uriCreateFavoritesGroup, WebRequestMethod.PUT, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xCreateFavoritesGroup = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xCreateFavoritesGroup, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }

        /// <summary>
        /// Example: a location with spaces or slashes is passed through Util.UrlEncode before it
        /// becomes the location value, so it cannot break the query string.
        /// </summary>
        private System.Uri GetAddToHistoryUri(string reportSBIP)
        {
            string encodedLocation = Util.UrlEncode(reportSBIP);
            string addToHistory = string.Format("{0}/{1}/{2}/{3}?location={4}", birdTransportServerUri, "onebi", "services", "addToHistory", encodedLocation);
            return new System.Uri(addToHistory);
        }
        private System.Uri GetRemoveFromHistoryUri(string reportSBIP)
        {
            string encodedLocation = Util.UrlEncode(reportSBIP);
            string removeFromHistory = string.Format("{0}/{1}/{2}/{3}?location={4}", birdTransportServerUri, "onebi", "services", "removeFromHistory", encodedLocation);
            return new System.Uri(removeFromHistory);
        }
        
        /// <summary>
        /// Both locations are encoded separately; the second one becomes favoriteLocation.
        /// </summary>
        private System.Uri GetAddToFavoritesBeforeUri(string favSBIP, string favBefore)
        {
            string encodedLocation = Util.UrlEncode(favSBIP);
            string encodedFavBefore = Util.UrlEncode(favBefore);

            string sAddToFavBefore = string.Format("{0}/{1}/{2}/{3}?location={4}&favoriteLocation={5}", birdTransportServerUri, "onebi", "services", "addToFavoritesBefore", encodedLocation,encodedFavBefore);
            return new System.Uri(sAddToFavBefore);
        }
        /// <summary>
        /// targetLocation is appended only for a non-empty folder. A null and an empty string give
        /// the same URI.
        /// </summary>
        private System.Uri GetAddToFavoritesUri(string favSBIP, string favFolderSBIP = null)
        {
            string encodedLocation = Util.UrlEncode(favSBIP);
            string sAddToFav = string.Format("{0}/{1}/{2}/{3}?location={4}", birdTransportServerUri, "onebi", "services", "addToFavorites", encodedLocation);
            string encodedFavFolder = string.IsNullOrEmpty(favFolderSBIP) ? null : Util.UrlEncode(favFolderSBIP);
            if (!string.IsNullOrEmpty(favFolderSBIP))
            {
                sAddToFav += string.Format("&targetLocation={0}", encodedFavFolder);                
            }
            return new System.Uri(sAddToFav);
        }
        /// <summary>
        /// With a folder the result is .../clearFavorites?location=&lt;encoded folder&gt;; without
        /// one it is just .../clearFavorites.
        /// </summary>
        private System.Uri GetClearFavoritesUri(string favFolderSBIP = null)
        {
            string encodedFavFolder = string.IsNullOrEmpty(favFolderSBIP) ? null : Util.UrlEncode(favFolderSBIP);
            
            string sClearFavorites = string.Format("{0}/{1}/{2}/{3}", birdTransportServerUri, "onebi", "services", "clearFavorites");
            if (!string.IsNullOrEmpty(favFolderSBIP))
            {
                sClearFavorites += string.Format("?location={0}", encodedFavFolder);
            }

            return new System.Uri(sClearFavorites);
        }
        /// <summary>
        /// The name is always sent first, and the optional parent folder is appended as a second
        /// parameter with &amp;.
        /// </summary>
        private System.Uri GetCreateFavoritesGroupUri(string Name, string favFolderSBIP = null)
        {
            string encodedName = Util.UrlEncode(Name);
            string sCreateFavoritesGroup = string.Format("{0}/{1}/{2}/{3}?name={4}", birdTransportServerUri, "onebi", "services", "createFavoritesGroup", encodedName);
            string encodedFavFolder = string.IsNullOrEmpty(favFolderSBIP) ? null : Util.UrlEncode(favFolderSBIP);
            if (!string.IsNullOrEmpty(favFolderSBIP))
            {
                sCreateFavoritesGroup += string.Format("&location={0}", encodedFavFolder);
            }
            return new System.Uri(sCreateFavoritesGroup);
        }

        /// <summary>
        /// Turns a SearchField into the encoded label sent as the search filter. Labels with two
        /// words keep their space before encoding, for example Comment Content. An unmapped value
        /// or none returns null.
        /// </summary>
        private string GetEncodedSearchField(SearchField field)
        {
            string encSearchField = null;
            switch (field)
            {
                case TransportServiceProxy.SearchField.Description:
                    encSearchField = Util.UrlEncode("Description");
                    break;
                case TransportServiceProxy.SearchField.GARRETRAOwner:
                    encSearchField = Util.UrlEncode("GARRETRA Owner");
                    break;
                case TransportServiceProxy.SearchField.Title:
                    encSearchField = Util.UrlEncode("Title");
                    break;
                case TransportServiceProxy.SearchField.Dataitems:
                    encSearchField = Util.UrlEncode("Dataitems");
                    break;
                case TransportServiceProxy.SearchField.CommentContent:
                    encSearchField = Util.UrlEncode("Comment Content");
                    break;
                case TransportServiceProxy.SearchField.CommentSubject:
                    encSearchField = Util.UrlEncode("Comment Subject");
                    break;
                case TransportServiceProxy.SearchField.PromptDescription:
                    encSearchField = Util.UrlEncode("Prompt Description");
                    break;
                case TransportServiceProxy.SearchField.ChartTypes:
                    encSearchField = Util.UrlEncode("Chart Types");
                    break;
                // Null here makes getSearchUri leave out the filter parameter altogether.
                case TransportServiceProxy.SearchField.none:
                default:
                    break;
            }
            return encSearchField;

        }

        // lists various folders and content in the specified folder SBIP, if specified
        // else if null is passed, gets the various folders and subfolders. 
        private System.Uri GetgetFolderContentUri(string folderSBIP)
        {
            // The location parameter is always present. With no folder the URI ends in location=
            // with an empty value, which requests the top-level listing.
            string getFolderContent = string.Format("{0}/{1}/{2}/{3}?location=", birdTransportServerUri, "onebi", "services", "getFolderContent");

            if(!string.IsNullOrEmpty(folderSBIP))
            {                
                string encodedLocation = Util.UrlEncode(folderSBIP);
                getFolderContent += encodedLocation;
            }
            return new System.Uri(getFolderContent);
        }
        /// <summary>
        /// Unlike the folder-content URI, the location parameter is left out entirely when no group
        /// is given.
        /// </summary>
        private System.Uri GetgetFavoritesUri(string favGroupSBIP)
        {
            string getFavorities = string.Format("{0}/{1}/{2}/{3}", birdTransportServerUri, "onebi", "services", "getFavorites");

            if(!string.IsNullOrEmpty(favGroupSBIP))
            {
                string encodedFavGroupSBIP = Util.UrlEncode(favGroupSBIP);
                getFavorities += string.Format("?location={0}", encodedFavGroupSBIP);
            }
            return new System.Uri(getFavorities);
        }
        /// <summary>
        /// Takes no parameters; IsFavorite uses the flat list to test membership.
        /// </summary>
        private System.Uri GetgetFlatListOfFavoritesUri()
        {
            string getFaltListOfFavorities = string.Format("{0}/{1}/{2}/{3}", birdTransportServerUri, "onebi", "services", "getFlatListOfFavorites");

            return new System.Uri(getFaltListOfFavorities);
        }
        /// <summary>
        /// The service name is written into the format string itself, and the optional folder goes
        /// in targetLocation, as it does when adding.
        /// </summary>
        private System.Uri GetRemoveFromFavoritesUri(string favSBIP, string favFolderSBIP = null)
        {
            string encodedLocation = Util.UrlEncode(favSBIP);
            string sRemoveFromFav = string.Format("{0}/{1}/{2}/removeFromFavorites?location={3}", birdTransportServerUri, "onebi", "services", encodedLocation);

            string encodedFavFolder = string.IsNullOrEmpty(favFolderSBIP) ? null : Util.UrlEncode(favFolderSBIP);
            if (!string.IsNullOrEmpty(favFolderSBIP))
            {
                sRemoveFromFav += string.Format("&targetLocation={0}", encodedFavFolder);
            }
            return new System.Uri(sRemoveFromFav);
        }
        /// <summary>
        /// Removing a favorites folder calls the deleteFavoritesGroup service with the folder as
        /// location.
        /// </summary>
        private System.Uri GetRemoveFavoritesFolderUri(string folderToRemove)
        {            
            string encodedLocation = Util.UrlEncode(folderToRemove);
            string removeFolder = string.Format("{0}/{1}/{2}/{3}?location={4}", birdTransportServerUri, "onebi", "services", "deleteFavoritesGroup", encodedLocation);
            return new System.Uri(removeFolder);
        }
        /// <summary>
        /// Returns null while no token is held, otherwise a new collection with only the
        /// Authorization header. The value is a fixed scheme word, a space, then the current token.
        /// </summary>
        private System.Net.WebHeaderCollection GetHeaders()
        {
            System.Net.WebHeaderCollection headers = null;
            if (currentAuthenticationTokenValue != null)
            {
                headers = new System.Net.WebHeaderCollection();
                headers["Authorization"] = string.Format("{0} {1}", "GARRETRARest", currentAuthenticationTokenValue);
            }
            return headers;
        }

        /// <summary>
        /// The current token is appended raw as the last path segment. It must therefore be read
        /// before Logout clears it.
        /// </summary>
        private System.Uri GetLogoutUri()
        {
            string sLogoutUri = this.birdTransportServerUri + "/onebi/services/logoff/" + currentAuthenticationTokenValue;
            System.Uri logout = new System.Uri(sLogoutUri);
            return logout;
        }
        /// <summary>
        /// Expects a location already encoded by the caller; nothing is encoded here.
        /// </summary>
        private System.Uri GetgetReportUri(string encodedSBIP )
        {
            string sReportSBIP = this.birdTransportServerUri + "/onebi/services/getReport" + "?location=" + encodedSBIP;
            return new System.Uri(sReportSBIP);
        }

        /// <summary>
        /// Builds year-month-day without zero padding, so month 3 is written as 3, not 03. The
        /// result is then URL-encoded.
        /// </summary>
        private string getSearchDateString(System.DateTime dtTime)
        {
            string sDate = string.Format("{0}-{1}-{2}", dtTime.Year, dtTime.Month, dtTime.Day);
            return Util.UrlEncode(sDate);
        }
        /// <summary>
        /// Example: query abc, maxResults 20, no filter and both dates at MinValue gives
        /// .../services/search?query=abc&amp;num=20. Filter and date parameters are appended in
        /// that order only when present.
        /// </summary>
        private System.Uri getSearchUri(string encodedQuery, int maxResults, string encodedField, DateTime modDateStart, DateTime modDateEnd)
        {
            string search = string.Format("{0}/{1}/{2}/{3}?query={4}&num={5}", birdTransportServerUri, "onebi", "services", "search", encodedQuery, maxResults);

            if(!string.IsNullOrEmpty(encodedField))
            {
                search += string.Format("&filter={0}", encodedField);
            }
            // Passing DateTime.MinValue for either bound leaves that bound out of the query.
            if(DateTime.MinValue < modDateStart)
            {
                search += string.Format("&modDateStart={0}", getSearchDateString(modDateStart));
            }
            if(DateTime.MinValue < modDateEnd)
            {
                search += string.Format("&modDateEnd={0}", getSearchDateString(modDateEnd));
            }
            return new System.Uri(search);
        }
        /// <summary>
        /// The location is expected already encoded; the optional section is encoded here and
        /// appended as &amp;section=.
        /// </summary>
        private System.Uri GetgetSharedURLUri(string encodedSBIP, string section) 
        {
            string getUrl = this.birdTransportServerUri + "/onebi/services/getSharedURL" + "?location=" + encodedSBIP;
            if (!string.IsNullOrEmpty(section))
            {
                getUrl += string.Format("&section={0}", Util.UrlEncode(section));
            }
            return new System.Uri(getUrl);
        }

        /// <summary>
        /// Chooses between a GUID query and a location query. When a location is given, the GUID is
        /// left out entirely.
        /// </summary>
        private System.Uri GetgetCommentsUri(string encodedReportGuid, string encodedDUID, string encodedLocation)
        {

            string getCmtUri = null;
            if (string.IsNullOrEmpty(encodedLocation))
            {
                // The format places the base and path parts at indices 2 to 5 and GUID and DUID at
                // 0 and 1, so the argument order differs from their order in the string.
                getCmtUri = string.Format("{2}/{3}/{4}/{5}?GUID={0}&DUID={1}", encodedReportGuid, encodedDUID, this.birdTransportServerUri, "onebi", "services", "getComments");
            }
            else
            {
                getCmtUri = string.Format("{2}/{3}/{4}/{5}?&DUID={0}&location={1}", encodedDUID, encodedLocation, this.birdTransportServerUri, "onebi", "services", "getComments");
            }
            return new System.Uri(getCmtUri);
        }
        /// <summary>
        /// Expects an already encoded location, as GetReportSectionInformation supplies.
        /// </summary>
        private System.Uri GetgetDuidLabelsUri(string encodedSbip)
        {
            string getDuiLabels = string.Format("{0}/{1}/{2}/{3}?location={4}", this.birdTransportServerUri, "onebi", "services", "getDuidLabels", encodedSbip);
            return new System.Uri(getDuiLabels);
        }
        private System.Uri GetgetUserCapabilitiesUri()
        {
            var getUserCapabilities = this.birdTransportServerUri + "/onebi/services/getUserCapabilities";
            return new System.Uri(getUserCapabilities);
        }
        /// <summary>
        /// Both values are encoded here, so callers pass the raw name and location.
        /// </summary>
        private System.Uri GetrenameFavoritesGroupUri(string sName, string sLocation)
        {
            string encodedName = Util.UrlEncode(sName);
            string encodedLocation = Util.UrlEncode(sLocation);
            
            string renameFavGroup = string.Format("{0}/{1}/{2}/{3}?name={4}&location={5}", this.birdTransportServerUri, "onebi", "services", "renameFavoritesGroup",encodedName, encodedLocation);
            return new System.Uri(renameFavGroup);
        }

        /// <summary>
        /// Static because GetServerConfig runs without a session; it uses the server string exactly
        /// as given.
        /// </summary>
        private static System.Uri GetgetServerConfigUri(string sbirdTransportServer)
        {
            string sGetServerCOnfigUri = sbirdTransportServer + "/onebi/getServerConfig";
            return new System.Uri(sGetServerCOnfigUri);
        }

        /// <summary>
        /// Sends one request for this session and returns the response; the caller must dispose it.
        /// It takes authTokenLock so that header building, sending, a possible re-logon and the
        /// token refresh happen as one step per request. Without the lock, one thread could replace
        /// the token while another was building headers from it.
        /// </summary>
        public System.Net.HttpWebResponse MakeHttpWebRequest(System.Uri requestUri, WebRequestMethod requestMethod = WebRequestMethod.GET, string requestPayload = null,
                                    bool allowRedirect = true, string acceptHeaderType = "application/xml", System.Net.WebHeaderCollection headers = null)
        {

            // talk to the VAS server, get the HTTPWebResponse, but just handle errors lightly
            System.Net.HttpWebResponse wrResponse = null;

            // we've already verified that user is logged on, but because we might call re-establish Session
            // from within a GetData call, we lock the road here
            lock (authTokenLock)
            {
                try
                {
                    // Builds the Authorization header from the token held at this moment, inside
                    // the lock.
                    System.Net.WebHeaderCollection temp = GetHeaders();

                    // Caller headers are merged into the ones holding Authorization, so both go
                    // out with the request.
                    if (headers != null)
                    {
                        temp.Add(headers);
                    }
                    // The shared cookie container goes with every request; that is how the server
                    // ties the request to the logged-on session.
                    wrResponse = TransportServiceAPI.MakeHttpWebRequest(requestUri, requestMethod, requestPayload, temp, acceptHeaderType, _ccSession, allowRedirect);
                }
                catch (System.Net.WebException wex)
                {
                    // this is an un-authorized exception, perhaps we should just logon
                    wrResponse = wex.Response as System.Net.HttpWebResponse;
                    // A retry happens only when logon info was supplied at CreateSession, the
                    // failure carried an HTTP response, and that response was 401. All other
                    // failures fall through to the branches below.
                    if (_iVATLogonInfo != null && wrResponse != null && System.Net.HttpStatusCode.Unauthorized == wrResponse.StatusCode)
                    {
                        try
                        {
                            // The failed response is disposed and cleared before the re-logon, so
                            // the finally block does not read a token from it.
                            wrResponse.Dispose();
                            wrResponse = null;
                            reCreateSession();

                            // Headers are rebuilt after reCreateSession so that the retry carries
                            // the new token rather than the expired one.
                            System.Net.WebHeaderCollection retryHeaders = GetHeaders();
                            if (headers != null)
                            {
                                retryHeaders.Add(headers);
                            }
                            // One retry only: a second failure here is not caught by the outer
                            // handler, so a repeated 401 reaches the caller.
                            wrResponse = TransportServiceAPI.MakeHttpWebRequest(requestUri, requestMethod, requestPayload, retryHeaders, acceptHeaderType, _ccSession, allowRedirect);
                        }
                        catch (System.Net.WebException wex2)
                        {
                            // The retry's error response is kept only so that the finally block
                            // can read a token from it before the exception continues.
                            wrResponse = wex2.Response as System.Net.HttpWebResponse;
                            throw;
                        }
                    }

                    else if (wrResponse != null && wrResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A 404 becomes a TransportException with a fixed message and reason, and
                        // the original WebException as its inner exception.
                        TransportResponse tr = new TransportResponse();
                        tr.Message = "The method does not exist";
                        tr.Reason = "NOT FOUND";
                        throw new TransportException(tr, wex);
                    }

                    else
                    {
                        // Any other WebException, including one without an HTTP response, is
                        // rethrown unchanged.
                        throw;
                    }
                }
                finally
                {
                    // Runs on success and on failure. Any response that carries a token header,
                    // even an error response, replaces the stored token; a response without one
                    // keeps the old token.
                    if (wrResponse != null)
                    {
                        string authToken = GetCurrentAuthToken(wrResponse);
                        if (authToken != null)
                        {
                            currentAuthenticationTokenValue = authToken;
                        }
                    }
                }
            }
            return wrResponse;
        }

        public static string ConvertStorageLocationToMetadataPath(string storageLocation)
        {
            string metaServerPrefix = "SBIP://METASERVER";
            if (storageLocation.StartsWith(metaServerPrefix))
            {
                storageLocation = storageLocation.Substring(metaServerPrefix.Length);
            }
            // LastIndexOf removes only the final parenthesis and what follows it. An opening
            // parenthesis at index 0 is kept, because the check needs an index greater than 0.
            int parenIndex = storageLocation.LastIndexOf('(');
            if (parenIndex > 0)
            {
                storageLocation = storageLocation.Substring(0, parenIndex);
            }
            return storageLocation;
        }

        /// <summary>
        /// Exposes the parsed reply of the most recent logon; it is null after Logout.
        /// </summary>
        public LogonResponse logonResponse
        {
            get { return _logonResponse; }
        }
        /// <summary>
        /// Sends a DELETE to the logoff URI, then clears the URI, token, logon reply and cookie
        /// container. After that, CheckForLogon throws for every guarded operation.
        /// </summary>
        public void Logout()
        {
            lock (logoutLock)
            {
                try
                {
                    // On a session already logged out this throws InvalidOperationException, which
                    // is caught below, so calling Logout twice is harmless. Errors from the DELETE
                    // itself are not caught here.
                    CheckForLogon();

                    //and do a DELETE of the URL to avoid dangling session on server
                    using (System.Net.HttpWebResponse wrResponse = MakeHttpWebRequest(GetLogoutUri(), WebRequestMethod.DELETE))
                    {
                    }
                }
                catch (System.InvalidOperationException)
                {
                    //eat it, we could still be at a state where we need to logout, esp. if user is logged on
                    // and left the app, we want to do-this when they exit
                }

                // The fields are cleared only when the logoff request did not throw, or threw
                // InvalidOperationException; other exceptions leave the session state in place.
                currentAuthenticationTokenValue = null;
                birdTransportServerUri = null;
                _logonResponse = null;
                _ccSession = null;
            }
        }

        /// <summary>
        /// Uses the cookie container as the logged-on marker. It is set by the constructor and
        /// cleared only by Logout.
        /// </summary>
        private void CheckForLogon()
        {
            if (_ccSession == null)
            {
                throw new System.InvalidOperationException("User not logged on");
            }
        }
        
        //gets folder content
        public FolderContentResponse GetFolderContent( string folderSBIP="")
        {
            // Lists the content of a folder. The default empty location asks for the top-level
            // folders, because GetgetFolderContentUri then sends an empty location value.
            CheckForLogon();
            FolderContentResponse fcr = null;

            System.Uri uriGetFolderContent = GetgetFolderContentUri(folderSBIP);

            using (System.Net.HttpWebResponse wr = MakeHttpWebRequest(uriGetFolderContent))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementFavorities = nd as System.Xml.Linq.XElement;
                                fcr = new FolderContentResponse(xElementFavorities, BaseUrl);
                            }
                        }
                    }
                }
            }
            return fcr;        
        }
        
        // returns the folder content for the given Favorite Group
        public FolderContentResponse GetFavorites(string folderGroupSBIP = null)
        {            
            // Returns the content of a favorites group, or the top-level favorites when no group
            // is given. It returns null for a non-OK status.
            CheckForLogon();
            FolderContentResponse fcr = null;
            
            System.Uri uriGetFavorities = GetgetFavoritesUri(folderGroupSBIP);

            using (System.Net.HttpWebResponse wr = MakeHttpWebRequest(uriGetFavorities))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementFavorities = nd as System.Xml.Linq.XElement;
                                fcr = new FolderContentResponse(xElementFavorities, BaseUrl);
                            }
                        }
                    }
                }
            }
            return fcr;        
        }

        // takes a list of reports and reports if they are favorites or not
        public List<KeyValuePair<string, bool>> IsFavorite(List<string> ReportList)
        {            
            // A null list and an empty list are both rejected before any request is sent.
            if (ReportList == null)
            {
                throw new System.ArgumentNullException("ReportList");
            }
            if (ReportList.Count == 0)
            {
                throw new System.ArgumentException("Invalid StorageLocation");
            }

            CheckForLogon();
            
            // The result keeps the input order and its duplicates, and pairs each location with
            // true when it appears in the flat favorites list.
            List<KeyValuePair<string, bool>> retVal = new List<KeyValuePair<string, bool>>();

            //get the flat list of Favorites 

            List<string> lsFavorites = new List<string>();

            // Fetches all favorites once, so the whole membership check costs one request however
            // long the input list is.
            System.Uri uriGetFlatList = GetgetFlatListOfFavoritesUri(); 

            using (System.Net.HttpWebResponse wr = MakeHttpWebRequest(uriGetFlatList))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            // The reader is walked by hand. ReadFrom consumes a whole element and
                            // moves past it, so only the final branch has to call Read to move on.
                            while (!reader.EOF)
                            {
                                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "returnCode")
                                {
                                    System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                    System.Xml.Linq.XElement xElementFavorites = nd as System.Xml.Linq.XElement;

                                    // A nonzero returnCode stops reading at once. The list may
                                    // then be empty or partial, and every report is reported as
                                    // not a favorite.
                                    if (xElementFavorites != null && xElementFavorites.Value != "0")
                                    {
                                        break; // something went wrong                                        
                                    }
                                }
                                else if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "flatFavoritesList")
                                {
                                    System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                    System.Xml.Linq.XElement flatFavElement = nd as System.Xml.Linq.XElement;

                                    // Each child element's text is taken as one favorite location,
                                    // for later exact comparison.
                                    foreach (System.Xml.Linq.XElement xe in flatFavElement.Elements())
                                    {
                                        lsFavorites.Add(xe.Value);
                                    }
                                }
                                else
                                {
                                    reader.Read();
                                }
                            }
                        }
                    }
                }
            }
            // now go thru the list provided and see if these reports are in the list of favorities
            foreach (string sRpt in ReportList)
            {
                // Contains compares whole strings with case-sensitive equality, so a location that
                // differs only in case counts as not a favorite.
                retVal.Add(new KeyValuePair<string,bool>(sRpt, lsFavorites.Contains(sRpt)));
            }
            return retVal;
        }

        /// <summary>
        /// Removes a favorite, optionally from a given folder, which is sent as targetLocation.
        /// Returns null on a non-OK status.
        /// </summary>
        public TransportResponse RemoveFromFavorites(string favoriteSBIP, string favFolderSBIP = null)
        {
            if (string.IsNullOrEmpty(favoriteSBIP))
            {
                throw new ArgumentNullException("favoriteSBIP may not be null or empty.");
            }

            CheckForLogon();
            TransportResponse tr = null;

            System.Uri uriRemoveFromFavorites = GetRemoveFromFavoritesUri(favoriteSBIP, favFolderSBIP);

            using (var wr = MakeHttpWebRequest(uriRemoveFromFavorites, WebRequestMethod.DELETE, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xRemoveFromFavorites = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xRemoveFromFavorites, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }
        
        // remove the folder from favorites
        public TransportResponse RemoveFavoritesGroup(string folderGroupSBIP)
        {
            // Deletes a favorites folder by location; an empty location is rejected before the
            // logon check.
            if (string.IsNullOrEmpty(folderGroupSBIP))
            {
                throw new ArgumentNullException("folderGroupSBIP may not be null or empty.");
            }

            CheckForLogon();
            TransportResponse tr = null;

            System.Uri uriRemoveFavoritesGroup = GetRemoveFavoritesFolderUri(folderGroupSBIP);

            using (var wr = MakeHttpWebRequest(uriRemoveFavoritesGroup, WebRequestMethod.DELETE, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xRemoveFromFavoritesGroup = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xRemoveFromFavoritesGroup, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;        
        }

        // rename the favorite folder
        public TransportResponse RenameFavoritesGroup(string sName, string sSBIP)
        {
            // Name rules checked before any request: not empty, at most 60 characters, no slash or
            // backslash, no leading or trailing white space, no control characters. For example
            // Q1/Q2 and " Sales" are rejected, while Sales Q1 passes.
            if (string.IsNullOrEmpty(sName))
            {
                throw new ArgumentNullException("sName may not be null or empty.");
            }
            if (0 > sName.Length || 60 < sName.Length)
            {
                throw new ArgumentException("sName may not have length < 0 or > 60.");
            }
            int index = -1;
            // IndexOfAny returns -1 when neither separator occurs, so any other result means the
            // name contains one.
            if (index != sName.IndexOfAny(new char[] { '/', '\\' }))
            {
                throw new ArgumentException("sName may not contain '/' or '\\' characters.");
            }

            // Indexing sName[0] is valid here because the empty string was already rejected above.
            if (Char.IsWhiteSpace(sName[0]))
            {
                throw new ArgumentException("sName may not start or end with a whitespace characters.");
            }

            if (Char.IsWhiteSpace(sName[sName.Length-1]))
            {
                throw new ArgumentException("sName may not start or end with a whitespace characters.");
            }
            for (int i = 0; i < sName.Length; i++)
            {
                if (Char.IsControl(sName[i]))
                {
                    throw new ArgumentException("sName may not contain control characters.");
                }
            }

            // The location check comes after all the name checks, so a bad name is reported first
            // when both are wrong.
            if (string.IsNullOrEmpty(sSBIP))
            {
                throw new ArgumentNullException("sSBIP may not be null or empty.");
            }
            
            CheckForLogon();
            TransportResponse tr = null;

            System.Uri uriRenameFavoritesGroup = GetrenameFavoritesGroupUri(sName,sSBIP);

            using (var wr = MakeHttpWebRequest(uriRenameFavoritesGroup, WebRequestMethod.PUT, null))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xRenameFavoritesGroup = nd as System.Xml.Linq.XElement;
                                tr = new TransportResponse(xRenameFavoritesGroup, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;        
        }

        /// <summary>
        /// Posts a new comment for a report identified by GUID. Thread and parent IDs default to
        /// "0" and the DUID to "-1". The payload builder receives false as its last argument, which
        /// tells it the first argument is a GUID rather than a location.
        /// </summary>
        public AddCommentResponse AddComment(string reportGuid, string commentText, string threadID = "0", string parentThreadID = "0", string subject = "", string sDUID = "-1", List<AttachmentHolder> attachmentHolderList = null)
        {
            CheckForLogon();
            string addCommentRequestBuf = CommentProxy.GetAddCommentRequestPayload(reportGuid, commentText, subject, threadID, parentThreadID, sDUID, attachmentHolderList, false);

            AddCommentResponse addCommentResponse = null;

            var uriAddComment = new System.Uri(birdTransportServerUri + "/onebi/services/addComment");

            // The response is read without a status check, so whatever body the server returns is
            // parsed.
            using (var wr = MakeHttpWebRequest(uriAddComment, WebRequestMethod.POST, addCommentRequestBuf))
            {
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementAddCommentResponse = nd as System.Xml.Linq.XElement;

                                addCommentResponse = new AddCommentResponse(xElementAddCommentResponse, BaseUrl);                                
                            }
                        }
                    }
                }
            }
            return addCommentResponse;
        }

        /// <summary>
        /// The same request as AddComment, except that the report is given by location and the
        /// payload builder receives true as its last argument.
        /// </summary>
        public AddCommentResponse AddCommentByLocation(string reportSBIP, string commentText, string threadID = "0", string parentThreadID = "0", string subject = "", string sDUID = "-1", List<AttachmentHolder> attachmentHolderList = null)
        {
            CheckForLogon();
            string addCommentRequestBuf = CommentProxy.GetAddCommentRequestPayload(reportSBIP, commentText, subject, threadID, parentThreadID, sDUID, attachmentHolderList,true);

            AddCommentResponse addCommentResponse = null;

            var uriAddComment = new System.Uri(birdTransportServerUri + "/onebi/services/addComment");

            using (var wr = MakeHttpWebRequest(uriAddComment, WebRequestMethod.POST, addCommentRequestBuf))
            {
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementAddCommentResponse = nd as System.Xml.Linq.XElement;

                                addCommentResponse = new AddCommentResponse(xElementAddCommentResponse, BaseUrl);
                            }
                        }
                    }
                }
            }
            return addCommentResponse;
        }

        /// <summary>
        /// At least one of GUID and location is required. A null DUID becomes "-1" before encoding.
        /// When a location is given, the GUID is not sent.
        /// </summary>
        public CommentTreeResponse GetComments(string sGUID = null, string sDUID = null, string location = null)
        {
            if (sGUID == null && location == null)
            {
                throw new System.ArgumentNullException("you must pass in either a guid or a location, both cannot be null");
            }

            CheckForLogon();
            CommentTreeResponse commentTreeResponse = null;

            System.Uri uriGetComments = null;

            string encodedReportGuid = null;
            if (sGUID != null)
            {
                encodedReportGuid = Util.UrlEncode(sGUID);
            }

            string encodedLocation = null;
            if (location != null)
            {
                encodedLocation = Util.UrlEncode(location);
            }

            if (sDUID == null)
            {
                sDUID = "-1";
            }
            string encodedDUID = Util.UrlEncode(sDUID);
            
            uriGetComments = GetgetCommentsUri(encodedReportGuid, encodedDUID, encodedLocation);
            
            using (var wr = MakeHttpWebRequest(uriGetComments))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        // The XmlReader is read to the end; the last top-level element becomes the
                        // comment tree.
                        var reader = System.Xml.XmlReader.Create(stream);
                        reader.MoveToContent();
                        while (!reader.EOF)
                        {
                            System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                            System.Xml.Linq.XElement xElementGetCommentsResponse = nd as System.Xml.Linq.XElement;

                            commentTreeResponse = new CommentTreeResponse(xElementGetCommentsResponse, BaseUrl);
                        }
                    }
                }
            }
            return commentTreeResponse;
        }
        /// <summary>
        /// Reads the GUID from the report metadata and delegates to the GUID form, so no location
        /// is sent. ReportMetadata must be non-null, or the guid check throws.
        /// </summary>
        public CommentTreeResponse GetComments(ReportResponse rr, string sDUID = null)
        {
            if (rr == null)
            {
                throw new System.ArgumentNullException("Report Response cannot be null");
            }

            if (string.IsNullOrEmpty(rr.ReportMetadata.ReportGuid))
            {
                throw new System.ArgumentException("Invalid ReportGuid");
            }

            string sReportGuid = rr.ReportMetadata.ReportGuid;
            return GetComments(sReportGuid, sDUID);
        }
        /// <summary>
        /// Fetches the DUID labels of a report location and parses them into a
        /// VisualElementsResponse. It returns null for a non-OK status.
        /// </summary>
        public VisualElementsResponse GetReportSectionInformation(string sbip)
        {
            if (string.IsNullOrEmpty(sbip))
            {
                throw new System.ArgumentException("path cannot be null or empty");
            }

            VisualElementsResponse veResponse = null;
            
            CheckForLogon();
            
            string encodedLocation = Util.UrlEncode(sbip);

            System.Uri uriGetDuidLabels = GetgetDuidLabelsUri(encodedLocation);

            using (var wr = MakeHttpWebRequest(uriGetDuidLabels))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        
                        var reader = System.Xml.XmlReader.Create(stream);
                        reader.MoveToContent();
                        while (!reader.EOF)
                        {
                            System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                            System.Xml.Linq.XElement xElementVisualElements = nd as System.Xml.Linq.XElement;
                            veResponse = new VisualElementsResponse(xElementVisualElements, BaseUrl);
                        }
                    }
                }
            }
            return veResponse;
        }
        /// <summary>
        /// Downloads an attachment into the folder, named after the attachment. Returns true only
        /// when the body was written. Any exception, including a name that resolves outside the
        /// folder, is rethrown wrapped in a TransportException.
        /// </summary>
        public bool GetAttachment(AttachmentHolder ah, string path)
        {
            bool isSuccess = false;

            CheckForLogon();
            
            HttpWebResponse wr = null;
            try
            {
                // The attachment's own URL is used as given; it goes through the session request
                // path so it carries the token and cookies.
                System.Uri uriGetAttachment = new System.Uri(ah.Url);

                using (wr=MakeHttpWebRequest(uriGetAttachment, WebRequestMethod.GET, null, true, "application/octet-stream"))
                {
                    if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                    {
                        using (var stream = wr.GetResponseStream())
                        {
                            
                            // The folder is created only after an OK response, so a failed request
                            // leaves no new folder behind.
                            System.IO.Directory.CreateDirectory(path);

                            // CombineWithinFolder throws IOException for a name such as ..\x that
                            // would leave the folder. That exception is wrapped by the catch
                            // below.
                            string newPath = CombineWithinFolder(path, ah.Name);
                            using (FileStream attachmentFileStream = System.IO.File.Open(newPath, System.IO.FileMode.Create))
                            {
                                if (attachmentFileStream != null)
                                {
                                    byte[] readBuffer = new byte[256];

                                    int numBytesRead = 0;
                                    // Copies in 256-byte chunks until Read returns 0. Create mode
                                    // truncates any existing file of the same name first.
                                    while ((numBytesRead = stream.Read(readBuffer, 0, 256)) > 0)
                                    {
                                        // write the response
                                        attachmentFileStream.Write(readBuffer, 0, numBytesRead);
                                    }
                                    attachmentFileStream.Flush();
                                    attachmentFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception wex)
            {
                throw new TransportException(wex);
            }
            return isSuccess;

        }

        /// <summary>
        /// Asks the server for a shareable URL of a report location, optionally for one section.
        /// Returns null on a non-OK status.
        /// </summary>
        public TransportResponse GetSharedURL(string sbip, string section=null)
        {
            if (string.IsNullOrEmpty(sbip))
            {
                throw new System.ArgumentNullException("location cannot be null or empty");
            }            
            TransportResponse tr = null;

            CheckForLogon();

            string encodedLocation = Util.UrlEncode(sbip);

            System.Uri uriGetSharedUrl = GetgetSharedURLUri(encodedLocation, section);

            using (var wr = MakeHttpWebRequest(uriGetSharedUrl))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {                        
                        var reader = System.Xml.XmlReader.Create(stream);
                        reader.MoveToContent();
                        while (!reader.EOF)
                        {
                            System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                            System.Xml.Linq.XElement xElementSharedURL = nd as System.Xml.Linq.XElement;
                            tr = new TransportResponse(xElementSharedURL, BaseUrl);
                        }
                    }
                }
            }
            return tr;
        }

        private double getVATVersion()
        {
            double retval = 6.2;
            // go and get the version
            if (birdTransportServerUri != null)
            {
                // A separate unauthenticated request; GetReport makes this call every time before
                // fetching a report.
                ServerConfigResponse sConfigResp = GetServerConfig(birdTransportServerUri.AbsoluteUri);
                
                string sVersion = null;
                if (sConfigResp.sTransportServicesVersion.IndexOf('7') >= 0)
                {
                    sVersion = sConfigResp.sTransportServicesVersion.Substring(sConfigResp.sTransportServicesVersion.IndexOf('7'));
                }
                else if (sConfigResp.sTransportServicesVersion.IndexOf('6') >= 0)
                {
                    sVersion = sConfigResp.sTransportServicesVersion.Substring(sConfigResp.sTransportServicesVersion.IndexOf('6'));
                }
                if (!string.IsNullOrEmpty(sVersion))
                {
                    retval = Convert.ToDouble(sVersion, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return retval;
        }
        /// <summary>
        /// Sends one GET to the check-generation URI and parses the reply. It returns null for a
        /// non-OK status.
        /// </summary>
        private CachedReportResponse callCheckReportGeneration(System.Uri uri)
        {
            CachedReportResponse checkCR = null;
            using (var wr = MakeHttpWebRequest(uri))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementCheckReported = nd as System.Xml.Linq.XElement;

                                checkCR = new CachedReportResponse(xElementCheckReported, BaseUrl);                                
                            }
                        }
                    }
                }
            }
            return checkCR;

        }
        /// <summary>
        /// Polls report generation using the token of the earlier reply, asking the server to wait
        /// up to 60 seconds per call. With maxWaitSeconds 840 the loop runs while the remaining
        /// budget exceeds 60: 840, 780, ... down to 120, which is 13 polls after the first, 14
        /// calls in total.
        /// </summary>
        public CachedReportResponse waitForCachedReport(CachedReportResponse cRR, int maxWaitSeconds)
        {
            CachedReportResponse checkCR = null;
            int timeout = 60;
            // The timeout is fixed at 60 seconds per call, and the budget is counted down by the
            // same amount, not by measured time.
            string checkReportgenerationUri = string.Format("{0}/onebi/services/checkReportGeneration/{1}?timeout={2}", this.birdTransportServerUri, cRR.Token, timeout);
            Uri uriCheckReportGeneration = new System.Uri(checkReportgenerationUri);
            checkCR = callCheckReportGeneration(uriCheckReportGeneration);
            // if we keep getting 3 back, check if we ran out of time, else check again.
            while (checkCR.ReturnCode == 3 && maxWaitSeconds - timeout > 0)
            {
                // A null reply from callCheckReportGeneration would throw on the next ReturnCode
                // check, so a non-OK status ends the wait with an exception.
                maxWaitSeconds -= timeout;
                checkCR = callCheckReportGeneration(uriCheckReportGeneration);
            }
            return checkCR;
        }

        // gets the report content, resources for the passed in report response and writes the entire content to path
        public CachedReportResponse GetReport(ReportResponse rr, string folder,out CachedReport outCachedReport, DataLevel dataLevel = DataLevel.interactive, int maxWaitSeconds = 900)
        {
            // Fetches the full report document for a report response, writes its XML into folder
            // and returns the parsed reply. outCachedReport is set only after a reply was parsed.
            // Return codes below 0 or above 1 throw a TransportException.
            CachedReportResponse crr = null;
            outCachedReport=null;
            // The generation URI comes with dataLevel=baseline; the switch below rewrites that
            // value when another level is requested.
            Uri uri = rr.GenerateReportDocumentUri;

            string completeURL = uri.OriginalString;

            
            // The URI is split at its first SBIP so that replacements touch only the part before
            // the location value. A location that itself contains the parameter text stays
            // unchanged. The URI must contain SBIP for this split to work.
            int index = completeURL.IndexOf("SBIP", StringComparison.InvariantCulture);
            string left = completeURL.Substring(0, index);
            string right = completeURL.Substring(index);
            string final = null;

            switch (dataLevel)
            {
                case DataLevel.baseline:
                    final = completeURL;
                    break;
                case DataLevel.interactive:
                    final = left.Replace("dataLevel=baseline", "dataLevel=interactive") + right;
                    break;
                case DataLevel.nodata:
                    final = left.Replace("dataLevel=baseline", "dataLevel=nodata") + right;
                    break;
            }

            // The version decides which request shape is used: a value above 6.2 adds a
            // server-side timeout and allows waiting; anything else makes one plain request.
            double version = getVATVersion();
            // anything 7.0 or after uses the new baseline
            if (version > 6.2)
            {
                // Appending &timeout=60 asks the server to wait up to 60 seconds before answering.
                uri = new System.Uri(final + "&timeout=60");
                using (System.Net.HttpWebResponse wr = MakeHttpWebRequest(uri))
                {
                    if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                    {
                        using (var stream = wr.GetResponseStream())
                        {
                            using (var reader = System.Xml.XmlReader.Create(stream))
                            {
                                reader.MoveToContent();
                                while (!reader.EOF)
                                {
                                    System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                    System.Xml.Linq.XElement xElementGetReport = nd as System.Xml.Linq.XElement;

                                    crr = new CachedReportResponse(xElementGetReport, BaseUrl);
                                }
                                if (crr.ReturnCode == 3)
                                {
                                    // The 60 seconds already spent on the first request come off
                                    // the budget. With the default 900, waitForCachedReport starts
                                    // with 840.
                                    var cachedReport2 = waitForCachedReport(crr, maxWaitSeconds-60);
                                    // A null result from the wait keeps the first reply, so crr is
                                    // never replaced by null.
                                    if (cachedReport2 != null)
                                    {
                                        crr = cachedReport2;
                                    }
                                }
                                // The cached report is handed out before the return-code check, so
                                // the out value is set even when the call then throws.
                                outCachedReport = crr.CacheReport;
                                if (crr.ReturnCode < 0 || crr.ReturnCode > 1)
                                {
                                    throw new TransportException(crr);
                                }
                                // write the xml of the report. This will be the full report, content, resources etc
                                // this will be the basis against which DataIem values in the results will be applied
                                crr.xElement.Save(System.IO.Path.Combine(folder, crr.xElement.Name.LocalName + ".xml"));
                            }
                        }
                    }
                }
            }
            else
            {
                // Older servers get the URI without a timeout parameter, and no polling follows.
                uri = new System.Uri(final);
                using (System.Net.HttpWebResponse wr = MakeHttpWebRequest(uri))
                {
                    if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                    {
                        using (var stream = wr.GetResponseStream())
                        {
                            using (var reader = System.Xml.XmlReader.Create(stream))
                            {
                                reader.MoveToContent();
                                while (!reader.EOF)
                                {
                                    System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                    System.Xml.Linq.XElement xElementGetReport = nd as System.Xml.Linq.XElement;

                                    crr = new CachedReportResponse(xElementGetReport, BaseUrl);
                                    
                                    // In this branch the XML is saved while reading, before the
                                    // return-code check, so a failed reply is also written to
                                    // disk.
                                    crr.xElement.Save(System.IO.Path.Combine(folder, crr.xElement.Name.LocalName + ".xml"));
                                    // write the xml of the report. This will be the full report, content, resources etc
                                    // this will be the basis against which DataIem values in the results will be applied
                                }
                                outCachedReport = crr.CacheReport;
                                if (crr.ReturnCode < 0 || crr.ReturnCode > 1)
                                {
                                    throw new TransportException(crr);
                                }
                            }
                        }
                    }
                }
            }
            return crr;
        }

        /// <summary>
        /// Resolves a location to a report response, which also saves its metadata into folder,
        /// then fetches the full report. It throws when there is no response or when the response
        /// has no metadata and a nonzero return code. A zero code without metadata returns null.
        /// </summary>
        public CachedReportResponse GetReport(string folderSBIP, string folder, out CachedReport cr, DataLevel dataLevel = DataLevel.interactive)
        {
            ReportResponse rr = GetReportResponse(folderSBIP, folder);
            cr = null;
            CachedReportResponse retCRR = null;
            if (rr != null && rr.ReportMetadata != null)
            {
                retCRR = GetReport(rr, folder,out cr, dataLevel);
            }
            else if (rr == null || rr.ReturnCode != 0)
            {
                // well something wrong happened. throw it
                throw new TransportException(rr ?? new TransportResponse());
            }
            return retCRR;
        }
        /// <summary>
        /// Downloads a report file from the URL object's transport URI into path, and records the
        /// local file path on that object. Unlike GetAttachment, exceptions are not wrapped.
        /// </summary>
        public bool GetReportFile(BirdReportUrl url, string path)
        {
            bool isSuccess = false;

            CheckForLogon();

            System.Uri uriGetReportFile = url.TransportUri;

            using (var wr = MakeHttpWebRequest(uriGetReportFile, WebRequestMethod.GET, null, true, "application/octet-stream"))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        System.IO.Directory.CreateDirectory(path);

                        string newPath = CombineWithinFolder(path, url.Name);
                        // The local path is recorded before the file is written, so the object
                        // holds it even if the copy fails partway.
                        url.LocallySaveFilePath = newPath;

                        using (FileStream reportFileStream = System.IO.File.Open(newPath, System.IO.FileMode.Create))
                        {
                            byte[] readBuffer = new byte[256];
                            int numBytesRead = 0;
                            while ((numBytesRead = stream.Read(readBuffer, 0, 256)) > 0)
                            {
                                // Write the response
                                reportFileStream.Write(readBuffer, 0, numBytesRead);
                            }
                            reportFileStream.Flush();
                            isSuccess = true;   
                        }
                    }
                }
            }
            return isSuccess;
        }
        /// <summary>
        /// Joins folder and file name and refuses a result outside the folder. With folder C:\out,
        /// the name ..\x resolves to C:\x and throws IOException. The trailing separator keeps
        /// C:\outside from passing as a child of C:\out. It returns the combined path, not the full
        /// path.
        /// </summary>
        private static string CombineWithinFolder(string folder, string fileName)
        {
            string combined = System.IO.Path.Combine(folder, fileName);
            // An empty folder means the current directory, so the comparison is done against its
            // full path.
            string fullFolder = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!fullFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullFolder += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(combined);
            // The prefix test ignores case, so a folder that differs only in letter case still
            // counts as inside.
            if (!fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.IOException("File name resolves outside of the target folder.");
            }
            return combined;
        }

        /// <summary>
        /// Gets report metadata for a location. When path is given and metadata came back, the
        /// metadata XML is also saved there as &lt;root element name&gt;.xml. An existing file of
        /// that name is deleted first.
        /// </summary>
        public ReportResponse GetReportResponse(string sbip, string path=null)
        {
            ReportResponse rr = null;
            
            if(string.IsNullOrEmpty(sbip))
            {
                throw new System.ArgumentNullException("location cannot be null or empty");
            }
            
            CheckForLogon();
            
            string encodedLocation = Util.UrlEncode(sbip);

            System.Uri uriGetReport = GetgetReportUri(encodedLocation);
            
            using (var wr = MakeHttpWebRequest(uriGetReport))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementReport = nd as System.Xml.Linq.XElement;

                                rr = new ReportResponse(xElementReport, BaseUrl);  
                            }
                        }
                    }
                }
            }

            if (path != null && rr != null && rr.ReportMetadata != null)
            {
                string newPath = System.IO.Path.Combine(path, rr.ReportMetadata.xElement.Name.LocalName + ".xml");
                // The folder is created on demand, so callers may pass a folder that does not
                // exist yet.
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                if (System.IO.File.Exists(newPath))
                {
                    System.IO.File.Delete(newPath);
                }
                rr.ReportMetadata.xElement.Save(newPath);
            }

            return rr;
        }
        /// <summary>
        /// Saves a report's thumbnail as thumbnail.png in path. Every error is swallowed, so a
        /// missing thumbnail only means no file is written. The memory stream is disposed in
        /// finally.
        /// </summary>
        private void DownloadThumbnail(ReportResponse rr, string path)
        {
            MemoryStream ms = null;

            try
            {
                ms = GetThumbnail(rr);
                if (ms != null)
                {
                    string completePath = System.IO.Path.Combine(path, "thumbnail.png");
                    System.IO.Directory.CreateDirectory(path);

                    using (FileStream thumbNailStream = System.IO.File.Open(completePath, System.IO.FileMode.Create))
                    {
                        byte[] readBuffer = new byte[256];
                        int numBytesRead = 0;
                        while ((numBytesRead = ms.Read(readBuffer, 0, 256)) > 0)
                        {
                            // write the response
                            thumbNailStream.Write(readBuffer, 0, numBytesRead);
                        }
                        thumbNailStream.Flush();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                }
            }
        }
        /// <summary>
        /// Looks up the report by its storage location, then fetches the thumbnail. Any exception
        /// is swallowed and null is returned; the caller owns the returned stream.
        /// </summary>
        public MemoryStream GetThumbnail(ReportMetadata rm)
        {
            ReportResponse rr = null;
            MemoryStream ms = null;

            try
            {
                if ((rr = GetReportResponse(rm.StoregeLocation)) != null)
                {
                    ms = GetThumbnail(rr);
                }
            }
            catch
            {
            }
            return ms;
        }
        /// <summary>
        /// Unlike the metadata overload, errors here are not swallowed. Failures from
        /// GetReportResponse reach the caller directly, and thumbnail errors arrive wrapped.
        /// </summary>
        public MemoryStream GetThumbnail(string sbip)
        {
            ReportResponse rr = GetReportResponse(sbip);
            return GetThumbnail(rr);
        }
        /// <summary>
        /// Downloads the thumbnail named in the report metadata into a MemoryStream, rewound to
        /// position 0, so the caller can read it from the start and must dispose it. Returns null
        /// on a non-OK status. Exceptions are wrapped in a TransportException.
        /// </summary>
        public MemoryStream GetThumbnail(ReportResponse rr)
        {
            CheckForLogon();

            MemoryStream ms = null;
            System.Net.HttpWebResponse wr = null;
            
            try
            {
                System.Uri uriGetThumbnail = new System.Uri(rr.ReportMetadata.Thumbnail);
                
                {
                    using (wr = MakeHttpWebRequest(uriGetThumbnail, WebRequestMethod.GET, null, true, "image/png"))
                    {
                        if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                        {
                            using (Stream getResponseStream = wr.GetResponseStream())
                            {
                                // The 2048-byte initial capacity is only a starting size; the
                                // stream grows as chunks are written.
                                ms = new MemoryStream(2048);
                                
                                if (ms != null)
                                {
                                    byte[] readBuffer = new byte[256];

                                    int numBytesRead = 0;
                                    // read the response
                                    while ((numBytesRead = getResponseStream.Read(readBuffer, 0, 256)) > 0)
                                    {
                                        // write the response
                                        ms.Write(readBuffer, 0, numBytesRead);
                                    }
                                    ms.Flush();                                    
                                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                                }
                            }
                        }
                    }

                }
            }
            catch (System.Exception wex)
            {
                throw new TransportException(wex);
            }
            return ms;
        }

        /// <summary>
        /// Posts query requests to a requery URL and returns a copy of the last top-level element
        /// of the reply. It returns null without sending anything when either argument is null.
        /// </summary>
        public System.Xml.Linq.XElement GetData(string urlRequery, IList<QueryRequestElement> lqre)
        {
            CheckForLogon();
            System.Xml.Linq.XElement retVal = null;

            if (urlRequery != null && lqre != null)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("<?xml version='1.0' encoding='UTF-8'?>");
                sb.Append("<queryRequests>");

                foreach (QueryRequestElement request in lqre)
                {
                    // A request with an expression list is written with an expressions child.
                    // Without one, it becomes a self-closing queryRequest that carries only its
                    // data and dataLevel attributes.
                    if (request.ExpressionList != null)
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<queryRequest data=\"{0}\" dataLevel=\"{1}\">", request.Data, request.DataLevel);
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<expressions>");

                        foreach (QueryExpression exp in request.ExpressionList)
                        {
                            // Expression type and value are escaped, so characters such as < and &
                            // in a value stay text in the XML.
                            string sType = System.Security.SecurityElement.Escape(exp.ExpressionType.ToString());
                            string sValue = System.Security.SecurityElement.Escape(exp.ExpressionValue);

                            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<expression type=\"{0}\">{1}</expression>", sType, sValue);
                        }
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "</expressions>");
                        sb.Append("</queryRequest>");
                    }
                    else
                    {
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "<queryRequest data=\"{0}\" dataLevel=\"{1}\"/>", request.Data, request.DataLevel);
                    }
                }
                sb.Append("</queryRequests>");


                var uriPostUrl = new System.Uri(urlRequery);

                {
                    {
                        using (var wr = MakeHttpWebRequest(uriPostUrl, WebRequestMethod.POST, sb.ToString()))
                        {
                            using (var stream = wr.GetResponseStream())
                            {
                                using (var reader = System.Xml.XmlReader.Create(stream))
                                {
                                    reader.MoveToContent();
                                    while (!reader.EOF)
                                    {
                                        System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                        System.Xml.Linq.XElement xElementQueryResponse = nd as System.Xml.Linq.XElement;

                                        if (xElementQueryResponse != null)
                                        {
                                            // The element is copied into a new XElement before the
                                            // response stream is disposed, and each later element
                                            // replaces the previous copy.
                                            retVal = new System.Xml.Linq.XElement(xElementQueryResponse);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Searches with a required query and a positive result limit. An optional field filter and
        /// modification-date bounds are added only when set; see getSearchUri. Returns null on a
        /// non-OK status.
        /// </summary>
        public SearchResponse Search(string query, int maxResults, SearchField field, DateTime modDateStart, DateTime modDateEnd)
        {            
            SearchResponse tr = null;
            
            if (string.IsNullOrEmpty(query))
            {
                throw new ArgumentNullException("query cannot be null or empty");
            }
            // Zero and negative limits are both rejected, although the exception type used is
            // ArgumentNullException.
            if(0>=maxResults)
            {
                throw new ArgumentNullException("maxResults must be greater than 0");
            }
            
            CheckForLogon();
            string encodedQuery = Util.UrlEncode(query);

            string encodedSearchField = GetEncodedSearchField(field);

            System.Uri uriSearch = getSearchUri(encodedQuery, maxResults, encodedSearchField, modDateStart, modDateEnd);
            
            using (var wr = MakeHttpWebRequest(uriSearch))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementSearchResponse = nd as System.Xml.Linq.XElement;
                                tr = new SearchResponse(xElementSearchResponse, BaseUrl);
                            }
                        }
                    }
                }
            }
            return tr;
        }
        public void SyncSession()
        {
        }
        /// <summary>
        /// Fetches the user's capabilities. The response body is parsed without a status check, and
        /// only non-null elements replace the result.
        /// </summary>
        public CapabilitiesResponse GetUserCapabilities()
        {
            CheckForLogon();
            CapabilitiesResponse capResponse = null;

            System.Uri uriGetCapabilitiesResponse = GetgetUserCapabilitiesUri();

            using (var wr = MakeHttpWebRequest(uriGetCapabilitiesResponse))
            {
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementCapabilitiesResponse = nd as System.Xml.Linq.XElement;
                                
                                if (xElementCapabilitiesResponse != null)
                                {
                                    capResponse = new CapabilitiesResponse(xElementCapabilitiesResponse);
                                }
                            }
                        }
                    }
                }
            }
            return capResponse;
        }
       
        /// <summary>
        /// Static and sessionless: it sends no token and no cookie container. Any WebException is
        /// turned into a ServerConfigResponse carrying the message, EXECUTION_FAILURE and code -1,
        /// so callers get an object back instead of an exception.
        /// </summary>
        public static ServerConfigResponse GetServerConfig(string sbirdTransportServer)
        {
            ServerConfigResponse serverConfigResponse = null;
            try
            {
                System.Uri uriGetServerConfig = GetgetServerConfigUri(sbirdTransportServer);

                // get the server config for the sbird transport service
                using (var wr = TransportServiceAPI.MakeHttpWebRequest(uriGetServerConfig, WebRequestMethod.GET, null, null, "application/xml", null, true))
                {
                    using (var stream = wr.GetResponseStream())
                    {
                        using (var reader = System.Xml.XmlReader.Create(stream))
                        {
                            reader.MoveToContent();
                            while (!reader.EOF)
                            {
                                System.Xml.Linq.XNode nd = System.Xml.Linq.XNode.ReadFrom(reader);
                                System.Xml.Linq.XElement xElementServerConfigResponse = nd as System.Xml.Linq.XElement;

                                if (xElementServerConfigResponse != null)
                                {
                                    serverConfigResponse = new ServerConfigResponse(xElementServerConfigResponse);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Net.WebException wex)
            {
                serverConfigResponse = new ServerConfigResponse(wex.Message, "EXECUTION_FAILURE", -1);
            }
            return serverConfigResponse;
        }

        /// <summary>
        /// Redirects are turned off, so a 301 reply is returned as it is and its Location header
        /// gives the target. Any other status yields an empty string.
        /// </summary>
        public string GetSTPWebAppUrl(Uri uri)
        {            
            using (var wr = MakeHttpWebRequest(uri, allowRedirect: false))
            {
                if (wr != null && wr.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    return wr.Headers["Location"];
                }
            }
            return string.Empty;
        }
    }
}
