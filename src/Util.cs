using System;
using System.Text;
using System.Web;

namespace GARRETRA.EC.CyvaTor
{
    /// <summary>
    /// Provides utility functions
    /// </summary>
    public class Util
    {
        /// <summary>
        /// Transforms an object id into one that can safely be used as
        /// part of a URL by replacing every '/' with '-'
        /// ex.  "10.11.022/Shared Data/Foo.garretra7bdat" to "10.11.022-Shared Data-Foo.garretra7bdat"
        /// </summary>
        /// <param name="objectId">the object id to escape</param>
        /// <returns>the escaped object id</returns>
        public static String EscapeObjectIdForUrl(String objectId)
        {
            // Null and empty ids come back unchanged instead of throwing.
            if (String.IsNullOrEmpty(objectId))
            {
                return objectId;
            }
            // Only '/' is replaced, so an id that already holds '-' cannot be told apart from one
            // that held '/' after escaping.
            return objectId.Replace('/', '-');
        }

        /// <summary>
        /// Function to escape values for XML
        /// </summary>
        /// <param name="value">value which need to be escaped</param>
        /// <returns>Escaped value for XmlString</returns>
        public static String EscapeXML(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder(value);
            // '&' must be escaped first; done later, it would re-escape the '&' of each entity
            // just added, turning "<" into "&amp;lt;".
            sb.Replace("&", "&amp;");
            sb.Replace("\'", "&apos;");
            sb.Replace("<", "&lt;");
            sb.Replace(">", "&gt;");
            sb.Replace("\"", "&quot;");
            return sb.ToString();
        }

        /// <summary>
        /// Unescape values from XML
        /// </summary>
        /// <param name="value">escaped string</param>
        /// <returns>unescaped sring</returns>
        public static String UnescapeXML(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder(value);
            // "&amp;" is handled last so text such as "&amp;lt;" becomes "&lt;" rather than "<",
            // reversing EscapeXML exactly.
            sb.Replace("&apos;", "\'");
            sb.Replace("&lt;", "<");
            sb.Replace("&gt;", ">");
            sb.Replace("&quot;", "\"");
            sb.Replace("&amp;", "&");
            return sb.ToString();
        }

        /// <summary>
        /// A Wrapper function for HttpUtility Escape function
        /// </summary>
        /// <param name="value">the string we want to encode</param>
        /// <returns>encoded string</returns>
        public static String UrlEncode(String value)
        {
            return HttpUtility.UrlEncode(value);
        }

        /// <summary>
        /// A value that starts with '/' is taken as server-relative and has baseurl put in front as
        /// given, so baseurl should carry no trailing '/'. Any other value, including an absolute
        /// URL, is returned unchanged. A null possibleRelativeUri throws.
        /// </summary>
        public static String createUriStringForPost62VAT(String possibleRelativeUri, String baseurl)
        {
            String uri = possibleRelativeUri;
            if (possibleRelativeUri.StartsWith("/", StringComparison.InvariantCultureIgnoreCase))
            {
                uri = baseurl + possibleRelativeUri;
            }
            return uri;
        }

    }
}
