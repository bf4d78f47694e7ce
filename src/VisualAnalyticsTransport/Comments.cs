/*
 * Handles the comment service: CommentProxy writes an addComment request as an XML string, and the
 * response classes read answers back into Comment and AttachmentHolder objects. Parsing is
 * recursive. CommentTreeResponse hands its threads element to Comment.readComments, and each
 * Comment reads its own attachments and hands its nested threads element back to readComments for
 * its replies. Every parser matches the lower-cased local tag name against xmlTags constants; any
 * other tag goes to TransportResponse.AssertNewXmlTag and is skipped, so the parse continues. URLs
 * in answers pass through Util.createUriStringForPost62VAT with the base URL handed down through
 * each constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// An attachment of a comment. One made by the caller carries Content up with AddComment; one
    /// read from a comment tree carries the Url that GetAttachment downloads it from.
    /// </summary>
    public class AttachmentHolder
    {
        public string Name { get; private set; }

        /// <summary>
        /// Set only by the XML constructor, and only when a url tag is present; null for an
        /// attachment built by the caller.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Set only by the public constructor and null for attachments read from an answer. Such an
        /// attachment cannot be sent with GetAddCommentRequestPayload, because
        /// Convert.ToBase64String throws on a null array.
        /// </summary>
        public byte[] Content { get; private set; }

        /// <summary>
        /// An attachment to send with a new comment.
        /// </summary>
        public AttachmentHolder(string name, byte[] content)
        {
            Name = name;
            Content = content;
        }

        internal AttachmentHolder(XElement xElement, string baseurl)
        {
            // Any field whose tag is missing stays null.
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.name:
                        Name = childElement.Value;
                        break;

                    case xmlTags.url:
                        Url = Util.createUriStringForPost62VAT(childElement.Value, baseurl);
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the attachments of an attachmentinfos element.
        /// </summary>
        internal static List<AttachmentHolder> readAttachments(XElement xElement, string baseurl)
        {
            // An attachmentinfos element with no attachmentinfo children gives an empty list,
            // never null.
            List<AttachmentHolder> results = new List<AttachmentHolder>();
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.attachmentinfo:
                        results.Add(new AttachmentHolder(childElement, baseurl));
                        break;

                    default:
                        // The class name is a literal because this static method has no instance
                        // to call GetType on.
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, "AttachmentHolder");
                        break;
                }
            }
            return results;
        }
    }

    /// <summary>
    /// Builds the requests of the comment service.
    /// </summary>
    internal static class CommentProxy
    {
        /// <summary>
        /// The addComment payload. The report is named by its guid, or by its storage location when
        /// byLocation is set. A threadID or parentThreadID of "0" starts a new thread; a sDUID of
        /// "-1" comments on the whole report. Attachments go with their content in base64.
        /// </summary>
        internal static string GetAddCommentRequestPayload(string guidOrLocation, string commentText, string subject, string threadID,
            string parentThreadID, string sDUID, List<AttachmentHolder> attachmentHolderList, bool byLocation)
        {
            // The request is built by string concatenation, so each value goes through appendTag's
            // escaping; the tag names themselves are inserted as they are.
            StringBuilder sb = new StringBuilder("<?xml version='1.0' encoding='UTF-8'?>");
            sb.AppendFormat("<{0}>", xmlTags.commentProxy);
            // Only one of the two identifier tags is written, chosen by byLocation.
            appendTag(sb, byLocation ? xmlTags.storageLocation : xmlTags.GUID, guidOrLocation);
            // sDUID is written under the deviceID tag.
            appendTag(sb, xmlTags.deviceID, sDUID);
            // threadID and parentThreadID go under the Id and parentID tags, the same tags that
            // Comment reads back from an answer.
            appendTag(sb, xmlTags.Id, threadID);
            appendTag(sb, xmlTags.parentID, parentThreadID);
            appendTag(sb, xmlTags.subject, subject);
            appendTag(sb, xmlTags.text, commentText);
            // A null list leaves out the attachmentinfos element, while an empty list writes an
            // empty one.
            if (attachmentHolderList != null)
            {
                sb.AppendFormat("<{0}>", xmlTags.attachmentinfos);
                foreach (AttachmentHolder ah in attachmentHolderList)
                {
                    sb.AppendFormat("<{0}>", xmlTags.attachmentinfo);
                    appendTag(sb, xmlTags.name, ah.Name);
                    // Each attachment is base64 encoded whole, which adds about a third: a
                    // 3000-byte file becomes 4000 characters in the payload.
                    appendTag(sb, xmlTags.content, Convert.ToBase64String(ah.Content));
                    sb.AppendFormat("</{0}>", xmlTags.attachmentinfo);
                }
                sb.AppendFormat("</{0}>", xmlTags.attachmentinfos);
            }
            sb.AppendFormat("</{0}>", xmlTags.commentProxy);
            return sb.ToString();
        }

        private static void appendTag(StringBuilder sb, string tag, string value)
        {
            // {0} appears twice so that the same tag name opens and closes the element. For tag
            // subject, the result is <subject>, then the escaped value, then </subject>.
            sb.AppendFormat("<{0}>{1}</{0}>", tag, Util.EscapeXML(value));
        }
    }

    /// <summary>
    /// One comment of a comment tree, with the replies made to it.
    /// </summary>
    public class Comment
    {
        public string Id { get; private set; }

        public string ParentId { get; private set; }

        public string Subject { get; private set; }

        public string Text { get; private set; }

        public string Author { get; private set; }

        public DateTime Date { get; private set; }

        public List<AttachmentHolder> Attachments { get; private set; }

        public List<Comment> Replies { get; private set; }

        internal Comment(XElement xElement, string baseurl)
        {
            // The lists start empty and Date starts at DateTime.MinValue, so a comment without
            // those tags still has non-null lists and a date that marks the tag as missing.
            Attachments = new List<AttachmentHolder>();
            Replies = new List<Comment>();
            Date = DateTime.MinValue;

            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.Id:
                        Id = childElement.Value;
                        break;

                    case xmlTags.parentID:
                        ParentId = childElement.Value;
                        break;

                    case xmlTags.subject:
                        Subject = childElement.Value;
                        break;

                    case xmlTags.text:
                        Text = childElement.Value;
                        break;

                    case xmlTags.author:
                        Author = childElement.Value;
                        break;

                    case xmlTags.date:
                        try
                        {
                            // Convert.ToDateTime parses with the current culture. Text it cannot
                            // parse falls back to today's date at midnight, which differs from the
                            // MinValue kept when the tag is absent.
                            Date = Convert.ToDateTime(childElement.Value);
                        }
                        catch
                        {
                            Date = DateTime.Today;
                        }
                        break;

                    case xmlTags.attachmentinfos:
                        // This replaces the initial empty list; if the tag appears twice, the last
                        // one wins.
                        Attachments = AttachmentHolder.readAttachments(childElement, baseurl);
                        break;

                    case xmlTags.commentThreads:
                        // The nested threads element goes back through readComments, which builds
                        // a Comment for each reply, so replies nest as deep as the answer does.
                        Replies = readComments(childElement, baseurl);
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the comments of a threads element, in document order.
        /// </summary>
        internal static List<Comment> readComments(XElement xElement, string baseurl)
        {
            // Each commentResponse child becomes one Comment. A threads element without any gives
            // an empty list.
            List<Comment> results = new List<Comment>();
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.commentResponse:
                        results.Add(new Comment(childElement, baseurl));
                        break;

                    default:
                        TransportResponse.AssertNewXmlTag(childElement.Name.LocalName, "Comment");
                        break;
                }
            }
            return results;
        }
    }

    /// <summary>
    /// The answer of addComment: the comment as the server added it.
    /// </summary>
    public class AddCommentResponse : TransportResponse
    {
        /// <summary>
        /// Null when the answer has no commentResponse element, for example one holding only
        /// message, reason and return code.
        /// </summary>
        public Comment Comment { get; private set; }

        internal AddCommentResponse(XElement xElement, string baseurl) : base(xElement, baseurl)
        {
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.message: case xmlTags.reason:
                    case xmlTags.returncode: break;

                    case xmlTags.commentResponse:
                        Comment = new Comment(childElement, baseurl);
                        break;

                    default:
                        AssertNewXmlTag(childElement.Name.LocalName, GetType().ToString());
                        break;
                }
            }
        }
    }

    /// <summary>
    /// The comments of a report or of one of its visual elements: the threads, each a comment with
    /// its replies.
    /// </summary>
    public class CommentTreeResponse : TransportResponse
    {
        /// <summary>
        /// Never null: empty when the answer has no comment tree.
        /// </summary>
        public List<Comment> Threads { get; private set; }

        internal CommentTreeResponse(XElement xElement, string baseurl) : base(xElement, baseurl)
        {
            // Set before parsing, so the list is empty rather than null when the commentTree or
            // its threads element is missing.
            Threads = new List<Comment>();
            foreach (var childElement in xElement.Elements())
            {
                switch (childElement.Name.LocalName.ToLower())
                {
                    case xmlTags.message: case xmlTags.reason:
                    case xmlTags.returncode: break;

                    case xmlTags.commentTree:
                        foreach (var treeElement in childElement.Elements())
                        {
                            switch (treeElement.Name.LocalName.ToLower())
                            {
                                case xmlTags.commentThreads:
                                    // Only a threads element directly under commentTree is read; a
                                    // second one would replace the first.
                                    Threads = Comment.readComments(treeElement, baseurl);
                                    break;

                                default:
                                    AssertNewXmlTag(treeElement.Name.LocalName, GetType().ToString());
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
