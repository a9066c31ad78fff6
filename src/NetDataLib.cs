/*
 * Declares the shared types for network data exchange: callback delegates for raw bytes, packets,
 * exceptions and contents lookups; protobuf-serializable enums tagging content kind, formatter or
 * codec, and data layout; small state enums; and the ITransportation contract that a transport
 * implements to connect, send, encrypt and receive through asynchronous callbacks.
 */
#define AUDIO_TEST
#define USE_TRY_CATCH
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using NetCommonLib;

using ProtoBuf;

///////////////////////////////////////////////////////////////////////////////
// NetDataLib.cs
// description: 데이터합 라이브러리
// Network에서 송수신되는 데이터에 대한 처리 및 수신 데이터 디코딩 처리
///////////////////////////////////////////////////////////////////////////////

namespace NetDataLib
{
	#region Delegated type declaration

	public delegate void ByteArrayDelegate(byte[] aData);

	/// <summary>
	/// Carries both the local and remote endpoints with the bytes, so a handler can tell which
	/// socket pair the data arrived on.
	/// </summary>
	public delegate void ByteArrayFromDelegate(byte[] aData, EndPoint aLocalEndPoint,EndPoint aRemoteEndPoint);
	public delegate void ByteArrayIndexDelegate(byte[] aData, int aIndex);
	public delegate long DataPacketDelegate(DataPacket aPacket);
	public delegate void IncorrectPacketNo(string jobName);

	public delegate long RawDataPacketDelegate(byte[] aPacket);

	public delegate long ProcessExceptionDelegate(NetCommonLib.ExceptionData aException);

	/// <summary>
	/// The contents data is passed by ref, so the callee may replace the caller's instance, not
	/// only fill it.
	/// </summary>
	public delegate long RetrieveContentsDataDelegate(ref ContentsData aContentsData);
	#endregion

	/// <summary>
	/// 데이터가 전송 시 구분되는 타입.
	/// </summary>
	[Serializable]
	[ProtoContract]
	public enum ContentsType : int
	{
		/// <summary>
		/// Each value is a distinct power of two from 1 to 128, so every kind occupies its own bit.
		/// </summary>
		[ProtoEnum]
		ALIVEDATA = 1,       
		[ProtoEnum]
		PAR = 2,
		[ProtoEnum]
		RPC = 4,
		[ProtoEnum]
		FILE_TEXT = 8,
		[ProtoEnum]
		FILE_BIN = 16,
		[ProtoEnum]
		MULTIMEDIA = 32,
		[ProtoEnum]
		EXCEPTION = 64,                     //예외
		[ProtoEnum]
		APP_ERROR = 128
	}

	[Serializable]
	[ProtoContract]
	public enum FormatterType : int
	{
		/// <summary>
		/// RAW is 0 and every other member is a single bit from 0x01 up to 0x1000.
		/// </summary>
		[ProtoEnum]
		RAW = 0x00,
		[ProtoEnum]
		BINARY = 0x01,
		[ProtoEnum]
		C1 = 0x02,
		[ProtoEnum]
		C2 = 0x04,
		[ProtoEnum]
		C3 = 0x08,
		[ProtoEnum]
		SOAP = 0x10,
		[ProtoEnum]
		XML = 0x20,
		[ProtoEnum]
		ZIP = 0x40,
		[ProtoEnum]
		RAW_DATAPACKET = 0x80,
		[ProtoEnum]
		PCM_UNCOMPRESSED = 0x100,
		[ProtoEnum]
		MS_ADPCM = 0x200,
		[ProtoEnum]
		GSM_6_10 = 0x400,
		[ProtoEnum]
		SPEEX = 0x800,
		[ProtoEnum]
		OPUS = 0x1000
	}


	/// <summary>
	/// The class type of data layout.
	/// </summary>
	[Serializable]
	[ProtoContract]
	public enum LayoutKind : int
	{
		/// <summary>
		/// OBJECTS is 0 and the others take separate bits 1, 2 and 4.
		/// </summary>
		[ProtoEnum]
		OBJECTS = 0,
		[ProtoEnum]
		KV = 1,
		[ProtoEnum]
		SEQUENTIAL = 2,
		[ProtoEnum]
		STREAM = 4
	}

	/// <summary>
	/// Triple Bool 
	/// </summary>
	public enum TripleBool : int
	{
		/// <summary>
		/// NotUsed is -1, and the implicit numbering then gives False 0 and True 1.
		/// </summary>
		NotUsed = -1,
		False,
		True
	}

	public enum SimCodec : int
	{
		UNDEFINED = 0,
		OPUS
	}

	#region IManageQueue
	[Serializable]
	public enum ClientType : int
	{
		/// <summary>
		/// Implicit numbering runs from 0 to 3 in declaration order.
		/// </summary>
		InstructorApplication = 0,
		PatientMonitorApplication,
		SDKBaseboardTestApplication,
		SDKApplication
	}

	public interface ITransportation
	{
		int AddServiceData(ServiceData aServicedata);
		bool IsConnected();
		bool IsReadyToReceive();
		bool IsReadyToSend();
		bool IsUsingAllNICs();
		LinkData GetLinkData();
		int GetMaxPacketSize();
		ProtocolType GetProtocolType();
		string[] GetUriList();
		void SetMaxPacketSize(int aMaxPacketSize);
		void SetUriList(string[] aUri);
		int Connect(Uri aUri, IPAddress aLocalEndpoint);
		int Connect(Uri aUri);
		int CloseConnection();
		/// <summary>
		/// These five handlers take an IAsyncResult, which matches the AsyncCallback signature used
		/// by the Begin/End socket calls.
		/// </summary>
		void OnAccept(IAsyncResult aAsyncResult);
		void OnClose(IAsyncResult aAsyncResult);
		void OnConnect(IAsyncResult aAsyncResult);
		void OnRead(IAsyncResult aAsyncResult);
		void OnWrite(IAsyncResult aAsyncResult);
		long SendDataPacket(DataPacket aDataPacket);
		long SendMessage(byte[] aBuffer);
		long SendMessageTo(byte[] aBuffer, Uri aUri);
		byte[] Decrypt(byte[] aBuffer);
		byte[] Encrypt(byte[] aBuffer);
	}

	#endregion

}
