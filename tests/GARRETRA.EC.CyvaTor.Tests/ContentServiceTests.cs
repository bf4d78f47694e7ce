/*
 * Calls the content service over WCF, through a ChannelFactory<IService> with BasicHttpBinding
 * aimed at the fixture's Address plus StandInHost.ContentServicePath. Each operation returns an
 * error message through an out parameter, captured in the shared errorMessage field. Most
 * operations also take a ConnectionInfo holding a server, user id and password, and on failure
 * they return null or false and set errorMessage. The tests cover path parsing, folder listings
 * filtered by FolderInfo.FileTypes, credential checks, existence and content lookups, shared URLs,
 * software component lookup by name list and minimum version, and one-time passwords. The channel
 * and factory are created for each test and aborted in Dispose.
 */
using System;
using System.Linq;
using System.ServiceModel;
using GARRETRA.EC.CyvaTor.GARRETRAContentService;
using StandInServer;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class ContentServiceTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly StandIn standIn;
        private readonly ChannelFactory<IService> factory;
        private readonly IService service;
        private readonly ConnectionInfo alice;
        /// <summary>
        /// This is the out target for every call. Each assertion on it reads the value set by the
        /// call just before.
        /// </summary>
        private string errorMessage;

        public ContentServiceTests(StandIn standIn)
        {
            this.standIn = standIn;
            // A new factory and channel are built for each test, since xUnit constructs the class
            // once per test.
            factory = new ChannelFactory<IService>(new BasicHttpBinding(), new EndpointAddress(standIn.Address + StandInHost.ContentServicePath));
            service = factory.CreateChannel();
            alice = new ConnectionInfo { Server = standIn.VatUri, UserId = "alice", Password = "wonderland" };
        }

        /// <summary>
        /// Abort shuts the channel and the factory down immediately, without a graceful close, and
        /// unlike Close it does not throw on a faulted channel.
        /// </summary>
        public void Dispose()
        {
            ((IClientChannel)service).Abort();
            factory.Abort();
        }

        [Fact]
        public void PathIsParsedIntoItems()
        {
            // ParsePath splits a location into the display names of its folders and item. An empty
            // path returns an empty array and sets the error message.
            Assert.Equal(new[] { "Shared Data", "Sales", "Sales Overview" }, service.ParsePath(out errorMessage, Reports.Sales));
            Assert.Null(errorMessage);
            Assert.Empty(service.ParsePath(out errorMessage, ""));
            Assert.Equal("The path is empty", errorMessage);
        }

        [Fact]
        public void FolderInfoIsFilteredByFileType()
        {
            // Paths may be slash-separated or in SBIP form. FileTypes.All returns both folders and
            // reports, while FileTypes.Report keeps only the reports.
            FolderInfo shared = service.GetFolderInfo(out errorMessage, alice, "/Shared Data", FolderInfo.FileTypes.All);
            Assert.Equal("Shared Data", shared.Name);
            Assert.Equal(new[] { FolderInfo.FileTypes.Folder, FolderInfo.FileTypes.Report }, shared.Items.Select(i => i.Type));

            FolderInfo reports = service.GetFolderInfo(out errorMessage, alice, "SBIP://METASERVER/Shared Data/Sales(Folder)", FolderInfo.FileTypes.Report);
            Assert.Equal(new[] { Reports.Sales, Reports.Churn }, reports.Items.Select(i => i.Path));

            // A missing folder returns null, and errorMessage names the path.
            Assert.Null(service.GetFolderInfo(out errorMessage, alice, "/Nowhere", FolderInfo.FileTypes.All));
            Assert.Equal("Folder not found: /Nowhere", errorMessage);
        }

        [Fact]
        public void ConnectionTestChecksThePassword()
        {
            Assert.True(service.TestConnection(alice));
            // A wrong password makes TestConnection return false. Other calls given the same
            // credentials return null with the credential error.
            Assert.False(service.TestConnection(new ConnectionInfo { UserId = "alice", Password = "wrong" }));
            Assert.Null(service.GetFolderInfo(out errorMessage, new ConnectionInfo { UserId = "alice", Password = "wrong" }, "/", FolderInfo.FileTypes.All));
            Assert.Equal("Invalid user id or password", errorMessage);
        }

        [Fact]
        public void ObjectExistenceDependsOnTheType()
        {
            // The type argument takes part in the match: the Sales report exists as Report and the
            // Sales folder exists under All, but the report location does not match Folder.
            Assert.True(service.ConfirmObjectExists(out errorMessage, alice, Reports.Sales, FolderInfo.FileTypes.Report));
            Assert.True(service.ConfirmObjectExists(out errorMessage, alice, "/Shared Data/Sales", FolderInfo.FileTypes.All));
            Assert.False(service.ConfirmObjectExists(out errorMessage, alice, Reports.Sales, FolderInfo.FileTypes.Folder));
            Assert.False(service.ConfirmObjectExists(out errorMessage, alice, "/Nowhere", FolderInfo.FileTypes.All));
        }

        [Fact]
        public void ContentInfoAndSharedUrlOfAReport()
        {
            ContentInfo info = service.GetContentInfo(out errorMessage, alice, Reports.Churn, FolderInfo.FileTypes.Report);
            Assert.Equal("Customer Churn", info.Name);
            Assert.Equal("Customers lost per month", info.Description);
            // Asking for the report as a Folder counts as not found, and the message carries the
            // location.
            Assert.Null(service.GetContentInfo(out errorMessage, alice, Reports.Churn, FolderInfo.FileTypes.Folder));
            Assert.Equal("Content not found: " + Reports.Churn, errorMessage);

            // GetSharedUrl is VatUri, then /report/, then the report GUID. Unlike the proxy's
            // GetSharedURL, it has no section query.
            Assert.Equal(standIn.VatUri + "/report/" + Reports.SalesGuid, service.GetSharedUrl(out errorMessage, alice, Reports.Sales));
            Assert.True(service.ShowThumbnails(out errorMessage, alice));
        }

        [Fact]
        public void SoftwareComponentsAreFoundByNameAndVersion()
        {
            // With no version, the name resolves to the legacy viewer URI; with minimum version
            // 7.0 it resolves to the newer one. The name argument is a comma list in which unknown
            // names are skipped, and a space after a comma is accepted.
            Assert.Equal("http://localhost:8080/reportviewer-legacy", service.GetSoftwareComponentURI(out errorMessage, alice, "ReportViewer"));
            Assert.Equal("http://localhost:8080/reportviewer", service.GetSoftwareComponentURIMinVer(out errorMessage, alice, "Missing,ReportViewer", "7.0"));
            Assert.Equal("DataExplorer", service.GetSoftwareComponentName(out errorMessage, alice, "Missing, DataExplorer", "6.5"));
            // DataExplorer is found at 6.5 but not at 7.5. That request returns null, with both
            // the name and the version in the message.
            Assert.Null(service.GetSoftwareComponentURIMinVer(out errorMessage, alice, "DataExplorer", "7.5"));
            Assert.Equal("No software component found for DataExplorer at version 7.5", errorMessage);
        }

        [Fact]
        public void OneTimePasswordComesBackWithTheConnection()
        {
            ConnectionInfo connection = alice;
            // Over WCF a ref argument comes back deserialized, so connection now points to a new
            // object while the alice field keeps its original reference. The password is checked
            // by its length of 12 only.
            string password = service.GetOneTimePassword(out errorMessage, ref connection);
            Assert.Equal(12, password.Length);
            Assert.NotSame(alice, connection);
            Assert.Equal("alice", connection.UserId);

            var wrong = new ConnectionInfo { UserId = "bob", Password = "wrong" };
            // Bad credentials give a null password and the credential error message.
            Assert.Null(service.GetOneTimePassword(out errorMessage, ref wrong));
            Assert.Equal("Invalid user id or password", errorMessage);
        }
    }
}
