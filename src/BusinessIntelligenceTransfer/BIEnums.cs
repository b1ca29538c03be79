namespace BusinessIntelligenceTransfer
{
    /// <summary>
    /// Direction of data flow; values are implicit, so inserting a member would shift Out.
    /// </summary>
    public enum BIInAndOut
    {
        In,
        Out
    }

    /// <summary>
    /// Implicit values from zero; new statuses belong at the end to keep existing numbers stable.
    /// </summary>
    public enum BIUploadStatus
    {
        Success, /* Upload success */
        Fail, /* Upload failed */
        PathFail, /* Get file path failed. */
        NoRecords, /* No data in BI file. */
        SendFail, /* Failed to send. */
    }
}
