/*
 * Process-wide static details of the calling app that every upload reads, so they must be set
 * before the first upload. Tests overwrite them before each case.
 */
namespace BusinessIntelligenceTransfer
{
    public static class BusinessIntelligenceUploader
    {
        /// <summary>
        /// The calling app's device details, set before its first upload.
        /// </summary>
        public static class Context
        {
            /// <summary>
            /// The upload tests give this as a two-character checksum followed by the ID; the
            /// report then carries only the ID.
            /// </summary>
            public static string ClientTrackID { get; set; }
            public static string ClientRandomUUID { get; set; }
            public static string ClientDeviceModel { get; set; }
            public static string ClientDeviceProductType { get; set; }
            public static string ClientCallerAppName { get; set; }
            public static string ClientManufacturingDate { get; set; }
            public static string CheckCode { get; set; }
            public static int TrackSerialCount { get; set; }
        }
    }
}
