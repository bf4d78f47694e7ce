/*
 * Parses a capabilities answer into an ordered list of capability names. The base
 * TransportResponse constructor has already read message, reason and return code from the same
 * element.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// The capabilities that the server grants the logged on user.
    /// </summary>
    public class CapabilitiesResponse : TransportResponse
    {
        /// <summary>
        /// The capability names in document order. Never null.
        /// </summary>
        public List<string> Capabilities { get; private set; }

        /// <summary>
        /// A null base URL is passed because nothing parsed here is turned into a URL.
        /// </summary>
        internal CapabilitiesResponse(XElement xElement) : base(xElement, null)
        {
            Capabilities = new List<string>();
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    // The base constructor stores these, so they are skipped here rather than
                    // reported as new tags.
                    case xmlTags.message: case xmlTags.reason:
                    case xmlTags.returncode: break;

                    case xmlTags.capabilities:
                        foreach (var capability in childElement.Elements())
                        {
                            switch (capability.Name.LocalName.ToLower())
                            {
                                case xmlTags.capability:
                                    // The value of each capability element is added in document
                                    // order, and duplicates are kept.
                                    Capabilities.Add(capability.Value);
                                    break;

                                default:
                                    AssertNewXmlTag(capability.Name.LocalName, GetType().ToString());
                                    break;
                            }
                        }
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }
}
