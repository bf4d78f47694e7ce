using System;
using System.Xml.Linq;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// The general part of every VAT answer: message, reason and return code. It is also the whole
    /// answer of the history, favorites and favorites group calls, and of GetSharedURL, whose URL it
    /// keeps in ShareUrl.
    /// </summary>
    public class TransportResponse
    {
        public string Message { get; set; }

        public string Reason { get; set; }

        public int ReturnCode { get; set; }

        /// <summary>
        /// The shared URL of a GetSharedURL answer, made absolute with the server's base URL. Null
        /// for any other answer.
        /// </summary>
        public string ShareUrl { get; private set; }

        public TransportResponse()
        {
        }

        /// <summary>
        /// Reads message, reason, return code and share URL from the answer. Other tags are left to
        /// the derived class that reads the same element; only a plain TransportResponse reports
        /// them as new.
        /// </summary>
        public TransportResponse(XElement xElement, string baseurl)
        {
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.message:
                        Message = childElement.Value;
                        break;

                    case xmlTags.reason:
                        Reason = childElement.Value;
                        break;

                    case xmlTags.returncode:
                        try
                        {
                            ReturnCode = Convert.ToInt32(childElement.Value);
                        }
                        catch
                        {
                        }
                        break;

                    case xmlTags.shareUrl:
                        ShareUrl = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        break;

                    default:
                        if (GetType() == typeof(TransportResponse))
                        {
                            AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reports a tag that the parsers do not know yet, so a newer server's answers can be
        /// noticed. The parse goes on.
        /// </summary>
        public static void AssertNewXmlTag(string tag, string className)
        {
            System.Diagnostics.Trace.TraceWarning("New XML tag '{0}' in {1}", tag, className);
        }
    }
}
