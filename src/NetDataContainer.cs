using System;
using System.Collections.Generic;
using System.Text;
using ProtoBuf;
using System.IO;
using NetCommonLib;
using System.Threading;
using System.Runtime.Serialization;
using Serilog;
using System.Linq;

namespace NetDataLib
{
    /// <summary>
    /// Wrapper class for SimDataPackage. Provides Serialization and Deserialization capabilities.
    /// </summary>
    [ProtoContract]
    public class SimPacket
    {
        #region Proto serialized fields

        /// <summary>
        /// Backing field for Data. Only the property carries ProtoMember, so the bytes go on the
        /// wire once, as field 3.
        /// </summary>
        public byte[] mData;

        [ProtoMember(1)]
        public UInt32 PacketNumber { get; set; }

        [ProtoMember(2)]
        public SimCodec SimCodec { get; set; }

        /// <summary>
        /// Encoded data, that does not necessarily have to be the same size as the original content
        /// </summary>
        [ProtoMember(3)]
        public byte[] Data
        {
            get { return mData; }
            set { mData = value; }
        }

        // version 2 fields

        /// <summary>
        /// Corresponds to SimDataPackage.cutOffFrequency
        /// </summary>
        [ProtoMember(4)]
        public uint? cutOffFrequency { get; set; }

        // version 3 fields

        [ProtoMember(5)]
        public uint? speakerVolume { get; set; }

        /// <summary>
        /// Like fields 4 and 5, this is nullable, so a packet without it deserializes as null
        /// rather than 0.
        /// </summary>
        [ProtoMember(6)]
        public uint? micVolume { get; set; }

        #endregion

        /// <summary>
        /// protobuf-net uses this parameterless constructor when deserializing. Other callers must
        /// use the constructor that takes the data.
        /// </summary>
        private SimPacket()
        {
        }

        public SimPacket(uint packetNumber, SimCodec simCodec, byte[] data)
        {
            PacketNumber = packetNumber;
            SimCodec = simCodec;

            // The input is copied, so later writes to the caller's buffer leave the packet
            // unchanged. A null data throws.
            Data = new byte[data.Length];
            Buffer.BlockCopy(data, 0, Data, 0, data.Length);
        }

		public static bool TryDeserialize(byte[] stream, out SimPacket simPacket)
		{
			// Any failure, a null or malformed stream included, gives false and a null packet
			// instead of an exception.
			try
			{
				using (var memoryStream = new MemoryStream(stream))
				{
					simPacket = Serializer.Deserialize<SimPacket>(memoryStream);
				}
			}
			catch
			{
				simPacket = null;
				return false;
			}
			return true;
		}
    }

    /// <summary>
    /// In this and the following contracts the ProtoMember numbers form the wire format. Changing
    /// or reusing one breaks reading packets from peers that use the current numbers.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class ContentsData
    {
        [ProtoMember(1)]
        public string mName;            // Contents name.
        [ProtoMember(2)]
        public ContentsType mType;          // Contents type.
        [ProtoMember(3)]
        public LayoutKind mLayoutKind;          // Layout kind type.
        [ProtoMember(4)]
        public FormatterType mFormatterType;        // Contents formatter.
        [ProtoMember(5)]
        public string mFormatterVersion;        // Formatter version.
        [ProtoMember(6)]
        public bool mOrderIsCritical;           // True if ordered job stream is required.
        [ProtoMember(7)]
        public int mSequenceNumber;         // Active sequence number start.
        [ProtoMember(8)]
        public int mSequenceEndNumber;          // Active sequence number end.
        [ProtoMember(9)]
        public string mData;            // Actual contents data.
        [ProtoMember(10)]
        public string[] mReceivers;             // Addressed receivers if defined. When empty anyone is allowed.

        public byte[] GetBinary()
        {
            // Text starting with "<?" is taken as raw XML and UTF-8 encoded. Anything else must be
            // Base64. A Base64 string never starts with '<', so data stored by SetBinary always
            // takes the Base64 path. A null mData throws ArgumentNullException.
            if (mData != null && mData.StartsWith("<?"))
            {
                // Binary xml.
                return Encoding.UTF8.GetBytes(mData);
            }
            return Convert.FromBase64String(mData);
        }

        public int SetBinary(byte[] aData)
        {
            // Always stores Base64 and returns 0. A null aData throws.
            mData = Convert.ToBase64String(aData);
            return 0;
        }
    };

