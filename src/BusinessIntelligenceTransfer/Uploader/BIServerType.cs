namespace BusinessIntelligenceTransfer.Uploader
{
    /// <summary>
    /// Selects which analytics server receives uploads; WorldWide is zero and so the default.
    /// </summary>
    enum BIServerType
    {
        WorldWide, /* All region regular server */
        China /* China region */
    }
}
