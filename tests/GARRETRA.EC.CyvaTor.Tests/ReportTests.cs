/*
 * Tests report retrieval through TransportServiceProxy. It covers GetReport writing the cached
 * report and its response file, waiting for generation on servers above version 6.2 and the
 * immediate answer of a 6.2 server, and generation failure as a TransportException. It also covers
 * saving a report file, requerying interactive data, thumbnails and the stored-process web app
 * address. Each test instance has its own session and its own folder under the temp path, named by
 * a new GUID. Dispose logs off and deletes that folder with everything in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class ReportTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly StandIn standIn;
        private readonly TransportServiceProxy proxy;
        /// <summary>
        /// The "N" format gives a GUID without hyphens, so each instance's files land in a folder
        /// no other instance uses.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ReportTests(StandIn standIn)
        {
            this.standIn = standIn;
            proxy = standIn.LogOn();
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            proxy.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GetReportWaitsThroughTheGenerationAboveVersion62()
        {
            ReportResponse rr = proxy.GetReportResponse(Reports.Sales);
            CachedReport cr;
            // GetReport takes the ReportResponse fetched first plus a data level. The test expects
            // it to return with report.xml and data.xml listed and, at baseline, no RequeryUrl.
            CachedReportResponse crr = proxy.GetReport(rr, folder, out cr, TransportServiceProxy.DataLevel.baseline, 120);

            Assert.Equal(0, crr.ReturnCode);
            Assert.Equal("baseline", cr.DataLevel);
            Assert.Equal(new[] { "report.xml", "data.xml" }, cr.Urls.Select(u => u.Name));
            Assert.Null(cr.RequeryUrl);
            Assert.True(File.Exists(Path.Combine(folder, "cachedReportResponse.xml")));

            // The same request without the final argument gives ReturnCode 1 rather than 0 or an
            // exception. The report's CachedReports then include a baseline entry.
            Assert.Equal(1, proxy.GetReport(rr, folder, out cr, TransportServiceProxy.DataLevel.baseline).ReturnCode);
            Assert.Contains("baseline", proxy.GetReportResponse(Reports.Sales).ReportMetadata.CachedReports.Select(c => c.DataLevel));
        }

        [Fact]
        public void Version62AnswersAtOnce()
        {
            // A second server is started with its own settings; at version 6.2 GetReport answers
            // at once with only report.xml and writes reportmetadata.xml into the folder.
            using (var old = new StandIn("--Version=6.2", "--GenerationSeconds=30"))
            using (TransportServiceProxy oldProxy = old.LogOn())
            {
                CachedReport cr;
                CachedReportResponse crr = oldProxy.GetReport(Reports.Churn, folder, out cr, TransportServiceProxy.DataLevel.nodata);
                Assert.Equal(0, crr.ReturnCode);
                Assert.Equal("nodata", cr.DataLevel);
                Assert.Equal("report.xml", cr.Urls.Single().Name);
                Assert.True(File.Exists(Path.Combine(folder, "reportmetadata.xml")));

                // The current culture is switched to a comma decimal separator and a
                // no-break-space group separator, and the 6.2 request must still succeed. The
                // culture is restored in finally because CurrentCulture stays set on the thread
                // and would otherwise leak into later code.
                CultureInfo culture = CultureInfo.CurrentCulture;
                var commaDecimal = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                commaDecimal.NumberFormat.NumberDecimalSeparator = ",";
                commaDecimal.NumberFormat.NumberGroupSeparator = "\u00A0";
                CultureInfo.CurrentCulture = commaDecimal;
                try
                {
                    Assert.Equal(0, oldProxy.GetReport(Reports.Sales, folder, out cr, TransportServiceProxy.DataLevel.nodata).ReturnCode);
                    Assert.Equal("report.xml", cr.Urls.Single().Name);
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void ReportThatCannotBeGeneratedThrows()
        {
            CachedReport cr;
            // A report that cannot be generated throws TransportException. The exception carries
            // the server's reason as its message and the full response with ReturnCode 2.
            TransportException ex = Assert.Throws<TransportException>(
                () => proxy.GetReport(Reports.Draft, folder, out cr, TransportServiceProxy.DataLevel.baseline));
            Assert.Equal("The report has no visual element to generate", ex.Message);
            Assert.Equal(2, ex.TransportResponse.ReturnCode);
        }

        [Fact]
        public void ReportFileIsSaved()
        {
            CachedReport cr;
            proxy.GetReport(Reports.Churn, folder, out cr, TransportServiceProxy.DataLevel.nodata);
            BirdReportUrl file = cr.Urls.Single();
            // GetReportFile downloads the URL and records the saved path in LocallySaveFilePath,
            // here the folder joined with the URL's Name.
            Assert.True(proxy.GetReportFile(file, folder));
            Assert.Equal(Path.Combine(folder, "report.xml"), file.LocallySaveFilePath);
            XElement report = XElement.Load(file.LocallySaveFilePath);
            Assert.Equal("Churn by Month", (string)report.Element("element").Attribute("label"));
        }

        [Fact]
        public void InteractiveDataIsRequeried()
        {
            CachedReport cr;
            // Without a data level, GetReport yields interactive data plus a RequeryUrl for
            // GetData.
            proxy.GetReport(Reports.Sales, folder, out cr);
            Assert.Equal("interactive", cr.DataLevel);

            // One GetData call carries four requests, and their answers return as child elements
            // in request order. Filtering on Region=East leaves one row with Revenue 1200.
            // Brushing Quarter=Q2 marks only the second row with brushed="true". The same filter
            // at baseline still gives four rows. The unknown element gets an answer with
            // returncode 2 without failing the other answers.
            var filtered = new QueryRequestElement("Revenue by Region", QueryRequestElement.EnumDataLevel.interactive);
            filtered.AddExpression(QueryExpressionType.filter, "Region=East");
            var brushed = new QueryRequestElement("Units by Quarter", QueryRequestElement.EnumDataLevel.interactive);
            brushed.AddExpression(QueryExpressionType.brush, "Quarter=Q2");
            brushed.AddExpression(QueryExpressionType.steps, "2");
            var baseline = new QueryRequestElement("Revenue by Region", QueryRequestElement.EnumDataLevel.baseline);
            baseline.AddExpression(QueryExpressionType.filter, "Region=East");
            var unknown = new QueryRequestElement("Nothing", QueryRequestElement.EnumDataLevel.interactive);

            XElement[] answers = proxy.GetData(cr.RequeryUrl, new List<QueryRequestElement> { filtered, brushed, baseline, unknown }).Elements().ToArray();
            Assert.Equal("1200", (string)answers[0].Elements("row").Single().Attribute("Revenue"));
            Assert.Equal(new[] { null, "true" }, answers[1].Elements("row").Select(r => (string)r.Attribute("brushed")));
            Assert.Equal(4, answers[2].Elements("row").Count());
            Assert.Equal("2", (string)answers[3].Attribute("returncode"));
        }

        [Fact]
        public void ThumbnailIsAPng()
        {
            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
            ReportResponse rr = proxy.GetReportResponse(Reports.Sales);
            // GetThumbnail accepts a ReportResponse, a storage location or ReportMetadata; the
            // first four bytes of each stream must equal the signature array.
            Assert.Equal(signature, proxy.GetThumbnail(rr).ToArray().Take(4));
            Assert.Equal(signature, proxy.GetThumbnail(Reports.Churn).ToArray().Take(4));
            Assert.Equal(signature, proxy.GetThumbnail(rr.ReportMetadata).ToArray().Take(4));
        }

        [Fact]
        public void StoredProcessWebAppUrlIsTheRedirectsLocation()
        {
            // The expected address is on localhost:8080, not the StandIn server's own port, so the
            // value comes from the server's answer rather than from the request URL.
            Assert.Equal("http://localhost:8080/storedprocesswebapp", proxy.GetSTPWebAppUrl(new Uri(standIn.VatUri + "/storedprocess")));
        }
    }
}