    [Serializable]
    [ProtoContract]
    public class JobData
    {
        [ProtoMember(1)]
        public string mName;            // The job name followed by an optional arguments seperated with a space.
        [ProtoMember(2)]
        public string mRevision;            // Job revision.
        [ProtoMember(3)]
        public bool mSendOnChange;          // Only used by Timer job instances.
        [ProtoMember(4)]
        public long mSendInterval;          // Maximum interval between sent jobs (intervals are measured in milliseconds).
        [ProtoMember(5)]
        public long mReceiveCounter;            // Number of incoming instances that has been received.
        [ProtoMember(6)]
        public long mReceiveTotalCounter;           // Total number of incoming instances after restart.
        [ProtoMember(7)]
        public long mSendCounter;           // Number of outgoing instances that has been sent so far.
        [ProtoMember(8)]
        public long mSendTotalCounter;          // Total number of outgoing instances after restart.
        [ProtoMember(9)]
        public long mJobsTotalCounter;          // Total number of outgoing instances before restart.
        [ProtoMember(10)]
        public long mTimeOfLastSend;        // UTC timestamp at last message send in ticks

        public JobData()
        {
        }

        /// <summary>
        /// Copies all ten fields. A field added to JobData has to be added here too.
        /// </summary>
        public JobData(JobData org)
        {
            mName = org.mName;
            mRevision = org.mRevision;
            mSendOnChange = org.mSendOnChange;
            mSendInterval = org.mSendInterval;
            mReceiveCounter = org.mReceiveCounter;
            mReceiveTotalCounter = org.mReceiveTotalCounter;
            mSendCounter = org.mSendCounter;
            mSendTotalCounter = org.mSendTotalCounter;
            mJobsTotalCounter = org.mJobsTotalCounter;
            mTimeOfLastSend = org.mTimeOfLastSend;
        }
    };

    [Serializable]
    [ProtoContract]
    public class ServiceData
    {
        [ProtoMember(1)]
        public string mName;
        [ProtoMember(2)]
        public ContentsType mContentsType;  // The type of contents.

        [ProtoMember(3)]
        public FormatterType[] mFormatterTypeList; // List of supported contents formatters.
    };

    [Serializable]
    [ProtoContract]
    public class LinkData
    {
        [ProtoMember(1)]
        public string mName;        // Link name.
        [ProtoMember(2)]
        public string[] mUriList;       // List of addresses of the link node. 
        [ProtoMember(3)]
        public ServiceData[] mServiceDataList;      // List of offered services.
    };

    [Serializable]
    [ProtoContract]
    public class ChannelStatus
    {
        [ProtoMember(1)]
        public string mName;
        [ProtoMember(2)]
        public Byte mStatus;
    };

    [Serializable]
    [ProtoContract]
    public class SoundData
    {
        [ProtoMember(1)]
        public string mSender;
        [ProtoMember(2)]
        public Boolean mSenderIsManikin;
        [ProtoMember(3)]
        public Boolean mSenderIsManikinWithFirstGenLinkbox;
        [ProtoMember(4)]
        public Boolean mSenderIsManikinWithSecondGenLinkbox;
        [ProtoMember(5)]
        public Boolean mSenderIsVirtualManikin;
        [ProtoMember(6)]
        public ChannelStatus[] mChannelStatus;
    };

    [Serializable]
    [ProtoContract]
    public class Session
    {
        [ProtoMember(1)]
        public string mPhysCheck;                                   // Use empty string to indicates execution dependency.
        [ProtoMember(2)]
        public string mMaster;
        [ProtoMember(3)]
        public string mServer;
    };

    [Serializable]
    [ProtoContract]
    public class AliveData
    {
        [ProtoMember(1)]
        public string mSender;                                  // Sender.
        [ProtoMember(2)]
        public string mIP;                                      // IP address of the sending unit.
        [ProtoMember(3)]
        public string mRev;                                     // Sender package format revision.
        [ProtoMember(4)]
        public long mTime;                                      // The sender AliveTime increments by one every time the "AliveTime" process is called.
        [ProtoMember(5)]
        public ChannelStatus[] mSoundStatus;                                // If non-zero, sound is ready to be played.
        [ProtoMember(6)]
        public string mRPC;                                     // The RemoteProcedureCallAdress.
        [ProtoMember(7)]
        public List<String> mLink;                                  // All link.
        [ProtoMember(8)]
        public Session mSession;                                    // All session.

        /*
         * The VirtualManikin has a hardcoded value at present and the TCPHelper calls
         * for the platform service to be able to get the version, which isn't able to
         * return.  
         */
        [ProtoMember(9)]
        [OptionalField(VersionAdded = 2)]
        public Int16 SimMan3GManikinType;                           // The type of the SimMan3G manikin.
        /// <summary>
        /// OptionalField lets BinaryFormatter read streams that lack these members and leave them
        /// at their defaults. protobuf-net ignores it.
        /// </summary>
        [ProtoMember(10)]
        [OptionalField(VersionAdded = 2)]
        public Boolean IsVirtualManikin;                            // When true it indicates that the TCAsimEmbedded is used instead of the 64-bit CAsim.
        [ProtoMember(11)]
        [OptionalField(VersionAdded = 3)]
        public Boolean ConnectBack;                                 // When true it indicates that the proxy is running and the nodes needs to connect back in order to avoid firewall problems.
        [ProtoMember(12)]
        [OptionalField(VersionAdded = 4)]
        public String LinkBoxId;                                    // The LinkBox Id.

