using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetDataLib
{
	/// <summary>
	/// Receives datagrams on a bound socket on its own thread, until the socket is closed, and
	/// hands each to the transportation's delegate.
	/// </summary>
	public class SocketReceiver
	{
		private Socket mSocket;
		private UdpTransportation mTransportation;
		private Thread mThread;

		public SocketReceiver(Socket aSocket, UdpTransportation aTransportation, bool aIsBackground)
		{
			mSocket = aSocket;
			mTransportation = aTransportation;
			mThread = new Thread(Run);
			mThread.IsBackground = aIsBackground;
			mThread.Name = "SocketReceiver";
			mThread.Start();
		}

		private void Run()
		{
			byte[] tBuffer = new byte[65536];
			while (true)
			{
				EndPoint tRemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
				int tLength;
				try
				{
					tLength = mSocket.ReceiveFrom(tBuffer, ref tRemoteEndPoint);
				}
				catch (Exception)
				{
					// The socket was closed.
					return;
				}

				byte[] tData = new byte[tLength];
				Buffer.BlockCopy(tBuffer, 0, tData, 0, tLength);
				try
				{
					mTransportation.mByteArrayFromDelegate(tData, mSocket.LocalEndPoint, tRemoteEndPoint);
				}
				catch (Exception tE)
				{
					ClientWarningManager.get().reportException(tE, "Unexpected error when handling a received datagram");
				}
			}
		}
	}
}
