using System.IO;
using ProtoBuf;

namespace NetDataLib.Serialization
{
    /// <summary>
    /// The RAW_DATAPACKET body: a DataPacket in protobuf, written and read from the stream's
    /// current position, after the formatter header.
    /// </summary>
    public class DataPacketFormatter
    {
        public void Serialize(Stream aStream, DataPacket aPacket)
        {
            Serializer.Serialize(aStream, aPacket);
        }

        public DataPacket Deserialize(Stream aStream)
        {
            return Serializer.Deserialize<DataPacket>(aStream);
        }
    }
}