        [ProtoMember(13)]
        [OptionalField(VersionAdded = 5)]
        public string mARev; // A package format revision.
    };

    [Serializable]
    [ProtoContract]
    public class DataPacket
    {
        [ProtoMember(1)]
        public string mReceiverIp;
        [ProtoMember(2)]
        public string mSenderIp;
        [ProtoMember(3)]
        public string mSenderId;
        [ProtoMember(4)]
        public JobData mJobData;
        [ProtoMember(5)]
        public ContentsData mContentsData;
    };

    /// <summary>
    /// This class has no ProtoContract and uses its own binary layout, packed into one string. The
    /// order is: sender id and job name as length-prefixed strings, send counter and jobs total
    /// counter as Int32, time of last send as Int64, layout kind as Int16, content length as Int32,
    /// then the content bytes.
    /// </summary>
    [Serializable]
    public class CompressedDataPacket
    {
        public string Data;

        public CompressedDataPacket(DataPacket src, bool base64encode)
        {
            SetDataPacket(src, base64encode);
        }

        private void SetDataPacket(DataPacket packet, bool base64encode)
        {
            MemoryStream tMemStream = new MemoryStream();
            BinaryWriter tBinWriter = new BinaryWriter(tMemStream, encoding);
            // A null sender id or job name throws ArgumentNullException from BinaryWriter.
            tBinWriter.Write(packet.mSenderId);
            tBinWriter.Write(packet.mJobData.mName);
            // The long counters are cut to 32 bits. For example, 4294967297 (2^32 + 1) is written
            // as 1.
            tBinWriter.Write((Int32)packet.mJobData.mSendCounter);
            tBinWriter.Write((Int32)packet.mJobData.mJobsTotalCounter);
            tBinWriter.Write(packet.mJobData.mTimeOfLastSend);
            tBinWriter.Write((Int16)packet.mContentsData.mLayoutKind);
            // GetBinary decodes the contents, so Base64 contents travel as raw bytes.
            Byte[] tData = packet.mContentsData.GetBinary();
            tBinWriter.Write(tData.Length);
            tBinWriter.Write(tData);
            tBinWriter.Close();
            // windows-1252 uses one byte per char, so the string without Base64 has one char per
            // byte.
            Data = base64encode ? Convert.ToBase64String(tMemStream.ToArray()) : encoding.GetString(tMemStream.ToArray());
        }

        public DataPacket GetDataPacket(bool base64decode)
        {
            return GetDataPacket(base64decode, null);
        }

        public DataPacket GetDataPacket(bool base64decode, Version aPacketVersion)
        {
            BinaryReader tBinReader = new BinaryReader(new MemoryStream(base64decode ? Convert.FromBase64String(Data) : encoding.GetBytes(Data)), encoding);
            DataPacket tDataPacket = new DataPacket();
            // Fields not carried in the layout are set to the fixed values below, not to what the
            // sender had.
            tDataPacket.mReceiverIp = null;
            tDataPacket.mSenderId = tBinReader.ReadString();
            tDataPacket.mSenderIp = null;
            tDataPacket.mJobData = new JobData();
            tDataPacket.mJobData.mName = tBinReader.ReadString();
            tDataPacket.mJobData.mRevision = null;
            tDataPacket.mJobData.mSendOnChange = true;
            tDataPacket.mJobData.mSendInterval = -1;
            tDataPacket.mJobData.mReceiveCounter = 0;
            tDataPacket.mJobData.mReceiveTotalCounter = 0;
            tDataPacket.mJobData.mSendCounter = tBinReader.ReadInt32();
            tDataPacket.mJobData.mJobsTotalCounter = tBinReader.ReadInt32();

            // The Int64 timestamp, which SetDataPacket always writes, is read for a null version
            // and for versions above 2.2, such as 2.3 and 3.0. Versions 2.2 and lower, such as
            // 1.9, read the older layout without it.
            if (null == aPacketVersion || 2 < aPacketVersion.Major || (2 == aPacketVersion.Major && 2 < aPacketVersion.Minor))
            {
                tDataPacket.mJobData.mTimeOfLastSend = tBinReader.ReadInt64();
            }

            tDataPacket.mContentsData = new ContentsData();
            tDataPacket.mContentsData.mName = "SP";
            tDataPacket.mContentsData.mType = ContentsType.PAR;
            tDataPacket.mContentsData.mLayoutKind = (LayoutKind)tBinReader.ReadInt16();
            tDataPacket.mContentsData.mFormatterType = FormatterType.C1;
            tDataPacket.mContentsData.mFormatterVersion = "0";
            tDataPacket.mContentsData.mOrderIsCritical = true;
            tDataPacket.mContentsData.mSequenceNumber = 0;
            tDataPacket.mContentsData.mSequenceEndNumber = 0;
            tDataPacket.mContentsData.mReceivers = null;
            Int32 tDataLength = tBinReader.ReadInt32();
            // ReadBytes returns fewer bytes, with no exception, when the stream is short. A
            // negative length throws.
            Byte[] tData = tBinReader.ReadBytes(tDataLength);
            // The contents are stored back as Base64 even when they began as "<?" text. GetBinary
            // still returns the same UTF-8 bytes.
            tDataPacket.mContentsData.SetBinary(tData);
            tBinReader.Close();

            return tDataPacket;
        }

