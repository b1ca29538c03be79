/*
 * Protobuf contract for the events that share one CallerOSVersion; the set also serves as its own
 * dictionary key. Equality and hash look only at CallerOSVersion, so adding or removing events
 * never moves a set inside a dictionary, and two null versions are equal.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace BusinessIntelligence.ProtoBuf
{
    /// <summary>
    /// The events recorded under one caller setting; sets are equal by that setting.
    /// </summary>
    [ProtoContract]
    public class BITrackingEventConfigSet
    {
        public BITrackingEventConfigSet() { }

        /// <summary>
        /// Only CallerOSVersion is copied; the events list is used as passed, not copied.
        /// </summary>
        public BITrackingEventConfigSet(BITrackingEventConfigSet set, List<BITrackingEventDataSet> events)
        {
            CallerOSVersion = set.CallerOSVersion;
            Client_Events = events;
        }

        [ProtoMember(1)]
        public string CallerOSVersion { get; set; }
        [ProtoMember(2)]
        public List<BITrackingEventDataSet> Client_Events { get; set; } = new List<BITrackingEventDataSet>();

        public override bool Equals(object obj)
        {
            return obj is BITrackingEventConfigSet other && CallerOSVersion == other.CallerOSVersion;
        }

        public override int GetHashCode()
        {
            return CallerOSVersion?.GetHashCode() ?? 0;
        }
    }
}
