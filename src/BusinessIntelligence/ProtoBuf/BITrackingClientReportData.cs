/*
 * Protobuf contract for the report of one upload. It travels base64-encoded in the Package of
 * BITrackingClientEncryptedData, and the BI server stub decodes it from there. Fields on the wire
 * are identified by the ProtoMember numbers, not by the property names, so changing or reusing a
 * number breaks the reading of reports.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace BusinessIntelligence.ProtoBuf
{
    /// <summary>
    /// The report of one upload: the client's details and its event groups.
    /// </summary>
    [ProtoContract]
    public class BITrackingClientReportData
    {
        /// <summary>
        /// This constructor is kept private for protobuf-net, which calls a parameterless
        /// constructor when it deserializes; code builds reports through the version constructor.
        /// </summary>
        private BITrackingClientReportData() { }

        public BITrackingClientReportData(int version)
        {
            Version = version;
        }

        [ProtoMember(1)]
        public int Version { get; set; }
        [ProtoMember(2)]
        public string Track_ID { get; set; }
        [ProtoMember(3)]
        public string Track_ProtocolVer { get; set; }
        [ProtoMember(4)]
        public int Track_Serial_Count { get; set; }
        [ProtoMember(5)]
        public DateTime Client_utcDateTime { get; set; }
        [ProtoMember(6)]
        public string SerialNumber { get; set; }
        [ProtoMember(7)]
        public string Client_RandomUUID { get; set; }
        [ProtoMember(8)]
        public string Client_DeviceModel { get; set; }
        [ProtoMember(9)]
        public string Client_DeviceProductType { get; set; }
        [ProtoMember(10)]
        public string Client_CallerAppName { get; set; }
        [ProtoMember(11)]
        public string Client_ManufacturingDate { get; set; }
        [ProtoMember(12)]
        public byte[] Code { get; set; }
        /// <summary>
        /// The upload tests expect Code2 to carry the control config version the server last sent,
        /// such as "8".
        /// </summary>
        [ProtoMember(13)]
        public string Code2 { get; set; }
        [ProtoMember(14)]
        public string Code3 { get; set; }
        [ProtoMember(15)]
        public List<BITrackingEventConfigSet> BITrackingEventGroups { get; set; } = new List<BITrackingEventConfigSet>();
    }
}
