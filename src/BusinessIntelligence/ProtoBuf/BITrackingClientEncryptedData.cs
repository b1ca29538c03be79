using ProtoBuf;

namespace BusinessIntelligence.ProtoBuf
{
    /// <summary>
    /// What is posted to the BI server: the serialized report as base64 in Package, with its signature in Code.
    /// </summary>
    [ProtoContract]
    public class BITrackingClientEncryptedData
    {
        private BITrackingClientEncryptedData() { }

        public BITrackingClientEncryptedData(int version)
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
        public string Code { get; set; }
        [ProtoMember(5)]
        public string Package { get; set; }
    }
}
