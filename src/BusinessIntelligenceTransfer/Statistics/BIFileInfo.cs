/*
 * Carries one record file's path, plus the serial number, track ID and debug flag that the
 * handlers and the uploader need.
 */
namespace BusinessIntelligenceTransfer.Statistics
{
    public class BIFileInfo
    {
        public string FilePath { get; set; }
        public string ClientSerialNumber { get; set; }
        public string TrackID { get; set; } = "";
        public bool IsDebugBI { get; set; }
    }
}
