/*
 * Checks DataSerialization and the packet wrappers by round trip: a packet from MakePacket goes
 * out in raw, XML and compressed form and must come back with the same sender, job counters,
 * layout and payload bytes. AliveData, SoundData, SimPacket and the primitive stream helpers are
 * checked the same way. The readers must answer null or false on unknown prefixes, garbage or
 * short input. The last fact builds a stream by hand for the Version 2.2 reader to pin that older
 * layout.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using NetDataLib;
using Xunit;

namespace NetDataLib.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// Every field gets a distinct value, so a field that is lost or swapped shows up in the
        /// assertions; the payload is the UTF-8 bytes of aText.
        /// </summary>
        internal static DataPacket MakePacket(string aText)
        {
            var tPacket = new DataPacket
            {
                mSenderId = "node1",
                mSenderIp = "127.0.0.1",
                mJobData = new JobData { mName = "Job", mSendCounter = 7, mJobsTotalCounter = 42, mTimeOfLastSend = 123456789L },
                mContentsData = new ContentsData { mName = "SP", mType = ContentsType.PAR, mLayoutKind = LayoutKind.SEQUENTIAL, mFormatterType = FormatterType.C1, mOrderIsCritical = true }
            };
            tPacket.mContentsData.SetBinary(Encoding.UTF8.GetBytes(aText));
            return tPacket;
        }

        [Fact]
        public void RawDataPacketRoundTripKeepsFieldsJobDataAndContents()
        {
            byte[] tBytes = DataSerialization.SerializePacket(MakePacket("hello"));

            // The serialized form is expected to begin with exactly these two bytes.
            Assert.Equal(new byte[] { 0x00, 0x80 }, new[] { tBytes[0], tBytes[1] });
            DataPacket tBack = DataSerialization.DeserializePacket(tBytes);
            Assert.Equal("node1", tBack.mSenderId);
            Assert.Equal("127.0.0.1", tBack.mSenderIp);
            Assert.Equal("Job", tBack.mJobData.mName);
            Assert.Equal(7, tBack.mJobData.mSendCounter);
            Assert.Equal(42, tBack.mJobData.mJobsTotalCounter);
            Assert.Equal(LayoutKind.SEQUENTIAL, tBack.mContentsData.mLayoutKind);
            Assert.Equal("hello", Encoding.UTF8.GetString(tBack.mContentsData.GetBinary()));
        }

        [Fact]
        public void XmlPacketDeserializesAndUnknownHeaderGivesNull()
        {
            // A different two-byte prefix followed by XmlSerializer output must also be accepted
            // by DeserializePacket.
            var tStream = new MemoryStream();
            tStream.WriteByte(0x00);
            tStream.WriteByte(0x20);
            new XmlSerializer(typeof(DataPacket)).Serialize(tStream, MakePacket("xml"));

            DataPacket tBack = DataSerialization.DeserializePacket(tStream.ToArray());
            Assert.Equal("Job", tBack.mJobData.mName);
            Assert.Equal("xml", Encoding.UTF8.GetString(tBack.mContentsData.GetBinary()));

            // An unrecognised prefix gives null, not an exception.
            Assert.Null(DataSerialization.DeserializePacket(new byte[] { 0x00, 0x01, 0x02 }));
        }

        [Fact]
        public void AliveDataRoundTripsAsXmlOnly()
        {
            var tAlive = new AliveData { mSender = "node1", mIP = "127.0.0.1", mTime = 5, LinkBoxId = "LB" };
            // AliveData is written only with the XML formatter; asking for BINARY gives null on
            // both the write and the read side.
            byte[] tBytes = DataSerialization.SerializeAliveData(tAlive, FormatterType.XML);
            // DeserializeAliveData takes the formatter from the packet's contents, so the bytes
            // are wrapped in a packet that names XML.
            var tPacket = new DataPacket { mContentsData = new ContentsData { mFormatterType = FormatterType.XML } };
            tPacket.mContentsData.SetBinary(tBytes);

            AliveData tBack = DataSerialization.DeserializeAliveData(tPacket);
            Assert.Equal("node1", tBack.mSender);
            Assert.Equal(5, tBack.mTime);
            Assert.Equal("LB", tBack.LinkBoxId);

            Assert.Null(DataSerialization.SerializeAliveData(tAlive, FormatterType.BINARY));
            tPacket.mContentsData.mFormatterType = FormatterType.BINARY;
            Assert.Null(DataSerialization.DeserializeAliveData(tPacket));
        }

        [Fact]
        public void SoundDataRoundTripsAndGarbageGivesNull()
        {
            // The channel array checks that nested elements survive along with the flat fields.
            var tSound = new SoundData { mSender = "mic", mSenderIsManikin = true, mChannelStatus = new[] { new ChannelStatus { mName = "L", mStatus = 3 } } };
            SoundData tBack = DataSerialization.DeserializeSoundData(DataSerialization.SerializeSoundData(tSound));
            Assert.Equal("mic", tBack.mSender);
            Assert.True(tBack.mSenderIsManikin);
            Assert.Equal(3, tBack.mChannelStatus[0].mStatus);

            // Four 0xFF bytes do not form a SoundData, so the reader returns null.
            Assert.Null(DataSerialization.DeserializeSoundData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }));
        }

        [Fact]
        public void StreamHelpersRoundTripAndShortStreamAnswersFalse()
        {
            // 70000 characters is more than a 16-bit count can hold (its maximum is 65535), so the
            // round trip covers long strings as well as short and empty ones.
            string tLong = new string('x', 70000);
            var tStream = new MemoryStream();
            Assert.True(DataSerialization.PushBoolOntoStream(tStream, true));
            Assert.True(DataSerialization.PushUShortOntoStream(tStream, 65000));
            Assert.True(DataSerialization.PushIntOntoStream(tStream, -123456));
            Assert.True(DataSerialization.PushDoubleOntoStream(tStream, 0.1));
            Assert.True(DataSerialization.PushStringOntoStream(tStream, "abc"));
            Assert.True(DataSerialization.PushStringOntoStream(tStream, tLong));
            Assert.True(DataSerialization.PushStringOntoStream(tStream, ""));
            // Values must come back in the order they were pushed, so the stream is rewound once
            // and read straight through.
            tStream.Position = 0;

            Assert.True(DataSerialization.GetBoolFromStream(tStream, out bool tBool) && tBool);
            Assert.True(DataSerialization.GetUShortFromStream(tStream, out ushort tUShort));
            Assert.Equal(65000, tUShort);
            Assert.True(DataSerialization.GetIntFromStream(tStream, out int tInt));
            Assert.Equal(-123456, tInt);
            Assert.True(DataSerialization.GetDoubleFromStream(tStream, out double tDouble));
            // The double is compared with IsDoubleSameWithinSerializedPrecision, not exact
            // equality.
            Assert.True(DataSerialization.IsDoubleSameWithinSerializedPrecision(0.1, tDouble));
            Assert.True(DataSerialization.GetStringFromStream(tStream, out string tString));
            Assert.Equal("abc", tString);
            Assert.True(DataSerialization.GetStringFromStream(tStream, out tString));
            Assert.Equal(tLong, tString);
            Assert.True(DataSerialization.GetStringFromStream(tStream, out tString));
            // An empty string comes back as "" and not as null.
            Assert.Equal("", tString);

            // Every pushed value has been read, so one more int from the exhausted stream answers
            // false.
            Assert.False(DataSerialization.GetIntFromStream(tStream, out tInt));
            // A three-byte stream that does not hold a whole string answers false.
            Assert.False(DataSerialization.GetStringFromStream(new MemoryStream(new byte[] { 5, 0, 1 }), out tString));
        }

        [Fact]
        public void SimPacketRoundTripsAndGarbageGivesFalse()
        {
            // micVolume is set and speakerVolume is left unset, so after the round trip the unset
            // one must still be null.
            var tPacket = new SimPacket(9, SimCodec.OPUS, new byte[] { 1, 2, 3 }) { micVolume = 4 };
            Assert.True(SimPacket.TryDeserialize(tPacket.Serialize(), out SimPacket tBack));
            Assert.Equal(9u, tBack.PacketNumber);
            Assert.Equal(SimCodec.OPUS, tBack.SimCodec);
            Assert.Equal(new byte[] { 1, 2, 3 }, tBack.Data);
            Assert.Equal(4u, tBack.micVolume);
            Assert.Null(tBack.speakerVolume);

            Assert.False(SimPacket.TryDeserialize(new byte[] { 0xFF, 0xFF, 0xFF }, out tBack));
            // On failure the out value is null as well as the return being false.
            Assert.Null(tBack);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CompressedDataPacketReadsItsOwnOutput(bool aBase64)
        {
            // The same Base64 flag goes to the constructor and to GetDataPacket; both settings
            // must restore the packet, including mTimeOfLastSend.
            DataPacket tBack = new CompressedDataPacket(MakePacket("compressed"), aBase64).GetDataPacket(aBase64);

            Assert.Equal("node1", tBack.mSenderId);
            Assert.Equal("Job", tBack.mJobData.mName);
            Assert.Equal(7, tBack.mJobData.mSendCounter);
            Assert.Equal(42, tBack.mJobData.mJobsTotalCounter);
            Assert.Equal(123456789L, tBack.mJobData.mTimeOfLastSend);
            Assert.Equal(LayoutKind.SEQUENTIAL, tBack.mContentsData.mLayoutKind);
            Assert.Equal("compressed", Encoding.UTF8.GetString(tBack.mContentsData.GetBinary()));
        }

        [Fact]
        public void CompressedDataPacketVersion22ReadsLayoutWithoutTimestamp()
        {
            // Written in the order the 2.2 reader takes: sender, job name, send counter, total
            // counter, layout as a short, then payload length and bytes. No long sits between the
            // counters and the layout.
            var tStream = new MemoryStream();
            var tWriter = new BinaryWriter(tStream, Encoding.GetEncoding("windows-1252"));
            tWriter.Write("old");
            tWriter.Write("Job");
            tWriter.Write(3);
            tWriter.Write(11);
            tWriter.Write((short)LayoutKind.KV);
            tWriter.Write(2);
            tWriter.Write(new byte[] { 8, 9 });
            tWriter.Flush();
            // Data is replaced with the Base64 of the hand-built stream, so the packet given to
            // the constructor does not affect what is read back.
            var tCompressed = new CompressedDataPacket(MakePacket("x"), true) { Data = Convert.ToBase64String(tStream.ToArray()) };

            // Passing Version 2.2 selects the older reader for the same Data.
            DataPacket tBack = tCompressed.GetDataPacket(true, new Version(2, 2));
            Assert.Equal("old", tBack.mSenderId);
            Assert.Equal(3, tBack.mJobData.mSendCounter);
            Assert.Equal(11, tBack.mJobData.mJobsTotalCounter);
            Assert.Equal(LayoutKind.KV, tBack.mContentsData.mLayoutKind);
            Assert.Equal(new byte[] { 8, 9 }, tBack.mContentsData.GetBinary());
        }
    }
}
