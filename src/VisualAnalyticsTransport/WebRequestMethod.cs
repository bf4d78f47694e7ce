namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// Identify the kind of operation performed by a REST request
    /// </summary>
    public enum WebRequestMethod
    {
        /// <summary>
        /// The member names are the HTTP verbs in upper case, so ToString() gives the verb text as
        /// used on the wire.
        /// </summary>
        DELETE, 
        GET, 
        POST, 
        PUT
    }
}
