/*
 * Turns XML answers from a server into read-only response objects. Each constructor walks the
 * direct children of its element and matches lower-cased tag names; ServiceMetadata is the
 * exception and compares names exactly. Text values are stored, and nested lists go to readers
 * such as readReportMetadataList, readFolderMetadataList and readCachedReports. Report lists in
 * FolderContentResponse, ReportListResponse, ReportResponse and SearchResponse all end in
 * ReportMetadata, which builds CachedReport entries and resolves link fields against the base URL
 * passed down from the response. VisualElementsResponse and ReportResponse turn return code 2 into
 * ArgumentException and -1 into TransportException after parsing, and QueryRequestElement collects
 * data, level and expressions for an outgoing request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// Reads the list of visual elements from a server answer. Its own switch skips message, reason
    /// and return code and relies on the values the base constructor leaves for the return-code
    /// checks below.
    /// </summary>
    public class VisualElementsResponse : TransportResponse
    {
        /// <summary>
        /// Stays null until a duids element is met, so VisualElements is null for an answer without
        /// one.
        /// </summary>
        private List<reportVisualElement> _visualElements;

        /// <summary>
        /// Returns the held list itself, not a copy as the list properties of the other responses
        /// here do.
        /// </summary>
        public List<reportVisualElement> VisualElements
        {
            get { return _visualElements; }
        }

        internal VisualElementsResponse(XElement xElement, string baseurl) : base(xElement, baseurl)
        {
            foreach (var childElement in xElement.Elements())
            {
                // Tag names are lower-cased before matching, so "DUIDs" and "duids" reach the same
                // case.
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "message": case "reason":
                    case "returncode": break;

                    case "duids":
                        readVisualElements(childElement);
                        break;

                    default: AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }

            //Check for exceptions
            if (ReturnCode == 2)
            {
                // These checks run only after the whole element is walked. Return code 2 surfaces
                // as ArgumentException carrying the server's Message, and -1 below as
                // TransportException.
                throw new ArgumentException(Message);
            }
            if (ReturnCode == -1)
            {
                // The fresh TransportResponse, built from the same XML, supplies the exception's
                // message through the two-argument TransportException constructor, and the
                // InvalidOperationException with that text becomes the inner exception.
                throw new TransportException(new TransportResponse(xElement, baseurl),
                    new InvalidOperationException(Message));
            }
        }

        /// <summary>
        /// Builds a new list on each call, so a second duids element replaces the entries of the
        /// first.
        /// </summary>
        private void readVisualElements(XElement ele)
        {
            _visualElements = new List<reportVisualElement>();
            foreach (var visElement in ele.Elements())
            {
                // Only duid children become entries; any other tag is skipped without reaching
                // AssertNewXmlTag.
                switch (visElement.Name.LocalName.ToLower())
                {
                    case "duid":
                        var vElem = new reportVisualElement(visElement);
                        _visualElements.Add(vElem);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Holds the reports and folders of one folder listing. Report entries go through the shared
    /// ReportListResponse reader and folders through readFolderMetadataList.
    /// </summary>
    public class FolderContentResponse : TransportResponse
    {
        /// <summary>
        /// Both lists start empty, so the getters return empty lists, never null, when the answer
        /// has no matching section.
        /// </summary>
        private List<ReportMetadata> _reports = new List<ReportMetadata>();

        public IList<ReportMetadata> Reports
        {
            // Hands out a copy on each call; adding to or removing from the result leaves the
            // response unchanged.
            get { return new List<ReportMetadata>(_reports); }
        }

        private List<FolderMetadata> _folders = new List<FolderMetadata>();

        /// <summary>
        /// Exposes the folder list under this name and, like Reports, returns a copy.
        /// </summary>
        public IList<FolderMetadata> FavoriteGroups
        {
            get { return new List<FolderMetadata>(_folders); }
        }

        internal FolderContentResponse(XElement xElement, string baseurl)
        {
            // Checked first, before any property is set; all fields here are parsed by this
            // constructor itself.
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "message":
                        Message = childElement.Value;
                        break;

                    case "reason":
                        Reason = childElement.Value;
                        break;

                    case "returncode":
                        // A non-numeric value such as "OK" throws FormatException, which is
                        // swallowed, so ReturnCode keeps whatever value it had before.
                        try
                        {
                            ReturnCode = Convert.ToInt32(childElement.Value);
                        }
                        catch
                        {
                        }
                        break;

                    case "reportmetadatas":
                        // Report entries without child elements are dropped by this reader rather
                        // than rejected.
                        _reports = ReportListResponse.readReportMetadataList(childElement, baseurl);
                        break;

                    case "foldermetadatas":
                        // Unlike reports, a foldermetadata entry with no children makes
                        // FolderMetadata throw ArgumentException, which ends this constructor.
                        _folders = FolderContentResponse.readFolderMetadataList(childElement);
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Static so other parsers can reuse it. Each foldermetadata child becomes one
        /// FolderMetadata in document order, and other tags go to AssertNewXmlTag under the name
        /// "FolderContentResponse".
        /// </summary>
        internal static List<FolderMetadata> readFolderMetadataList(XElement xElement)
        {
            List<FolderMetadata> results = new List<FolderMetadata>();

            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }

            FolderMetadata rm;
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "foldermetadata":
                        rm = new FolderMetadata(childElement);
                        results.Add(rm);
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName ,"FolderContentResponse");
                        break;
                }
            }
            return results;
        }
    }

    /// <summary>
    /// Describes one folder. All values are raw element text, and fields whose tags are absent stay
    /// null.
    /// </summary>
    public class FolderMetadata
    {
        private string _description;
        private string _displayName;
        private string _shortName;
        private string _storegeLocation;

        public string Description
        {
            get { return _description; }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public string ShortName
        {
            get { return _shortName; }
        }

        public string StoregeLocation
        {
            get { return _storegeLocation; }
        }

        public string FolderType { get; private set; }

        internal FolderMetadata(XElement xElement)
        {
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }

            // An element holding only text or nothing is refused, so every built FolderMetadata
            // came from at least one child element.
            if (!xElement.HasElements)
            {
                throw new System.ArgumentException("Invalid response Xml");
            }
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "displayname":
                        _displayName = childElement.Value;
                        break;

                    case "storagelocation":
                        _storegeLocation = childElement.Value;
                        break;

                    case "shortname":
                        _shortName = childElement.Value;
                        break;

                    case "description":
                        _description = childElement.Value;
                        break;

                    // The type tag is kept as plain text; its value is not checked.
                    case "type":
                        FolderType = childElement.Value;
                        break;

                    default: TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reads the logon answer: text settings, return data and the list of supported types with
    /// their comment capabilities.
    /// </summary>
    public class LogonResponse : TransportResponse
    {
        private string _bannerMessage;
        private string _logoUrl;
        private string _title;
        /// <summary>
        /// Passcode and epsilon values are kept as raw strings here, while ServerConfigResponse
        /// converts the passcode values to int.
        /// </summary>
        public string ComparisonEpsilon { get; private set; }
        public string PasscodeAttempts { get; private set; }
        public string PasscodeTimeout { get; private set; }
        /// <summary>
        /// Null unless a supportedtypes element was present; a second such element replaces the
        /// first list.
        /// </summary>
        public List<Supportedtypes> SupportedTypes;

        public string BannerMessage
        {
            get { return _bannerMessage; }
        } 
        public string LogoUrl
        {
            get { return _logoUrl; }
        }
        public string Title
        {
            get { return _title; }
        }

        internal LogonResponse(XElement xElement)
        {
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }
            // This switch has no default branch, so unknown tags are passed over without reaching
            // AssertNewXmlTag.
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "message":
                        Message = childElement.Value;
                        break;

                    case "returncode":
                        // Same rule as the other responses: a value that is not an integer leaves
                        // ReturnCode unchanged.
                        try
                        {
                            ReturnCode = Convert.ToInt32(childElement.Value);
                        }
                        catch
                        {
                        }
                        break;

                    case "reason":
                        Reason = childElement.Value;
                        break;

                    case "bannermessage":
                        _bannerMessage = childElement.Value;
                        break;

                    case "logourl":
                        _logoUrl = childElement.Value;
                        break;

                    case "title":
                        _title = childElement.Value;
                        break;

                    case "comparisonepsilon":
						ComparisonEpsilon = childElement.Value;
						break;

                    case "passcodeattempts":
                        PasscodeAttempts = childElement.Value;
                        break;

                    case "passcodetimeout":
                        PasscodeTimeout = childElement.Value;
                        break;

                    case "supportedtypes":
                        SupportedTypes = new List<Supportedtypes>();
                        // Each element directly below supportedtypes becomes one entry.
                        foreach (var type in childElement.Elements())
                        {
                            Supportedtypes temp = new Supportedtypes();
                            var sType = (XElement)type;

                            // Walks the attributes in document order. Names are matched after
                            // lower-casing, and unknown attributes are ignored.
                            for (var attribute = sType.FirstAttribute; attribute != null; attribute = attribute.NextAttribute)
                            {
                                switch (attribute.Name.LocalName.ToLower())
                                {
                                    case "name":
                                        temp.name = attribute.Value;
                                        break;

                                    case "supportsreportlevelcomments":
                                        // Convert.ToBoolean accepts "true" or "false" in any case,
                                        // with surrounding spaces allowed. Other text, such as "1"
                                        // or "yes", throws FormatException out of the constructor,
                                        // since this branch has no try block.
                                        temp.supportsReportLevelComments = Convert.ToBoolean(attribute.Value, CultureInfo.InvariantCulture);
                                        break;

                                    case "supportsobjectlevelcomments":
                                        temp.supportsObjectLevelComments = Convert.ToBoolean(attribute.Value, CultureInfo.InvariantCulture);
                                        break;
                                }
                            }
                            // The entry is added even when no attribute matched, leaving its
                            // members as a new Supportedtypes holds them.
                            SupportedTypes.Add(temp);
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Collects what a query request is built from: a data string, the level it comes from and an
    /// ordered list of expressions.
    /// </summary>
    public class QueryRequestElement
    {
        public enum EnumDataLevel
        {
            baseline,
            custom,
            interactive
        };

        public string Data { get; private set; }

        public EnumDataLevel DataLevel { get; private set; }

        /// <summary>
        /// Internal, so only code in this assembly reads the expressions; AddExpression is the
        /// public way to add them.
        /// </summary>
        internal List<QueryExpression> ExpressionList;

        public QueryRequestElement(string sData, EnumDataLevel eDataLevel)
        {
            Data = sData;
            DataLevel = eDataLevel;
            // Created here so AddExpression can be called right after construction.
            ExpressionList = new List<QueryExpression>();
        }

        public void AddExpression(QueryExpressionType ExpressionType, string ExpressionValue)
        {
            // Appends in call order. Duplicates are kept, and ExpressionValue is not checked for
            // null or empty.
            ExpressionList.Add(new QueryExpression(ExpressionType, ExpressionValue));
        }
    }

    /// <summary>
    /// Immutable pair of an expression kind and its value, created in this code only through
    /// AddExpression.
    /// </summary>
    internal class QueryExpression
    {
        public QueryExpression(QueryExpressionType ExpressionType, string ExpressionValue)
        {
            this.ExpressionType = ExpressionType;
            this.ExpressionValue = ExpressionValue;
        }
        public QueryExpressionType ExpressionType { get; private set; }
        public string ExpressionValue { get; private set; }
    }

    /// <summary>
    /// Reads a plain list of reports; Count and History both read the list built by
    /// readReportMetadataList.
    /// </summary>
    public class ReportListResponse : TransportResponse
    {
        /// <summary>
        /// Starts empty, so Count is 0 and History is empty when the answer has no reportmetadatas
        /// section.
        /// </summary>
        private List<ReportMetadata> _reports = new List<ReportMetadata>();

        internal ReportListResponse(XElement xElement, string baseurl)
        {
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "message":
                        Message = childElement.Value;
                        break;

                    case "reason":
                        Reason = childElement.Value;
                        break;

                    case "returncode":
                        try
                        {
                            ReturnCode = Convert.ToInt32(childElement.Value);
                        }
                        catch
                        {
                        }
                        break;

                    case "reportmetadatas":
                        _reports = ReportListResponse.readReportMetadataList(childElement, baseurl);
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }


        }

        public int Count
        {
            get { return _reports.Count; }
        }

        public IList<ReportMetadata> History
        {
            // Returns a copy, so callers cannot change the stored list.
            get { return new List<ReportMetadata>(_reports); }
        }

        /// <summary>
        /// Shared with FolderContentResponse. A reportmetadata child with no children of its own is
        /// skipped, so three entries of which one is empty give a result of two.
        /// </summary>
        internal static List<ReportMetadata> readReportMetadataList(XElement xElementRM, string baseurl)
        {
            List<ReportMetadata> results = new List<ReportMetadata>();

            if (xElementRM == null)
            {
                throw new System.ArgumentNullException();
            }

            ReportMetadata rm;
            foreach (var childElement in xElementRM.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "reportmetadata":
                        if (childElement.HasElements)
                        {
                            rm = new ReportMetadata(childElement, baseurl);
                            results.Add(rm);
                        }
                        break;

                    default:
                        // Unknown tags are reported under the name "ReportListResponse", whichever
                        // response called this reader.
                        AssertNewXmlTag(childElement.Name.LocalName.ToString(), "ReportListResponse");
                        break;
                }
            }
            return results;
        }
    }

    /// <summary>
    /// Holds the data of one report. Link fields are resolved against the base URL, unreadable
    /// dates fall back to today, and LastModifiedBy falls back to Author.
    /// </summary>
    public class ReportMetadata
    {
        /// <summary>
        /// Keeps the source element for other code in this assembly.
        /// </summary>
        internal XElement xElement;

        public List<CachedReport> CachedReports { get; private set; }

        public string Author { get; private set; }

        public string Description { get; private set; }

        public string DisplayName { get; private set; }

        public DateTime LastModifiedDate { get; private set; }

        private string _lastModifiedBy;

        /// <summary>
        /// Returns the modifier when one was given and is not empty, else Author. An answer with an
        /// author and no modifiedby element therefore yields the author here.
        /// </summary>
        public string LastModifiedBy
        {
            get
            {
                if (!string.IsNullOrEmpty(_lastModifiedBy))
                {
                    return _lastModifiedBy;
                }

                return Author;
            }
            private set { this._lastModifiedBy = value; }
        }

        public DateTime CreatedDate { get; private set; }

        public string CreatedBy { get; private set; }

        public List<string> Keywords { get; private set; }

        public string PrintReport { get; private set; }

        public string ReportGuid { get; private set; }

        public Uri RegenerateDocumentUri { get; private set; }

        public Uri RegeneratePackageUri { get; private set; }

        public string ShareUrl { get; private set; }

        public string ShortName { get; private set; }

        public string StoregeLocation { get; private set; }

        public string Thumbnail { get; private set; }

        public string Type { get; private set; }

        /// <summary>
        /// Adds to the CachedReports list made at the start of the constructor, so several
        /// cachedreports sections add up rather than replace each other.
        /// </summary>
        private void readCachedReports(XElement xElementCR, string baseurl)
        {
            if (xElementCR == null)
            {
                throw new System.ArgumentNullException();
            }

            CachedReport cr;
            foreach (var childElement in xElementCR.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "cachedreport":
                        cr = new CachedReport(childElement, baseurl);
                        CachedReports.Add(cr);
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());

                        break;
                }
            }
        }

        public ReportMetadata(XElement xElement, string baseurl)
        {
            // Set before the null check and the loop. readCachedReports needs CachedReports to
            // exist, and absent tags must leave CreatedBy as an empty string and CreatedDate as
            // DateTime.MinValue.
            Keywords = new List<string>();  // always created
            CreatedBy = string.Empty;
            CreatedDate = DateTime.MinValue;
            CachedReports = new List<CachedReport>();
            
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }

            this.xElement = xElement;
            string printReport = string.Empty;
            string regenerateDocumentUri = string.Empty;
            string regeneratePackageUri = string.Empty;
            string shareUrl = string.Empty;
            string thumbnail = string.Empty;

            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "author":
                        Author = childElement.Value;
                        break;

                    case "cachedreports":
                        readCachedReports(childElement, baseurl);
                        break;

                    case "created":
                        try
                        {
                            // Convert.ToDateTime reads the text with the current culture, so the
                            // same string can parse differently under different machine settings.
                            CreatedDate = Convert.ToDateTime(childElement.Value);
                        }
                        catch
                        {
                            // An unreadable date becomes today's date at midnight rather than
                            // failing the whole report.
                            CreatedDate = DateTime.Today;
                        }
                        break;

                    case "createdby":
                        CreatedBy = childElement.Value;
                        break;

                    case "description":
                        Description = childElement.Value;
                        break;

                    case "displayname":
                        DisplayName = childElement.Value;
                        break;

                    case "guid":
                        ReportGuid = childElement.Value;
                        break;

                    case "keywords":
                        // Only keyword children are collected, in order. Other tags inside
                        // keywords are ignored, and duplicates are kept.
                        foreach (var keyword in childElement.Elements())
                        {
                            if (string.Compare(keyword.Name.LocalName.ToLower(), "keyword") == 0)
                            {
                                Keywords.Add(keyword.Value);
                            }
                        }
                        break;

                    case "lastmodified":
                        try
                        {
                            // A missing lastmodified tag leaves LastModifiedDate at
                            // default(DateTime), which equals DateTime.MinValue.
                            LastModifiedDate = Convert.ToDateTime(childElement.Value);
                        }
                        catch
                        {
                            LastModifiedDate = DateTime.Today;
                        }
                        break;

                    case "modifiedby":
                        LastModifiedBy = childElement.Value;
                        break;

                    case "printreport":
                        // Each link value is passed with baseurl through
                        // Util.createUriStringForPost62VAT. Print, share and thumbnail keep the
                        // resulting string, while the two regenerate links become Uri objects.
                        printReport = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        PrintReport = printReport;
                        break;

                    case "regeneratedocument":
                        regenerateDocumentUri = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        // new Uri throws UriFormatException when the resulting string is not an
                        // absolute URI, which aborts the whole constructor.
                        RegenerateDocumentUri = new Uri(regenerateDocumentUri);
                        break;

                    case "regeneratepackage":
                        regeneratePackageUri = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        RegeneratePackageUri = new Uri(regeneratePackageUri);
                        break;

                    case "shareurl":
                        shareUrl = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        ShareUrl = shareUrl;
                        break;

                    case "shortname":
                        ShortName = childElement.Value;
                        break;

                    case "storagelocation":
                        StoregeLocation = childElement.Value;
                        break;

                    case "thumbnail":
                        thumbnail = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        Thumbnail = thumbnail;
                        break;

                    case "type":
                        Type = childElement.Value;
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reads a single report answer. The metadata element is only remembered during the walk and is
    /// parsed after the return code has been checked.
    /// </summary>
    public class ReportResponse : TransportResponse
    {
        public ReportMetadata ReportMetadata { get; private set; }

        /// <summary>
        /// Throws when no metadata was parsed. Otherwise it returns the package link, which is
        /// still null if the metadata had no regeneratepackage tag.
        /// </summary>
        internal Uri GenerateReportPackageUri
        {
            get
            {
                if (this.ReportMetadata == null)
                    throw new InvalidOperationException("No report metadata available");
                return this.ReportMetadata.RegeneratePackageUri;
            }
        }

        internal Uri GenerateReportDocumentUri
        {
            get
            {
                if (this.ReportMetadata == null)
                    throw new InvalidOperationException("No report metadata available");
                return this.ReportMetadata.RegenerateDocumentUri;
            }
        }

        /// <summary>
        /// The null check comes before anything else; the return-code and metadata steps below
        /// depend on the fields set in the walk.
        /// </summary>
        internal ReportResponse(XElement xElement, string baseurl)
        {
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }
            XElement reportMetadataElement = null;

            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "message":
                        Message = childElement.Value;
                        break;

                    case "reason":
                        Reason = childElement.Value;
                        break;

                    case "returncode":
                        try
                        {
                            ReturnCode = Convert.ToInt32(childElement.Value);
                        }
                        catch
                        {
                        }
                        break;

                    case "reportmetadata":
                        // A later reportmetadata element overwrites an earlier one, so only the
                        // last is parsed.
                        reportMetadataElement = childElement;
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }

            //Check for exceptions 
            if (ReturnCode == 2)
            {
                // Return code 2 becomes ArgumentException with the server's Message, thrown before
                // any metadata is built.
                throw new ArgumentException(Message);
            }
            if (ReturnCode == -1)
            {
                throw new TransportException(new TransportResponse(xElement, baseurl),
                    new InvalidOperationException(Message));
            }

            // An absent or empty element leaves ReportMetadata null, which makes both Uri
            // properties above throw InvalidOperationException.
            if (reportMetadataElement != null && reportMetadataElement.HasElements)
            {
                this.ReportMetadata = new ReportMetadata(reportMetadataElement, baseurl);
            }
        }
    }

    /// <summary>
    /// Reads search hits: each child of searchmetadatas becomes one SearchMetadata, in document
    /// order.
    /// </summary>
    public class SearchResponse : TransportResponse
    {
        private List<SearchMetadata> _searchMetadataList;

        public List<SearchMetadata> SearchResults
        {
            // Returns a copy on each call; never null, because the constructor always creates the
            // list.
            get { return new List<SearchMetadata>(_searchMetadataList); }
        }

        internal SearchResponse(XElement xElement, string baseurl)
        {
            if (xElement == null)
            {
                throw new ArgumentNullException();
            }

            // Only remembered during the walk, so the hits are built after message, reason and
            // return code are read.
            XElement xElementSearchMetdata = null;

            //parse xml and setup properties
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "message":
                        Message = childElement.Value;
                        break;

                    case "reason":
                        Reason = childElement.Value;
                        break;

                    case "returncode":
                        try
                        {
                            ReturnCode = Convert.ToInt32(childElement.Value);
                        }
                        catch
                        {
                        }
                        break;

                    case "searchmetadatas":
                        xElementSearchMetdata = childElement;
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }

            if (xElementSearchMetdata != null)
            {
                _searchMetadataList = new List<SearchMetadata>();
                // Every child is taken, whatever its tag name.
                foreach (var xElSMetadata in xElementSearchMetdata.Elements())
                {
                    _searchMetadataList.Add(new SearchMetadata(xElSMetadata, baseurl));
                }
            }
            else
            {
                // An answer without searchmetadatas yields an empty list rather than null.
                _searchMetadataList = new List<SearchMetadata>();
            }
        }
    }

    /// <summary>
    /// One search hit: the matched report and the names of the fields that matched.
    /// </summary>
    public class SearchMetadata
    {
        public ReportMetadata reportMetadata { get; private set; }
        private string _matchingFields;
        /// <summary>
        /// Splits the stored text on ';' into a new list on each call. "title;author" gives two
        /// items, "a;;b" gives three with an empty middle one, and missing or empty text gives an
        /// empty list.
        /// </summary>
        public List<string> matchingFields
        {
            get
            {
                List<string> MatchingFieldsList = new List<string>();

                if (!string.IsNullOrEmpty(_matchingFields))
                {
                    MatchingFieldsList = new List<string>(_matchingFields.Split(';'));
                }

                return MatchingFieldsList;
            }
        }
        
        internal SearchMetadata(XElement xEle, string baseurl)
        {
            foreach (var element in xEle.Elements())
            {
                switch (element.Name.LocalName.ToLower())
                {
                    case "reportmetadata":

                        // A reportmetadata element with no children leaves reportMetadata null.
                        if (element.HasElements)
                        {
                            this.reportMetadata = new ReportMetadata(element, baseurl);
                        }

                        break;

                    case "matchingfields":

                        // A second matchingfields element replaces the first.
                        this._matchingFields = element.Value;

                        break;

                    default:

                        TransportResponse.AssertNewXmlTag(element.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reads the server configuration answer; the second constructor builds one from message,
    /// reason and code without XML.
    /// </summary>
    public class ServerConfigResponse : TransportResponse
    {
        /// <summary>
        /// Starts false and stays false when allowguest is absent or its text is not a boolean.
        /// </summary>
        public bool AllowGuest { get; set; }
        private string _sBannerMessage;
        public string sBannerMessage
        {
            get { return _sBannerMessage; }
        }
        private string _slogoUrl;
        public string slogoUrl
        {
            get { return _slogoUrl; }
        }
        private string _sTitle;
        public string sTitle
        {
            get { return _sTitle; }
        }
        private string _sTransportServicesVersion;
        public string sTransportServicesVersion
        {
            get { return _sTransportServicesVersion; }
        }
        public int PasscodeAttempts { get; private set; }
        public int PasscodeTimeout { get; private set; }
        public string ComparisonEpsilon { get; private set; }
        public bool SearchAvailable { get; private set; }
        public List<Supportedtypes> SupportedTypes;


        internal ServerConfigResponse(XElement xElementCR)
        {
            AllowGuest = false;
            //Make sure xml is valid
            if (xElementCR == null)
            {
                throw new System.ArgumentNullException();
            }
            foreach (var childElement in xElementCR.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case "allowguest":
                        try
                        {
                            // Failures here are swallowed, unlike the searchavailable conversion
                            // below.
                            AllowGuest = Convert.ToBoolean(childElement.Value);
                        }
                        catch
                        {
                        }

                        break;

                    case "message":
                        Message = childElement.Value;
                        break;

                    case "reason":
                        Reason = childElement.Value;
                        break;

                    case "returncode":
                        try
                        {
                            ReturnCode = Convert.ToInt32(childElement.Value);
                        }
                        catch
                        {
                        }
                        break;

                    case "bannermessage":
                        _sBannerMessage = childElement.Value;
                        break;

                    case "logourl":
                        _slogoUrl = childElement.Value;
                        break;

                    case "title":
                        _sTitle = childElement.Value;
                        break;

                    case "transportservicesversion":
                        _sTransportServicesVersion = childElement.Value;
                        break;

                    case "passcodeattempts":
                        // These conversions have no try block, so text such as "five" or an empty
                        // value throws FormatException out of the constructor. An absent tag
                        // leaves 0.
                        PasscodeAttempts = Convert.ToInt32(childElement.Value);
                        break;

                    case "passcodetimeout":
                        PasscodeTimeout = Convert.ToInt32(childElement.Value);
                        break;

                    case "comparisonepsilon":
						ComparisonEpsilon = childElement.Value;
						break;

                    case "searchavailable":
						// Non-boolean text throws FormatException from the constructor; an absent
						// tag leaves false.
						SearchAvailable = Convert.ToBoolean(childElement.Value);
						break;

                    case "supportedtypes":
                        SupportedTypes = new List<Supportedtypes>();
                        // Same parsing as in LogonResponse: one entry per element directly below
                        // supportedtypes.
                        foreach (var type in childElement.Elements())
                        {
                            Supportedtypes temp = new Supportedtypes();
                            var sType = (XElement)type;

                            for (var attribute = sType.FirstAttribute; attribute != null; attribute = attribute.NextAttribute)
                            {
                                switch (attribute.Name.LocalName.ToLower())
                                {
                                    case "name":
                                        temp.name = attribute.Value;
                                        break;

                                    case "supportsreportlevelcomments":
                                        temp.supportsReportLevelComments = Convert.ToBoolean(attribute.Value,
                                            CultureInfo.InvariantCulture);
                                        break;

                                    case "supportsobjectlevelcomments":
                                        temp.supportsObjectLevelComments = Convert.ToBoolean(attribute.Value,
                                            CultureInfo.InvariantCulture);
                                        break;
                                }
                            }
                            SupportedTypes.Add(temp);
                        }
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a response without XML, leaving every other setting at its default and
        /// SupportedTypes null.
        /// </summary>
        internal ServerConfigResponse(string sMessage, string sReason, int iReturnCode)
        {
            Message = sMessage;
            Reason = sReason;
            ReturnCode = iReturnCode;
            AllowGuest = false;
        }
    }

    /// <summary>
    /// Describes one service from a service listing; the url value is also parsed into a Uri.
    /// </summary>
    public class ServiceMetadata
    {
        private string name;
        private string serviceInterface;
        private string serviceType;
        private string url;
        private Uri uri;
        private string version;

        internal ServiceMetadata(XElement serviceXmlElement)
        {
            foreach (var element in serviceXmlElement.Elements())
            {
                // Names are compared exactly here, so "Name" or "serviceinterface" are not
                // matched. Unknown tags are ignored.
                switch (element.Name.LocalName)
                {
                    case "name":
                        name = element.Value;
                        break;

                    case "serviceInterface":
                        serviceInterface = element.Value;
                        break;

                    case "type":
                        serviceType = element.Value;
                        break;

                    case "url":
                        url = element.Value;
                        // new Uri throws UriFormatException for a value that is not an absolute
                        // URI, ending the constructor.
                        uri = new Uri(url);
                        break;

                    case "version":
                        version = element.Value;
                        break;
                }
            }
        }

        public string Name
        {
            get { return name; }
        }

        public string ServiceInterface
        {
            get { return serviceInterface; }
        }

        public string ServiceType
        {
            get { return serviceType; }
        }

        /// <summary>
        /// For name "n" and url "u" this returns "&lt;ServiceMetadata: name=n, url=u&gt;". Null
        /// fields print as empty text.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "<ServiceMetadata: name={0}, url={1}>", name, url);
        }

        public string Url
        {
            get { return url; }
        }

        public Uri Uri
        {
            get { return uri; }
        }

        public string Version
        {
            get { return version; }
        }
    }

    /// <summary>
    /// Exception that can carry the server response that led to it.
    /// </summary>
    public class TransportException : Exception
    {
        private TransportResponse _transportResponse;
        public TransportResponse TransportResponse { get { return (_transportResponse); } }
        /// <summary>
        /// The message comes from tr.Message, so tr must not be null; the inner exception keeps the
        /// underlying cause.
        /// </summary>
        public TransportException(TransportResponse tr, Exception innerExc) : base(tr.Message, innerExc)
        {
            _transportResponse = tr;
        }
        /// <summary>
        /// Carries a failing answer of the server. The message comes from the response's Message.
        /// </summary>
        public TransportException(TransportResponse tr) : base(tr.Message)
        {
            _transportResponse = tr;
        }
        /// <summary>
        /// Used for failures without a server answer: TransportResponse stays null, and the message
        /// and cause come from innerExc.
        /// </summary>
        public TransportException(Exception innerExc) : base (innerExc.Message, innerExc) { }
    }
}
