/*
 * Converts data to and from bytes. Primitives and length-chunked strings are read and written on a
 * MemoryStream through BitConverter, and whole packets, alive data and sound data go through XML,
 * a packet formatter or protobuf. A serialized packet starts with a two-byte formatter code that
 * DeserializePacket reads back to pick the decoder that SerializePacket chose from app
 * configuration. The XML serializers and the packet formatter are shared statics, so each use
 * locks that instance. Errors the methods catch come back as a false or null result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Serilog;
using System.Configuration;
using System.Xml.Serialization;
using NetDataLib.Serialization;
using NetCommonLib;
using ProtoBuf;

namespace NetDataLib
{
	/// <summary>
	/// Handles all serialization between inputs and various output formats.  Efficiency and speed are a concern here
	/// </summary>
	public static class DataSerialization
	{
		/// <summary>
		/// This single-byte code page gives each character exactly one byte, so string byte counts
		/// equal character counts. Characters it lacks are replaced when encoding.
		/// </summary>
		public readonly static Encoding DefaultEncoding = Encoding.GetEncoding("windows-1252"); //extended ASCII has more symbols than 7 bit ASCII
		/// <summary>
		/// These match BitConverter.GetBytes and the BitConverter.To* readers, so the generic
		/// helpers below can take them as method groups.
		/// </summary>
		public delegate byte[] BitConvertFrom<T>(T val);
		public delegate T BitConvertTo<T>(byte[] data, int index);

		private static DataPacketFormatter dataPacketFormatter = new DataPacketFormatter();
		private static XmlSerializer mXmlAliveDataFormatter = new XmlSerializer(typeof(AliveData));
		private static XmlSerializer mXmlDataPacketFormatter = new XmlSerializer(typeof(DataPacket));
		private static XmlSerializer mXmlExceptionFormatter = new XmlSerializer(typeof(ExceptionData));
		public static FormatterType mPacketFormatterType = FormatterType.C1;

		/// <summary>
		/// Reads exactly size bytes and decodes them in the machine's byte order. If fewer remain,
		/// val stays default and the result is false, though the stream has still moved past what
		/// was read.
		/// </summary>
		private static bool GetFromStream<T>(MemoryStream ms, out T val, BitConvertTo<T> convert, int size)
		{
			val = default(T);
			byte[] bits = new byte[size];
			if (ms.Read(bits, 0, size) == size)
			{
				val = convert(bits, 0);
				return true;
			}
			return false;
		}
		/// <summary>
		/// An IOException from the write gives false; other exceptions propagate.
		/// </summary>
		private static bool PushOntoStream<T>(MemoryStream ms, T val, BitConvertFrom<T> convert)
		{
			byte[] bits = convert(val);
			try
			{
				ms.Write(bits, 0, bits.Length);
			}
			catch (IOException)
			{
				return false;
			}
			return true;
		}
		public static bool GetBoolFromStream(MemoryStream ms, out bool val)
		{
			return GetFromStream(ms, out val, BitConverter.ToBoolean, 1);
		}
		public static bool PushBoolOntoStream(MemoryStream ms, bool val)
		{
			return PushOntoStream(ms, val, BitConverter.GetBytes);
		}
		public static bool GetUShortFromStream(MemoryStream ms, out ushort val)
		{
			return GetFromStream(ms, out val, BitConverter.ToUInt16, 2);
		}
		public static bool PushUShortOntoStream(MemoryStream ms, ushort val)
		{
			return PushOntoStream(ms, val, BitConverter.GetBytes);
		}
		public static bool GetIntFromStream(MemoryStream ms, out int val)
		{
			return GetFromStream(ms, out val, BitConverter.ToInt32, 4);
		}
		public static bool PushIntOntoStream(MemoryStream ms, int val)
		{
			return PushOntoStream(ms, val, BitConverter.GetBytes);
		}
		/// <summary>
		/// Values travel as 4-byte floats, so this widens a float back to double, and precision
		/// beyond single is lost on the round trip.
		/// </summary>
		public static bool GetDoubleFromStream(MemoryStream ms, out double val)
		{
			float temp;

			if (GetFromStream(ms, out temp, BitConverter.ToSingle, 4))
			{
				val = temp;
				return true;
			}
			val = 0.0;
			return false;
		}
		public static bool PushDoubleOntoStream(MemoryStream ms, double val)
		{
			return PushOntoStream(ms, (float)val, BitConverter.GetBytes);
		}
		/// <summary>
		/// Compares the two double values ignoring anything not encapsulated by the gets/pushes
		/// used above.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool IsDoubleSameWithinSerializedPrecision(double a, double b)
		{
			// Both values are narrowed the way PushDoubleOntoStream narrows them. For example, 0.1
			// and 0.1000000001 count as equal because they round to the same float.
			return (float)a == (float)b;
		}
		/// <summary>
		/// Reads the form PushShortByteArrayOntoStream writes: a ushort length, then that many
		/// bytes, where a chunk of exactly 65535 means another chunk follows. Each chunk builds a
		/// larger array and copies the earlier bytes into it. For example, 70000 bytes arrive as
		/// 65535 then 4465, and exactly 65535 bytes arrive as 65535 then a 0. A leading 0 leaves
		/// val null.
		/// </summary>
		private static bool GetShortByteArrayFromStream(MemoryStream ms, out byte[] val)
		{
			val = null;
			int offset = 0;
			int len = 0;
			ushort nextLen;
			do
			{
				if (!GetUShortFromStream(ms, out nextLen))
				{
					return false;
				}
				if (nextLen == 0)
				{
					break;
				}
				len += nextLen;
				byte[] data = new byte[len];
				// On the first chunk len equals nextLen and val is still null, so copying happens
				// only from the second chunk on.
				if (len != nextLen)
					val.CopyTo(data, 0);
				try
				{
					if (ms.Read(data, offset, nextLen) != nextLen)
					{
						return false;
					}
					offset += nextLen;
				}
				catch (System.IO.IOException) { return false; }
				val = data;
			}
			while (nextLen == 65535);
			return true;
		}
		/// <summary>
		/// Writes chunks of at most 65535 bytes, each after its ushort length. A full chunk makes
		/// the loop run again, so a length that is a multiple of 65535, or an empty array, ends
		/// with a zero-length chunk that stops the reader. data must not be null.
		/// </summary>
		public static bool PushShortByteArrayOntoStream(MemoryStream ms, byte[] data)
		{
			int remLen = data.Length;
			int startIdx = 0;
			bool continueReadingData = true;
			//Break up string data if it is bigger than 65535 bytes
			while (continueReadingData)
			{
				ushort push = (ushort)remLen;
				continueReadingData = false;
				if (remLen >= 65535)
				{
					push = 65535;
					remLen -= 65535;
					continueReadingData = true;
				}
				if (!PushUShortOntoStream(ms, push))
				{
					return false;
				}
				try
				{
					if (push > 0)
					{
						ms.Write(data, startIdx, push);
					}
					startIdx += push;
				}
				catch (IOException)
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// A zero-length payload gives true with "". The result is false only when the chunked read
		/// fails.
		/// </summary>
		public static bool GetStringFromStream(MemoryStream ms, out string val)
		{
			val = "";
			byte[] bytes;

			if (!GetShortByteArrayFromStream(ms, out bytes))
			{
				return false;
			}
			if (bytes != null)
			{
				val = DefaultEncoding.GetString(bytes);
			}
			return true;
		}
		public static bool PushStringOntoStream(MemoryStream ms, string str)
		{
			byte[] data = DefaultEncoding.GetBytes(str);
			return PushShortByteArrayOntoStream(ms, data);
		}
		/// <summary>
		/// Deserializes an AliveData object from DataPacket binary Contents.
		/// </summary>
		/// <param name="aPacket"></param>
		/// <returns></returns>
		public static AliveData DeserializeAliveData(DataPacket aPacket)
		{
			// Only XML contents are decoded. Any other formatter type is logged and gives null,
			// and a decode error prints the exception and the payload in Base64.
			byte[] data = aPacket.mContentsData.GetBinary();

			try
			{
				if (aPacket.mContentsData.mFormatterType == FormatterType.XML)
				{
					lock (mXmlAliveDataFormatter)
					{
						using (MemoryStream ms = new MemoryStream(data))
						{
							return (AliveData)mXmlAliveDataFormatter.Deserialize(ms);
						}
					}
				}
				else
				{
					Log.Info(string.Format("{0} DeserializeAliveData: Unexpected Deserialization formatter type: {1}", "DataSerialization", aPacket.mContentsData.mFormatterType));
					return null;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Failed to deserialize data: " + e.ToString() + "->" + Convert.ToBase64String(data));
				return null;
			}
		}

		/// <summary>
		/// Decodes with protobuf. On failure it prints the error and the input in Base64 and
		/// returns null.
		/// </summary>
		public static SoundData DeserializeSoundData(byte[] aData)
		{
			using(var ms = new MemoryStream(aData))
			{
				try
				{
					return Serializer.Deserialize<SoundData>(ms);
				}
				catch (Exception e)
				{
					Console.WriteLine("Failed to deserialize data: " + e.ToString() + "->" + Convert.ToBase64String(aData));
					return null;
				}
			}
		}

		/// <summary>
		/// Deserializes a data packet from binary.
		/// </summary>
		/// <param name="aData"></param>
		/// <returns></returns>
		public static DataPacket DeserializePacket(byte[] aData)
		{
			using (MemoryStream ms = new MemoryStream(aData))
			{
				// The first two bytes are the formatter code, high byte first. For example, bytes
				// 1 and 2 give 258. The stream is left just after them, so the chosen formatter
				// reads only the body.
				int b1 = ms.ReadByte();
				int b2 = ms.ReadByte();
				FormatterType ft = (FormatterType)(b1 * 256 + b2);

				try
				{
					switch (ft)
					{
						case FormatterType.XML:
							{
								lock (mXmlDataPacketFormatter)
								{
									return (DataPacket)mXmlDataPacketFormatter.Deserialize(ms);
								}
							}
						case FormatterType.RAW_DATAPACKET:
							{
								lock (dataPacketFormatter)
								{
									return dataPacketFormatter.Deserialize(ms);
								}
							}

						// Codes with no decoder here are logged and give null.
						default:
							Log.Info(string.Format("{0} DeserializePacket: Unexpected Deserialization formatter type: {1}", "DataSerialization", ft));
							return null;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Failed to deserialize data: " + e.ToString() + "->" + Convert.ToBase64String(aData));
					return null;
				}
			}
		}
		/// <summary>
		/// Serializes AliveData to binary.
		/// </summary>
		/// <param name="aAliveData"></param>
		/// <param name="aFormatterType"></param>
		/// <returns></returns>
		public static byte[] SerializeAliveData(AliveData aAliveData, FormatterType aFormatterType)
		{
			if (aFormatterType == FormatterType.XML)
			{
				lock (mXmlAliveDataFormatter)
				{
					using (MemoryStream ms = new MemoryStream())
					{
						try
						{
							mXmlAliveDataFormatter.Serialize(ms, aAliveData);
							return ms.ToArray();
						}
						catch (Exception e)
						{
							Console.WriteLine("Failed to serialize data: " + e.ToString());
							return null;
						}
					}
				}
			}
			else
			{
				Log.Info(string.Format("{0} SerializeAliveData: Unexpected Serialization formatter type: {1}", "DataSerialization", aFormatterType));
				return null;
			}
		}

		public static byte[] SerializeSoundData(SoundData soundData)
		{
			using(var ms = new MemoryStream())
			{
				try
				{
					Serializer.Serialize(ms, soundData);
					return ms.ToArray();
				}
				catch (Exception e)
				{
					Console.WriteLine("Failed to serialize data: " + e.ToString());
					return null;
				}
			}
		}

		/// <summary>
		/// Serializes a data packet into a binary. Uses the default formatter type specified by "dataPacketFormatter" 
		/// in the app.config.
		/// </summary>
		/// <param name="aPacket"></param>
		/// <returns></returns>
		public static byte[] SerializePacket(DataPacket aPacket)
		{

			//load formatter type from config each time (slow, but allows some sort of dynamic changes)
			string formatter = ConfigurationManager.AppSettings["dataPacketFormatter"];
			FormatterType lFormatterType;
			// A missing setting is null and, like any unmatched string, falls to XML with a log
			// line. Matching is case-sensitive.
			switch (formatter)
			{
				case "rawdatapacket":
					lFormatterType = FormatterType.RAW_DATAPACKET;
					break;
				case "xml":
					lFormatterType = FormatterType.XML;
					break;
				default:
					lFormatterType = FormatterType.XML;
					Log.Info("DataSerialization SerializePacket: Unexpected Serialization formatter type: " + formatter);
					break;
			}

			using (MemoryStream ms = new MemoryStream())
			{
				// The code is split into a high and a low byte. For example, 258 is written as 1
				// then 2, which DeserializePacket rebuilds as 1 * 256 + 2, so codes must fit in 16
				// bits.
				int b1 = (int)lFormatterType / 256;
				int b2 = (int)lFormatterType % 256;
				ms.WriteByte((byte)b1);
				ms.WriteByte((byte)b2);

				try
				{
					switch (lFormatterType)
					{
						case FormatterType.XML:
							{
								lock (mXmlDataPacketFormatter)
								{
									mXmlDataPacketFormatter.Serialize(ms, aPacket);
									return ms.ToArray();
								}
							}
						case FormatterType.RAW_DATAPACKET:
							{
								lock (dataPacketFormatter)
								{
									dataPacketFormatter.Serialize(ms, aPacket);
									return ms.ToArray();
								}
							}
						default:
							return null;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Failed to serialize data: " + e.ToString());
					return null;
				}
			}
		}
	}
}
