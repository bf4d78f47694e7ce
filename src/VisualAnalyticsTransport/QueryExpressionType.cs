namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// Query expression types.
    /// </summary>
    public enum QueryExpressionType
    {
        /// <summary>
        /// The member names are lower case, so their ToString() text is lower case as well.
        /// </summary>
        filter,
        brush,
        steps

    } // end QueryExpressionType type
}
