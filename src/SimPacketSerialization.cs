/*
 * Extension method that protobuf-encodes a SimPacket and returns the stream's bytes as a new
 * array.
 */
using System.Linq;
using System.IO;
using ProtoBuf;

namespace NetDataLib
{
	public static class SimPacketSerialization
	{
		public static byte[] Serialize( this SimPacket simPacket)
		{
			var ms = new MemoryStream();
			Serializer.Serialize(ms, simPacket);
			return ms.ToArray();
		}
	}
}
