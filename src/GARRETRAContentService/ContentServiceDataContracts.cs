using System;
using System.Runtime.Serialization;

namespace GARRETRA.EC.CyvaTor.GARRETRAContentService
{
    /// <summary>
    /// Details of a GARRETRA connection, password included, that the Content Service acts under.
    /// </summary>
    [DataContract]
    public class ConnectionInfo
    {
        /// <summary>
        /// The address of the GARRETRA server the connection is to.
        /// </summary>
        [DataMember]
        public String Server { get; set; }

        [DataMember]
        public String UserId { get; set; }

        [DataMember]
        public String Password { get; set; }
    }

    /// <summary>
    /// The metadata of a GARRETRA folder path: the objects it holds, filtered by FileTypes.
    /// </summary>
    [DataContract]
    public class FolderInfo
    {
        /// <summary>
        /// The kinds of content object, used as filter and as an object's type.
        /// </summary>
        public enum FileTypes
        {
            All,
            Folder,
            Report
        }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String Path { get; set; }

        [DataMember]
        public ContentInfo[] Items { get; set; }
    }

    /// <summary>
    /// The metadata of one content object.
    /// </summary>
    [DataContract]
    public class ContentInfo
    {
        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String Path { get; set; }

        [DataMember]
        public FolderInfo.FileTypes Type { get; set; }

        [DataMember]
        public String Description { get; set; }
    }
}
