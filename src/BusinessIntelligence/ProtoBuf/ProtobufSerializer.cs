/*
 * Serializes any protobuf-net contract to a new byte array, through a memory stream that is
 * disposed afterwards.
 */
using System.IO;
using ProtoBuf;

namespace BusinessIntelligence.ProtoBuf
{
    public static class ProtobufSerializer
    {
        public static byte[] PBSerialize<T>(T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }
    }
}
