namespace Logic.POSTerminal
{
    /// <summary>
    /// The numeric values are part of the exchange contract and must not be renumbered.
    /// </summary>
    public enum DocumentRequestType
    {
        /// <summary>
        /// Check if current fiscal document can be requested. This type is used for network availability checking.
        /// </summary>
        Availability = 0,

        /// <summary>
        /// Fiscal document in original format.
        /// </summary>
        OriginalXml = 1,

        /// <summary>
        /// Fiscal document signed by server certificate.
        /// </summary>
        SignedByServerXml = 2,

        /// <summary>
        /// Standardized cheque or shift report.
        /// </summary>
        Visualization = 3,

        /// <summary>
        /// Fiscal document signed by POS operator certificate.
        /// </summary>
        SignedBySenderXml = 4,
    }
}
