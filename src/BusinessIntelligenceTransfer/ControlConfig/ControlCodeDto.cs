using System.Collections.Generic;

namespace TellaVik.Statistics.ControlConfig
{
    /// <summary>
    /// The control config the BI server answers an upload with, as JSON.
    /// </summary>
    public class ControlCodeDto
    {
        public string ConfigVersion { get; set; }

        /// <summary>
        /// Event categories, track IDs and device models not to upload.
        /// </summary>
        public List<string> Blacklist { get; set; } = new List<string>();
    }
}
