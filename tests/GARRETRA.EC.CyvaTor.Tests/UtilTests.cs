/*
 * Tests Util's string helpers and two parsing paths without any server: XML escaping and
 * unescaping, object id and query value encoding, building URLs against a base, turning a storage
 * location into a metadata path, and TransportResponse parsing.
 */
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class UtilTests
    {
        [Fact]
        public void EscapeXmlRoundTripsEveryEntityAmpersandIncluded()
        {
            // The input already contains "&lt;". Escaping turns its ampersand into &amp;, so
            // unescaping returns the literal &lt; and not "<".
            const string text = "Tom & Jerry's <b>\"show\"</b> &lt;";
            string escaped = Util.EscapeXML(text);
            Assert.Equal("Tom &amp; Jerry&apos;s &lt;b&gt;&quot;show&quot;&lt;/b&gt; &amp;lt;", escaped);
            Assert.Equal(text, Util.UnescapeXML(escaped));
        }

        [Fact]
        public void EscapeObjectIdForUrlReplacesSlashes()
        {
            Assert.Equal("10.11.022-Shared Data-Foo.garretra7bdat", Util.EscapeObjectIdForUrl("10.11.022/Shared Data/Foo.garretra7bdat"));
            Assert.Null(Util.EscapeObjectIdForUrl(null));
        }

        [Fact]
        public void CreateUriStringPutsTheBaseBeforeRelativeValuesOnly()
        {
            // A value starting with "/" gets the base put in front of it, while an absolute URL is
            // returned unchanged.
            Assert.Equal("http://host:8080/a/b?c=1", Util.createUriStringForPost62VAT("/a/b?c=1", "http://host:8080"));
            Assert.Equal("http://other/a", Util.createUriStringForPost62VAT("http://other/a", "http://host:8080"));
        }

        [Fact]
        public void UrlEncodeEncodesQueryValues()
        {
            // The expected form uses lowercase hex escapes such as %3a and + for a space.
            Assert.Equal("SBIP%3a%2f%2fMETASERVER%2fShared+Data", Util.UrlEncode("SBIP://METASERVER/Shared Data"));
        }

        [Fact]
        public void StorageLocationBecomesMetadataPath()
        {
            Assert.Equal("/Shared Data/Sales", TransportServiceProxy.ConvertStorageLocationToMetadataPath("SBIP://METASERVER/Shared Data/Sales(Report)"));
            Assert.Equal("/Shared Data/Sales", TransportServiceProxy.ConvertStorageLocationToMetadataPath("/Shared Data/Sales"));
        }

        [Fact]
        public void UnknownTagIsReportedAndTheParseGoesOn()
        {
            // The unknown newtag element does not stop the parse: returncode and shareurl after it
            // are still read, and the relative shareurl gets the base prefix.
            var answer = System.Xml.Linq.XElement.Parse("<response><newtag>1</newtag><returncode>3</returncode><shareurl>/x/report</shareurl></response>");
            TransportResponse tr = new TransportResponse(answer, "http://host:8080");
            Assert.Equal(3, tr.ReturnCode);
            Assert.Equal("http://host:8080/x/report", tr.ShareUrl);
        }
    }
}
