using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// The answer of a report generation (regeneratedocument) or of checkReportGeneration.
    /// ReturnCode 3: the report is still being generated and Token names the generation to check;
    /// 0 or 1: the report is ready in CacheReport; any other value: the generation failed.
    /// </summary>
    public class CachedReportResponse : TransportResponse
    {
        /// <summary>
        /// The whole answer, kept so the full report can be saved after parsing.
        /// </summary>
        internal XElement xElement;

        public string Token { get; private set; }

        /// <summary>
        /// The generated report. Null while the report is still being generated or when it failed.
        /// </summary>
        public CachedReport CacheReport { get; private set; }

        internal CachedReportResponse(XElement xElement, string baseurl) : base(xElement, baseurl)
        {
            this.xElement = xElement;
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.message: case xmlTags.reason:
                    case xmlTags.returncode: break;

                    case xmlTags.token:
                        Token = childElement.Value;
                        break;

                    case xmlTags.cachedreport:
                        CacheReport = new CachedReport(childElement, baseurl);
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// One generated report held in the server's cache: its data level, its files and, for
    /// interactive data, the URL that GetData posts query requests to.
    /// </summary>
    public class CachedReport
    {
        public string DataLevel { get; private set; }

        /// <summary>
        /// The requery URL for GetData. Null when the report was generated without interactive
        /// data.
        /// </summary>
        public string RequeryUrl { get; private set; }

        /// <summary>
        /// The report's files, each to be fetched with GetReportFile. Never null.
        /// </summary>
        public List<BirdReportUrl> Urls { get; private set; }

        internal CachedReport(XElement xElement, string baseurl)
        {
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }
            Urls = new List<BirdReportUrl>();

            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.dataLevel:
                        DataLevel = childElement.Value;
                        break;

                    case xmlTags.interactiveData:
                        RequeryUrl = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        break;

                    case xmlTags.urls:
                        foreach (var urlElement in childElement.Elements())
                        {
                            switch (urlElement.Name.LocalName.ToLower())
                            {
                                case xmlTags.serverFile:
                                    Urls.Add(new BirdReportUrl(urlElement, baseurl));
                                    break;

                                default:
                                    TransportResponse.AssertNewXmlTag(urlElement.Name.LocalName, GetType().ToString());
                                    break;
                            }
                        }
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// One file of a cached report on the server. GetReportFile saves it and sets
    /// LocallySaveFilePath.
    /// </summary>
    public class BirdReportUrl
    {
        public string Name { get; private set; }

        public Uri TransportUri { get; private set; }

        /// <summary>
        /// Where GetReportFile saved the file; null until then.
        /// </summary>
        public string LocallySaveFilePath { get; set; }

        internal BirdReportUrl(XElement xElement, string baseurl)
        {
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.name:
                        Name = childElement.Value;
                        break;

                    case xmlTags.url:
                        TransportUri = new Uri(Util.createUriStringForPost62VAT(childElement.Value, baseurl));
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }
}
