using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetDataLib
{
	/// <summary>
	/// Summary description for UdpReceiver.
	/// </summary>
	public class UdpReceiver : UdpTransportation
	{
		private SocketReceiver mSocketReceiver;

		#region Construction and destruction

		public UdpReceiver(ByteArrayFromDelegate aByteArrayFromDelegate) : base(aByteArrayFromDelegate)
		{
		}

		#endregion

		#region Networking

		/// <summary>
		/// Make a IP connection.
		/// </summary>
		/// <param name="aUri">The Uniform Resource Identifier including IP and port.</param>
		/// <returns>If 0 the connection was successful, else -1.</returns>
		/// <remarks>The connection is not guaranteed when using connectionless protocols such as UPD.</remarks>
		public override Int32 Connect(Uri aUri)
		{
			return Connect(aUri,IPAddress.Any);
		}

        /// <summary>
        /// Make a IP connection.
        /// </summary>
        /// <param name="aUri">The Uniform Resource Identifier including IP and port.</param>
        /// <returns>If 0 the connection was successful, else -1.</returns>
        /// <remarks>The connection is not guaranteed when using connectionless protocols such as UPD.</remarks>
        public override Int32 Connect(Uri aUri, IPAddress aLocalAddress)
        {
            try
            {
                ResolveUDPAddressType(aUri.Host);

                // mLinkData is rebuilt on every call, with this URI as its only address.
                mLinkData = new LinkData();
                mLinkData.mName = HostNameInfo.GetBonjourAndAliveDataName().ToLower() + " " + aUri.ToString();
                mLinkData.mUriList = new String[1];
                mLinkData.mUriList[0] = aUri.ToString();

                if (mSocket == null)
                {
                    // Create new socket.
                    mSocket = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
                }

                CloseSocket();

                EndPoint tEndPoint = new IPEndPoint(IPAddress.Any,aUri.Port);

                // ReuseAddress has to be set before Bind to take effect. It lets other sockets on
                // this machine bind the same port.
                mSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress, 1);
                mSocket.Bind(tEndPoint);

                // The UDP socket is now bound and ready to send/receive.
                bool tSuccess = true;
                // This stays true only if no interface threw while joining. It becomes
                // mIsUsingAllNICs.
                bool tAddMembershipForAtLeastOneSocket = true;
                // Only pure multicast joins a group here. In every other mode tSuccess stays true
                // and the bound socket is used as it is.
                if (UseMulticastUDP && !UseDirectedUDP)
                {
                    // The special case where default does not work.

                    /*
                     * ExceptionGuard: Corresponds to case 17 "Multicast test fails on a computer that has a wired NIC, a VMWare NIC, and a wireless NIC." (PR 2504)
                     * The names, types and addresses of the NICs on the actual test computer:
                    NAME: Local Area Connection* 12
                        ID: {261FEC09-964B-49D0-A921-D534CC8C6B69}
                        TYPE: Wireless80211
                        OPERATIONAL STATUS: Down

                    NAME: Local Area Connection* 11
                        ID: {86BC0E95-A152-4385-B178-6C26AB4F9E08}
                        TYPE: Ethernet
                        OPERATIONAL STATUS: Down

                    NAME: VMware Virtual Ethernet Adapter (VMnet1)
                        ID: {AD7F77C5-6BB3-4E16-A001-0FFA97AD3D19}
                        TYPE: Ethernet
                        OPERATIONAL STATUS: Up

                    NAME: VirtualBox Host-Only Network
                        ID: {D4941D8B-89AD-4365-8E92-A793FF3C3C09}
                        TYPE: Ethernet
                        OPERATIONAL STATUS: Down

                    NAME: WLAN
                        ID: {981F95F8-ED39-4E32-AF6F-07D77FDC35DE}
                        TYPE: Wireless80211
                        OPERATIONAL STATUS: Up

                    NAME: Local Area Connection 2
                        ID: {276BDGB1-5230-44B2-87A2-74229F9DF852}
                        TYPE: Ethernet
                        OPERATIONAL STATUS: Up

                    NAME: VMware Virtual Ethernet Adapter (VMnet8)
                        ID: {0D5EF09B-B042-4341-8B41-198FC9850408}
                        TYPE: Ethernet
                        OPERATIONAL STATUS: Up

                    The IP addresses of "WLAN" and "VirtualBox Host-Only Network" are:
                        192.168.156.1
                        192.168.156.254

                     * The problem is that the link local multicast messages are sent over the virtual NIC.
                     * Since only the computer running the DLL is running the virtual NIC the two do not communicate with
                     * eachother.
                     * */

                    /*
                     * Only accept addresses that are supporting multicasting, it is registering the virtual ones as well and
                     * that creates a problem.
                     * */

                    tSuccess = false;
                    NetworkInterface[] tNetworkInterfaceList = NetworkInterface.GetAllNetworkInterfaces();

                    for (Int32 tIndex = 0; tIndex < tNetworkInterfaceList.Length; tIndex++)
                    {
                        NetworkInterface tNetworkInterface = tNetworkInterfaceList[tIndex];
                        try
                        {
                            // Adapters that are down or lack multicast support, idle virtual ones
                            // included, are never joined, so link local multicast is not tied to
                            // them.
                            if (OperationalStatus.Up != tNetworkInterface.OperationalStatus || !tNetworkInterface.SupportsMulticast)
                            {
                                // Skip.
                                continue;
                            }

                            IPInterfaceProperties tProp = tNetworkInterface.GetIPProperties();

                            for (int tAddressIndex = 0; tAddressIndex < tProp.UnicastAddresses.Count; tAddressIndex++)
                            {
                                IPAddress tIpAddress = tProp.UnicastAddresses[tAddressIndex].Address;
                                // The socket is IPv4 only, so an IPv6 local address cannot join
                                // the IPv4 group.
                                if (tIpAddress.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    // We don't support IPv6 yet.
                                    continue;
                                }

                                // aUri.Host must be a literal IPv4 group address. A host name
                                // makes Parse throw a FormatException, which the per-interface
                                // catch does not take, so Connect returns -1.
                                MulticastOption tOption = new MulticastOption(IPAddress.Parse(aUri.Host),tIpAddress);
                                
                                // One membership is added per IPv4 address of each interface. The
                                // group is then received on every suitable card, not only the
                                // default one.
                                mSocket.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.AddMembership,tOption);
                                System.Console.WriteLine("UDP receive socket multicast AddMembership for: " + tIpAddress.ToString());
                            }

                            // An interface that is up and multicast-capable but has no IPv4
                            // address also counts as success.
                            tSuccess = true;
                        }
                        catch (SocketException tSE)
                        {
                            // A failure on one interface is logged and the loop goes on. tSuccess
                            // keeps whatever earlier interfaces set.
                            ClientWarningManager.get().reportTrace("Unexpected error when calling SetSocketOption. Exception: " + tSE.Message);

                            tAddMembershipForAtLeastOneSocket = false;
                        }
                    }
                }

                System.Console.WriteLine("UDP receive socket bound: " + aUri.ToString());

                mIsReadyToReceive = tSuccess;

                if (mIsReadyToReceive)
                {
                    // The receiver is started only when the socket is bound and, for multicast, at
                    // least one interface passed.
                    mSocketReceiver = new SocketReceiver(mSocket,this,true);
                }
                else if (mSocket.IsBound)
                {
                    // When no interface passed, the port is released and -1 is returned.
                    mSocket.Shutdown(SocketShutdown.Both);
                    mSocket.Close();
                }

                mIsUsingAllNICs = tAddMembershipForAtLeastOneSocket;
            }
            catch (Exception tE)
            {
                ClientWarningManager.get().reportException(tE, "Unexpected error when binding UDP socket: " + tE.ToString());

                return -1;
            }

            return mIsReadyToReceive ? 0 : -1;
        }

		public override Int64 SendMessageTo(Byte[] aBuffer, Uri aUri)
		{
			// This method should never be called on a receiver.
			System.Console.WriteLine("This method is not applicable for a UDP receiver.");
			// Reports 0 bytes sent. Nothing goes on the wire.
			return 0;
		}

		#endregion
    }
}
