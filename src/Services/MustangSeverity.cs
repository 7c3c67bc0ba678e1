namespace tab2bill.Services
{
    /// <summary>
    /// Schwere eines einzelnen Mustang-Validierungsbefunds.
    /// </summary>
    public enum MustangSeverity
    {
        /// <summary>
        /// Error is first, so it is the default severity value.
        /// </summary>
        Error,
        Warning,
        Notice
    }
}
