/*
 * Protobuf contract for one event. The JSON records are read into it case-insensitively, and GUID
 * is filled afterwards from the database row (null for file lines).
 */
using BusinessIntelligence.Collection;
using ProtoBuf;

namespace BusinessIntelligence.ProtoBuf
{
    /// <summary>
    /// One tracked event of a record.
    /// </summary>
    [ProtoContract]
    public class BITrackingEventDataSet
    {
        [ProtoMember(1)]
        public string GUID { get; set; }
        [ProtoMember(2)]
        public string EventCategory { get; set; }
        [ProtoMember(3)]
        public int EventAction { get; set; }
        [ProtoMember(4)]
        public int EventPage { get; set; }
        [ProtoMember(5)]
        public BI_SUBJECTS EventSubject { get; set; }
    }
}
