using System;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// Struct to capture essential metadata about the types of content reports this VAT site supports.
    /// </summary>
    public struct Supportedtypes
    {
        /// <summary>
        /// Holds one entry read from the server's supported types list, keyed by name.
        /// </summary>
        public string name;
        /// <summary>
        /// Being a struct, both flags default to false whenever the server leaves them out.
        /// </summary>
        public Boolean supportsReportLevelComments;
        public Boolean supportsObjectLevelComments;
    }
}
