/*
 * Keeps the latest ControlCodeDto in memory and applies its single Blacklist three ways: to event
 * categories in a grouped payload, and to a track ID or device model before an upload. Until
 * UpdateConfig is called, the default has a null version and an empty blacklist.
 */
using System.Collections.Generic;
using System.Linq;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer;

namespace TellaVik.Statistics.ControlConfig
{
    /// <summary>
    /// Holds the control config last received from the BI server, in memory, and applies it to uploads.
    /// </summary>
    public class ConfigUtils
    {
        private const string _className = "ConfigUtils";

        /// <summary>
        /// JSON that has no Blacklist key keeps this initializer's empty list, so Contains works on
        /// it.
        /// </summary>
        public ControlCodeDto ControlConfig { get; private set; } = new ControlCodeDto();

        public void UpdateConfig(ControlCodeDto controlConfig)
        {
            ControlConfig = controlConfig;
        }

        public string GetConfigFlag()
        {
            return ControlConfig.ConfigVersion;
        }

        public void FilterBlacklist(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload)
        {
            // The loop runs over a copy of the values because removing from a dictionary while
            // enumerating it throws. Sets whose events are all blacklisted are removed, so no
            // empty group is uploaded.
            foreach (var configSet in payload.Values.ToList())
            {
                configSet.Client_Events.RemoveAll(e => ControlConfig.Blacklist.Contains(e.EventCategory));
                if (configSet.Client_Events.Count == 0)
                {
                    payload.Remove(configSet);
                }
            }
        }

        public bool ValidateBIByConfig(string trackId, string model)
        {
            if (ControlConfig.Blacklist.Contains(trackId) || ControlConfig.Blacklist.Contains(model))
            {
                BILog.Log(_className, "[ValidateBIByConfig] Blacklisted TrackID or model: " + trackId + ", " + model, 43, true);
                return false;
            }
            return true;
        }
    }
}