        private static Encoding encoding = Encoding.GetEncoding("windows-1252");
    };

    [Serializable]
    public class ClientInfo
    {
        private String mClientId;
        private ClientType mClientType;

        public String ClientId
        {
            get { return mClientId; }
            set { mClientId = value; }
        }

        public ClientType ClientType
        {
            get { return mClientType; }
            set { mClientType = value; }
        }

        public ClientInfo( String clientId, ClientType clientType )
        {
            mClientId = clientId;
            mClientType = clientType;
        }

        public ClientInfo( ClientType clientType )
        {
            mClientId = GetOwnId();
            mClientType = clientType;
        }

        public static String GetOwnId()
        {
            return ((AppDomain.CurrentDomain != null) ? AppDomain.CurrentDomain.FriendlyName : "")
                + "\u2702" //scissors
                + HostNameInfo.GetActualComputerName()
                + "\u2702" //scissors
                + ((System.Diagnostics.Process.GetCurrentProcess() != null) ? System.Diagnostics.Process.GetCurrentProcess().Id : 0).ToString()
                + "\u2702" //scissors
                + ((System.Reflection.Assembly.GetEntryAssembly() != null && System.Reflection.Assembly.GetEntryAssembly().GetName() != null && System.Reflection.Assembly.GetEntryAssembly().GetName().Version != null) ? System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString() : "");
        }
    };

    [Serializable]
    public class BaseboardPacket
    {
        public byte ClassId;
        public byte MsgId;
        public byte[] Data;

        public BaseboardPacket()
        {
        }
    };

    /// <summary>
    /// Temporary class to facilitate logging from common library (in .NET 3.5 it's not possible to reference PerfectLogger due to compiler errors).
    /// </summary>
    public class Log
    {
        private enum LogLevel
        {
            Error,
            Warning,
            Info
        }
        
        private static System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        
        public static void Info(string txt)
        {
            WriteRaw(LogLevel.Info, txt);
        }
        /// <summary>
        /// Unlike Info(txt), these overloads treat braces in the text as placeholders. A
        /// placeholder index beyond the given arguments throws FormatException.
        /// </summary>
        public static void Info(string format, object arg)
        {
            WriteRaw(LogLevel.Info, String.Format(format, arg));
        }
        public static void Info(string format, object arg, object arg2)
        {
            WriteRaw(LogLevel.Info, String.Format(format, arg, arg2));
        }
        public static void Info(string format, object arg, object arg2, object arg3)
        {
            WriteRaw(LogLevel.Info, String.Format(format, arg, arg2, arg3));
        }
        public static void Info(string format, object arg, object arg2, object arg3, object arg4)
        {
            WriteRaw(LogLevel.Info, String.Format(format, arg, arg2, arg3, arg4));
        }
        public static void Warning(string txt)
        {
            WriteRaw(LogLevel.Warning, txt);
        }
        public static void Warning(string format, String arg)
        {
            WriteRaw(LogLevel.Warning, String.Format(format, arg));
        }
        public static void Error(string txt)
        {
            WriteRaw(LogLevel.Error, txt);
        }
        public static void Error(Exception ex, string txt)
        {
            WriteRaw(LogLevel.Error, ex.ToString() + Environment.NewLine + txt);
        }
        public static void Error(string format,  String arg)
        {
            WriteRaw(LogLevel.Error, String.Format(format, arg));
        }
        private static void WriteRaw(LogLevel level, string txt)
        {
			// Lines read "Startup.Log [<elapsed ms> Info] text".
			ClientWarningManager.get().addDataToLocalLog(String.Format("Startup.Log [{0} {1}] {2}", watch.ElapsedMilliseconds, level.ToString(), txt));
        }
    };
}
