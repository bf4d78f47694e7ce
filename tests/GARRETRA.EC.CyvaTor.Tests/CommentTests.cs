/*
 * Tests adding and reading report comments through TransportServiceProxy against the shared
 * StandIn fixture. It covers adding by report GUID or by location, with subjects, attachments and
 * nested replies, reading threads three ways, and the return codes for a missing report. One
 * fixture serves every test in the class, so comments persist from test to test. Each test writes
 * to its own report or visual element, which lets Assert.Single on a thread list hold in any run
 * order. Each test also gets a fresh logged-on proxy that is disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class CommentTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly TransportServiceProxy proxy;

        public CommentTests(StandIn standIn)
        {
            proxy = standIn.LogOn();
        }

        public void Dispose()
        {
            proxy.Dispose();
        }

        [Fact]
        public void CommentWithAttachmentIsReadByGuidAndByLocation()
        {
            // Both the attachment text and the comment text contain &, < and >. The equality
            // checks below therefore show these characters survive the round trip unchanged.
            byte[] bytes = Encoding.UTF8.GetBytes("East & West <figures>");
            AddCommentResponse added = proxy.AddComment(Reports.SalesGuid, "Look at <East> & West", subject: "Regions",
                attachmentHolderList: new List<AttachmentHolder> { new AttachmentHolder("figures.txt", bytes) });
            Assert.Equal(0, added.ReturnCode);
            Assert.Equal("Look at <East> & West", added.Comment.Text);
            // Author is never passed by the caller; the service fills it in from the session.
            Assert.Equal("Alice Liddell", added.Comment.Author);

            // The same thread is looked up by GUID, by location and from a ReportResponse. All
            // three must resolve to the same report and return the comment just added.
            Comment byGuid = Assert.Single(proxy.GetComments(Reports.SalesGuid).Threads);
            Comment byLocation = Assert.Single(proxy.GetComments(location: Reports.Sales).Threads);
            Comment byResponse = Assert.Single(proxy.GetComments(proxy.GetReportResponse(Reports.Sales)).Threads);
            Assert.Equal(added.Comment.Id, byGuid.Id);
            Assert.Equal(byGuid.Id, byLocation.Id);
            Assert.Equal(byGuid.Id, byResponse.Id);
            Assert.Equal("Regions", byLocation.Subject);
            // Date is only checked to be within a minute of local now, since the service stamps it
            // when the comment is added.
            Assert.True(DateTime.Now - byGuid.Date < TimeSpan.FromMinutes(1));

            AttachmentHolder attachment = Assert.Single(byGuid.Attachments);
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // GetAttachment writes the attachment into the given folder under its file name and
            // returns true here. The bytes read back must match the ones uploaded exactly.
            Assert.True(proxy.GetAttachment(attachment, folder));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "figures.txt")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReplyLandsUnderItsParent()
        {
            // After the text, AddCommentByLocation takes the thread's root id and then the parent
            // id. A direct reply passes the root id for both.
            AddCommentResponse first = proxy.AddCommentByLocation(Reports.Churn, "Churn is down");
            AddCommentResponse reply = proxy.AddCommentByLocation(Reports.Churn, "Agreed", first.Comment.Id, first.Comment.Id);
            AddCommentResponse replyToReply = proxy.AddCommentByLocation(Reports.Churn, "Me too", first.Comment.Id, reply.Comment.Id);

            // There is only one top-level thread, because replies nest under Replies rather than
            // appearing as threads. The reply to the reply sits one level deeper.
            Comment thread = Assert.Single(proxy.GetComments(location: Reports.Churn).Threads);
            Comment answer = Assert.Single(thread.Replies);
            Assert.Equal("Agreed", answer.Text);
            Assert.Equal(first.Comment.Id, answer.ParentId);
            Assert.Equal(replyToReply.Comment.Id, Assert.Single(answer.Replies).Id);

            // A parent id that matches no comment gives a non-zero ReturnCode rather than an
            // exception.
            Assert.NotEqual(0, proxy.AddCommentByLocation(Reports.Churn, "Lost", "0", "9999").ReturnCode);
        }

        [Fact]
        public void CommentOnAVisualElementStaysApart()
        {
            // sDUID ties the comment to visual element ve2. Reads made without an element id, or
            // with ve1, must not see it.
            proxy.AddComment(Reports.SalesGuid, "About units", sDUID: "ve2");
            Comment onElement = Assert.Single(proxy.GetComments(Reports.SalesGuid, "ve2").Threads);
            Assert.Equal("About units", onElement.Text);
            Assert.DoesNotContain(proxy.GetComments(Reports.SalesGuid).Threads, c => c.Text == "About units");
            Assert.Empty(proxy.GetComments(Reports.SalesGuid, "ve1").Threads);
        }

        [Fact]
        public void CommentOnAMissingReportFails()
        {
            AddCommentResponse added = proxy.AddCommentByLocation("SBIP://METASERVER/Nowhere(Report)", "Hello");
            // The missing-report result is ReturnCode 2 with the message "Report not found".
            // GetComments reports the same code for that location.
            Assert.Equal(2, added.ReturnCode);
            Assert.Equal("Report not found", added.Message);
            Assert.Equal(2, proxy.GetComments(location: "SBIP://METASERVER/Nowhere(Report)").ReturnCode);
        }
    }
}
