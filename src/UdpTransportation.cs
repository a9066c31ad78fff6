using System;
using System.Net;
using System.Net.Sockets;

namespace NetDataLib
{
	/// <summary>
	/// Base of the UDP transports: the socket, its link data and the delegate that gets each
	/// received datagram.
	/// </summary>
	public abstract class UdpTransportation
	{
		protected Socket mSocket;
		protected LinkData mLinkData;
		protected bool mIsReadyToReceive;
		protected bool mIsUsingAllNICs;

		/// <summary>
		/// Gets each received datagram with the local and the sender's end point.
		/// </summary>
		internal ByteArrayFromDelegate mByteArrayFromDelegate;

		protected UdpTransportation(ByteArrayFromDelegate aByteArrayFromDelegate)
		{
			mByteArrayFromDelegate = aByteArrayFromDelegate;
		}

		public bool UseMulticastUDP { get; set; }

		public bool UseDirectedUDP { get; set; }

		/// <summary>
		/// An IPv4 multicast group address (224.0.0.0/4) selects multicast UDP, any other host
		/// directed UDP.
		/// </summary>
		public void ResolveUDPAddressType(string aHost)
		{
			IPAddress tAddress;
			bool tMulticast = IPAddress.TryParse(aHost, out tAddress)
				&& tAddress.AddressFamily == AddressFamily.InterNetwork
				&& (tAddress.GetAddressBytes()[0] & 0xF0) == 224;
			UseMulticastUDP = tMulticast;
			UseDirectedUDP = !tMulticast;
		}

		/// <summary>
		/// Closes a bound socket, which ends its receiver, and leaves a new unbound one in its place.
		/// </summary>
		protected void CloseSocket()
		{
			if (mSocket != null && mSocket.IsBound)
			{
				mSocket.Close();
				mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			}
		}

		public abstract Int32 Connect(Uri aUri);

		public abstract Int32 Connect(Uri aUri, IPAddress aLocalAddress);

		public abstract Int64 SendMessageTo(Byte[] aBuffer, Uri aUri);
	}
}
