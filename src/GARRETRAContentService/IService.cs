using System;
using System.Linq;
using System.ServiceModel;

namespace GARRETRA.EC.CyvaTor.GARRETRAContentService
{
    /// <summary>
    /// Interface of GarretraContentService. This Service the "Main" Service Entry into GARRETRA Content
    /// </summary>
    [ServiceContract(ConfigurationName = "GARRETRAContentService.IService")]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface IService
    {
        /// <summary>
        /// Parses path into seperate items.
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <param name="path">garretra path to parse</param>
        /// <returns>A array of objects, copies of input.</returns>
        [OperationContract(Action = "http://tempuri.org/IService/ParsePath", ReplyAction = "http://tempuri.org/IService/ParsePathResponse")]
        String[] ParsePath(out String errorMessage, String path);

        /// <summary>
        /// Gets the given {Folder Path}'s Metadata.
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <param name="connectionInfo">details of garretra connection</param>
        /// <param name="path">garretra path for which we want the folder's metadata</param>
        /// <param name="filter">filters the response</param>
        /// <returns>FolderInfo object. Contains information about given garretra path</returns>
        [OperationContract(Action = "http://tempuri.org/IService/GetFolderInfo", ReplyAction = "http://tempuri.org/IService/GetFolderInfoResponse")]
        FolderInfo GetFolderInfo(out String errorMessage, ConnectionInfo connectionInfo, String path, FolderInfo.FileTypes filter);

        /// <summary>
        /// returns the complete uri for the software component endpoint
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <param name="connectionInfo">details of garretra connection</param>
        /// <param name="component">name of the software component</param>
        /// <returns>uri for the software component endpoint</returns>
        [OperationContract(Action = "http://tempuri.org/IService/GetSoftwareComponentURI", ReplyAction = "http://tempuri.org/IService/GetSoftwareComponentURIResponse")]
        String GetSoftwareComponentURI(out String errorMessage, ConnectionInfo connectionInfo, String component);

        /// <summary>
        /// returns the only the name of the software component endpoint
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <param name="connectionInfo">Details of GARRETRA connection</param>
        /// <param name="directive">comma delimited list of components to search for</param>
        /// <param name="minVer">minimum required version for each component</param>
        /// <returns>name of the software component endpoint</returns>
        [OperationContract(Action = "http://tempuri.org/IService/GetSoftwareComponentName", ReplyAction = "http://tempuri.org/IService/GetSoftwareComponentNameResponse")]
        String GetSoftwareComponentName(out String errorMessage, ConnectionInfo connectionInfo, String directive, String minVer);

        /// <summary>
        /// returns the complete uri for the software component endpoint
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <param name="connectionInfo">Details of garretra connection</param>
        /// <param name="directive">comma delimited list of components to search for</param>
        /// <param name="minVer">minimum required version for each component</param>
        /// <returns>uri for the software component endpoint</returns>
        [OperationContract(Action = "http://tempuri.org/IService/GetSoftwareComponentURIMinVer", ReplyAction = "http://tempuri.org/IService/GetSoftwareComponentURIMinVerResponse")]
        String GetSoftwareComponentURIMinVer(out String errorMessage, ConnectionInfo connectionInfo, String directive, String minVer);

        /// <summary>
        /// Gets the one time password.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="connectionInfo">The connection info.</param>
        /// <returns>A one time password or null.</returns>
        [OperationContract(Action = "http://tempuri.org/IService/GetOneTimePassword", ReplyAction = "http://tempuri.org/IService/GetOneTimePasswordResponse")]
        String GetOneTimePassword(out String errorMessage, ref ConnectionInfo connectionInfo);
     
        /// <summary>
        /// Test the connection to VisualAnalyitics.
        /// </summary>
        /// <param name="connectionInfo">The connection info.</param>
        /// <returns>True if success, false if fail.</returns>
        [OperationContract(Action = "http://tempuri.org/IService/TestConnection", ReplyAction = "http://tempuri.org/IService/TestConnectionResponse")]
        Boolean TestConnection(ConnectionInfo connectionInfo);

        /// <summary>
        /// Confirms the object exists.
        /// </summary>
        /// <param name="errorMessage">error message from visual analytics if anything occurs</param>
        /// <param name="connectionInfo">Connection information including password</param>
        /// <param name="fullPath">full path of the object</param>
        /// <param name="type">type of the object</param>
        /// <returns>bool representing if the object exists</returns>
        [OperationContract(Action = "http://tempuri.org/IService/ConfirmObjectExists", ReplyAction = "http://tempuri.org/IService/ConfirmObjectExistsResponse")]
        Boolean ConfirmObjectExists(out String errorMessage, ConnectionInfo connectionInfo, String fullPath, FolderInfo.FileTypes type);

        /// <summary>
        /// True if Thumbnail is supported in the GARRETRA Content Service.
        /// </summary>
        /// <param name="errorMessage">A message describing any errors.</param>
        /// <param name="connectionInfo">The connection info.</param>
        /// <returns>True of false.</returns>
        [OperationContract(Action = "http://tempuri.org/IService/ShowThumbnails", ReplyAction = "http://tempuri.org/IService/ShowThumbnailsResponse")]
        Boolean ShowThumbnails(out String errorMessage, ConnectionInfo connectionInfo);

        /// <summary>
        /// Gets the content info.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="connectionInfo">The connection info.</param>
        /// <param name="contentSBIP">The content SBIP.</param>
        /// <param name="fileType">Type of the file.</param>
        /// <returns>The content info.</returns>
        [OperationContract(Action = "http://tempuri.org/IService/GetContentInfo", ReplyAction = "http://tempuri.org/IService/GetContentInfoResponse")]
        ContentInfo GetContentInfo(out String errorMessage, ConnectionInfo connectionInfo, String contentSBIP, FolderInfo.FileTypes fileType);

        /// <summary>
        /// Gets the shared url of an object.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="connectionInfo">The connection info.</param>
        /// <param name="fullSbip">The full SBIP of the object.</param>
        /// <returns>The shared url.</returns>
        [OperationContract(Action = "http://tempuri.org/IService/GetSharedUrl", ReplyAction = "http://tempuri.org/IService/GetSharedUrlResponse")]
        String GetSharedUrl(out String errorMessage, ConnectionInfo connectionInfo, String fullSbip);
    }
}
