/*
 * Tests the browsing calls of TransportServiceProxy against the shared StandIn fixture: walking
 * folders from the root, reading and saving report metadata, listing visual elements, reading user
 * capabilities, building share URLs and sending raw HTTP requests. xUnit builds one StandIn for
 * the whole class but a new class instance for every test. Each test therefore logs on in the
 * constructor and disposes its own proxy in Dispose. Expected names, GUIDs and locations come from
 * the Reports constants and the content the fixture serves.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class BrowsingTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly StandIn standIn;
        private readonly TransportServiceProxy proxy;

        public BrowsingTests(StandIn standIn)
        {
            this.standIn = standIn;
            // LogOn with no arguments gives the session most tests use.
            // UserCapabilitiesAreTheLoggedOnUsers compares it with a second account logged on with
            // explicit credentials.
            proxy = standIn.LogOn();
        }

        public void Dispose()
        {
            // Runs after every test, so each proxy's session lasts for exactly one test.
            proxy.Dispose();
        }

        [Fact]
        public void FolderContentWalksFromTheRoot()
        {
            // With no location, GetFolderContent returns the root. Each later call passes a
            // StoregeLocation taken from the previous response, so the walk goes from the root to
            // the first favorite group and then to that group's single subfolder.
            FolderContentResponse root = proxy.GetFolderContent();
            Assert.Equal(new[] { "Shared Data", "Users" }, root.FavoriteGroups.Select(f => f.DisplayName));

            FolderContentResponse shared = proxy.GetFolderContent(root.FavoriteGroups[0].StoregeLocation);
            Assert.Equal("Inventory Draft", Assert.Single(shared.Reports).DisplayName);

            FolderContentResponse sales = proxy.GetFolderContent(shared.FavoriteGroups.Single().StoregeLocation);
            // Assert.Equal on sequences compares element by element, so the reports must come back
            // with Sales first and Churn second.
            Assert.Equal(new[] { Reports.Sales, Reports.Churn }, sales.Reports.Select(r => r.StoregeLocation));
        }

        [Fact]
        public void ReportMetadataIsReadAndSaved()
        {
            // A GUID-named temp folder keeps runs apart. GetReportResponse is given this folder as
            // the place to write reportmetadata.xml.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            ReportResponse rr = proxy.GetReportResponse(Reports.Sales, folder);

            ReportMetadata rm = rr.ReportMetadata;
            Assert.Equal(Reports.SalesGuid, rm.ReportGuid);
            Assert.Equal("alice", rm.Author);
            Assert.Equal("bob", rm.LastModifiedBy);
            Assert.Equal(new DateTime(2025, 3, 1, 9, 30, 0), rm.CreatedDate);
            Assert.Equal(new[] { "sales", "revenue" }, rm.Keywords);
            // Only the prefix is checked because the thumbnail URL carries a query string after
            // the services path.
            Assert.StartsWith(standIn.Address + "/sasvisualanalyticstransport/onebi/services/thumbnail?", rm.Thumbnail);

            // Reads back the file written by GetReportResponse and checks that its guid element
            // matches the in-memory metadata.
            XElement saved = XElement.Load(Path.Combine(folder, "reportmetadata.xml"));
            Assert.Equal(Reports.SalesGuid, (string)saved.Element("guid"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UnknownReportThrows()
        {
            // An unknown location surfaces here as an ArgumentException carrying the service's
            // text. The comment calls in CommentTests report the same case through ReturnCode
            // instead.
            ArgumentException ex = Assert.Throws<ArgumentException>(() => proxy.GetReportResponse("SBIP://METASERVER/Nowhere(Report)"));
            Assert.Contains("Report not found", ex.Message);
        }

        [Fact]
        public void ReportSectionsListTheVisualElements()
        {
            VisualElementsResponse sections = proxy.GetReportSectionInformation(Reports.Sales);
            // The element ids ve1 and ve2 are the section ids that other tests use as sDUID values
            // and as share-URL sections.
            Assert.Equal(new[] { "ve1", "ve2" }, sections.VisualElements.Select(e => e.ElementId));
            Assert.Equal("Revenue by Region", sections.VisualElements[0].Label);
            Assert.Equal("LineChart", sections.VisualElements[1].Type);
            Assert.Throws<ArgumentException>(() => proxy.GetReportSectionInformation("SBIP://METASERVER/Nowhere(Report)"));
        }

        [Fact]
        public void UserCapabilitiesAreTheLoggedOnUsers()
        {
            Assert.Equal(new[] { "viewReports", "comment", "search" }, proxy.GetUserCapabilities().Capabilities);
            // A second session with different credentials gets its own, shorter capability list,
            // so the answer follows the logged-on user.
            using (TransportServiceProxy bob = standIn.LogOn("bob", "builder"))
            {
                Assert.Equal(new[] { "viewReports" }, bob.GetUserCapabilities().Capabilities);
            }
        }

        [Fact]
        public void SharedUrlIsAbsoluteAndNamesTheSection()
        {
            TransportResponse shared = proxy.GetSharedURL(Reports.Sales, "ve2");
            // ReturnCode 0 means success. An unknown section such as ve9 gives a non-zero code
            // rather than an exception.
            Assert.Equal(0, shared.ReturnCode);
            // The share URL is absolute: the fixture's Address, then the transport path, then the
            // report GUID, then the section as a query parameter.
            Assert.Equal(standIn.Address + "/sasvisualanalyticstransport/report/" + Reports.SalesGuid + "?section=ve2", shared.ShareUrl);
            Assert.NotEqual(0, proxy.GetSharedURL(Reports.Sales, "ve9").ReturnCode);
        }

        [Fact]
        public void RawRequestsCarryTheSessionOrNone()
        {
            // The static MakeHttpWebRequest sends no session, yet getServerConfig still answers
            // 200 without a logon.
            using (HttpWebResponse raw = TransportServiceAPI.MakeHttpWebRequest(new Uri(standIn.VatUri + "/onebi/getServerConfig")))
            {
                Assert.Equal(HttpStatusCode.OK, raw.StatusCode);
            }
            var services = new Uri(standIn.VatUri + "/onebi/services/getUserCapabilities");
            // The same static call on a services URI fails with a WebException, and the response
            // attached to that exception carries the 401 status.
            WebException ex = Assert.Throws<WebException>(() => TransportServiceAPI.MakeHttpWebRequest(services));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
            // The instance method on the logged-on proxy sends its session, so the same URI
            // succeeds and returns XML that lists the user's capabilities.
            using (HttpWebResponse withSession = proxy.MakeHttpWebRequest(services))
            using (var reader = new StreamReader(withSession.GetResponseStream()))
            {
                Assert.Contains("<capability>comment</capability>", reader.ReadToEnd());
            }
        }
    }
}
