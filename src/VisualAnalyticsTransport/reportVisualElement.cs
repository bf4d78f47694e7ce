using System.Xml.Linq;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// One visual element (section) of a report, read from a duid of getDuidLabels. Its ElementId
    /// is the duid that comments on the element are made and read under.
    /// </summary>
    public class reportVisualElement
    {
        public string ElementId { get; private set; }

        public string Label { get; private set; }

        public string Type { get; private set; }

        internal reportVisualElement(XElement xElement)
        {
            if (xElement == null)
            {
                throw new System.ArgumentNullException();
            }
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.elementID:
                        ElementId = childElement.Value;
                        break;

                    case xmlTags.label:
                        Label = childElement.Value;
                        break;

                    case xmlTags.type:
                        Type = childElement.Value;
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }
}
