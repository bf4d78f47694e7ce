/*
 * Holds the tag names used to build and read VAT transport XML as compile-time string constants on
 * an internal class, so only code in the same assembly can use them. Each C# name maps to a
 * lowercase value, and a few values differ from their names, so callers should always use the
 * constant rather than retype the text. Nothing here keeps state or needs calls in any order.
 */
using System;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// The list of XML tag names used to request and parse VAT Transport access to objects.
    /// The names are declared as constants to avoid problems with typos when specifying names to XML classes.
    /// </summary>
    class xmlTags
    {
        internal const String allowGuest = "allowguest";
        internal const String author = "author";
        internal const String attachmentinfo = "attachmentinfo";
        internal const String attachmentinfos = "attachmentinfos";
        /// <summary>
        /// The value is "bannermessage", longer than the constant's name, so a search for the
        /// literal "banner" will not find its uses.
        /// </summary>
        internal const String banner = "bannermessage";
        /// <summary>
        /// Several names come in singular and plural pairs that differ only by a trailing "s", such
        /// as cachedreport and cachedreports here, so the wrong one of a pair is easy to pick.
        /// </summary>
        internal const String cachedreport = "cachedreport";
        internal const String cachedreports = "cachedreports";
        internal const String cacheKey = "cachekey";
        internal const String capabilities = "capabilities";
        internal const String capability = "capability";
        internal const String checkReport = "checkreport";
        /// <summary>
        /// These comment names do not match their values: commentProxy is "comments",
        /// commentResponse is "comment" and commentThreads is "threads".
        /// </summary>
        internal const String commentProxy = "comments";
        internal const String commentResponse = "comment";
        internal const String commentThreads = "threads";
        internal const String commentTree = "commenttree";
        /// <summary>
        /// commentTreeUserAdmin holds only "useradmin", with no "commenttree" prefix.
        /// </summary>
        internal const String commentTreeUserAdmin = "useradmin";
        internal const String comparisonEpsilon = "comparisonepsilon";


        internal const String createdOn = "createdon";
        internal const String created = "created";
        internal const String createdBy = "createdby";

        internal const String dataLevel = "datalevel";
        internal const String date = "date";
        internal const String description = "description";
        internal const String displayName = "displayname";
        /// <summary>
        /// deviceID holds "duid", and duids below is its plural.
        /// </summary>
        internal const String deviceID = "duid";
        internal const String docType = "doctype";
        internal const String duids = "duids";

        internal const String elementID = "elementid";

        internal const String folderMetadata = "foldermetadata";
        internal const String folderMetadatas = "foldermetadatas";
        /// <summary>
        /// folderType and type at the end of the class both hold "type", so a lookup with either
        /// constant matches the same tag.
        /// </summary>
        internal const String folderType = "type";

        /// <summary>
        /// XML names are case-sensitive, so GUID and Id keep lowercase values even though the C#
        /// names are capitalized; changing a value's case changes which tag matches.
        /// </summary>
        internal const String GUID = "guid";

        internal const String Id = "id";
        internal const String interactiveData = "interactivedata";

        internal const String keyword = "keyword";
        internal const String keywords = "keywords";

        internal const String lastModified = "lastmodified";
        /// <summary>
        /// lastModifiedBy holds "modifiedby", without the "last" prefix that lastModified keeps.
        /// </summary>
        internal const String lastModifiedBy = "modifiedby";

        /// <summary>
        /// logo holds "logourl", not "logo".
        /// </summary>
        internal const String logo = "logourl";

        internal const String matchingFields = "matchingfields";
        internal const String message = "message";

        internal const String objectId = "objectid";
        internal const String objecttype = "objecttype";

        internal const String parentID = "parentid";
        internal const String passcodeAttempts = "passcodeattempts";
        internal const String passcodeTimeout = "passcodetimeout";
        internal const String printReport = "printreport";
        internal const String priority = "priority";

        internal const String reason = "reason";
        internal const String regenerateDocument = "regeneratedocument";
        internal const String regeneratePackage = "regeneratepackage";
        internal const String reportMetadata = "reportmetadata";
        internal const String reportMetadatas = "reportmetadatas";
        internal const String retiredOn = "retiredon";
        internal const String returncode = "returncode";

        internal const String searchAvailable = "searchavailable";
        /// <summary>
        /// The plural searchMetadatas comes before its singular here; the order of declarations has
        /// no effect on the values.
        /// </summary>
        internal const String searchMetadatas = "searchmetadatas";
        internal const String searchMetadata = "searchmetadata";
        internal const String serverFile = "serverfile";
        internal const String shareUrl = "shareurl";
        internal const String shortName = "shortname";
        internal const String size = "size";
        internal const String storageLocation = "storagelocation";
        internal const String subject = "subject";

        internal const String supportedTypes = "supportedtypes";
        internal const String supportsReportLevelComments = "supportsreportlevelcomments";
        internal const String supportsObjectLevelComments = "supportsobjectlevelcomments";

        internal const String text = "text";
        internal const String title = "title";
        internal const String thumbnail = "thumbnail";
        internal const String token = "token";
        internal const String totalSize = "totalsize";
        internal const String transportServicesVersion = "transportservicesversion";

        internal const String userDisplayName = "userdisplayname";
        internal const String url = "url";
        internal const String urls = "urls";
        internal const String usageVersion = "usageversion";

        /// <summary>
        /// This last group sits outside the alphabetical grouping above, so check here before
        /// adding a name that may already exist.
        /// </summary>
        internal const String content = "content";
        internal const String contentKey = "contentkey";
        internal const String name = "name";
        internal const String type = "type";
        internal const String label = "label";
    }
}
