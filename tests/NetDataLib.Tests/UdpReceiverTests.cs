/*
 * Runs a UdpReceiver against real loopback sockets: datagrams sent from a UdpClient must reach
 * OnReceive with their bytes, the local endpoint and the sender's endpoint. OnReceive may run on
 * the receiver's thread, so it locks the shared list. WaitFor polls it before each count
 * assertion.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NetDataLib.Tests
{
    public class UdpReceiverTests
    {
        private readonly List<Tuple<byte[], EndPoint, EndPoint>> mReceived = new List<Tuple<byte[], EndPoint, EndPoint>>();

        private void OnReceive(byte[] aData, EndPoint aLocal, EndPoint aRemote)
        {
            lock (mReceived)
            {
                mReceived.Add(Tuple.Create(aData, aLocal, aRemote));
            }
        }

        private void WaitFor(int aCount)
        {
            // Polls up to 100 times at 50 ms, about five seconds, until aCount datagrams have
            // arrived.
            for (int tWait = 0; tWait < 100 && mReceived.Count < aCount; tWait++)
            {
                Thread.Sleep(50);
            }
            // The extra 100 ms gives any surplus datagram time to arrive, so the exact count
            // checks would catch it.
            Thread.Sleep(100);
        }

        internal static int FreeUdpPort()
        {
            // Binding to port 0 lets the operating system choose a free port; disposing the probe
            // releases it for the receiver.
            using (var tProbe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)tProbe.Client.LocalEndPoint).Port;
            }
        }

        [Fact]
        public void DatagramsReachTheDelegateAndConnectWorksAgain()
        {
            int tPort = FreeUdpPort();
            var tReceiver = new UdpReceiver(OnReceive);
            Assert.Equal(0, tReceiver.Connect(new Uri("udp://127.0.0.1:" + tPort)));
            Assert.True(tReceiver.UseDirectedUDP);
            Assert.False(tReceiver.UseMulticastUDP);

            using (var tSender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int tSenderPort = ((IPEndPoint)tSender.Client.LocalEndPoint).Port;
                for (byte tI = 1; tI <= 3; tI++)
                {
                    tSender.Send(new byte[] { tI, 42 }, 2, new IPEndPoint(IPAddress.Loopback, tPort));
                }
                WaitFor(3);
                Assert.Equal(3, mReceived.Count);
                Assert.Equal(new byte[] { 3, 42 }, mReceived[2].Item1);
                Assert.Equal(tPort, ((IPEndPoint)mReceived[0].Item2).Port);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, tSenderPort), mReceived[0].Item3);

                // Connecting again to the same address still returns 0, and the next datagram is
                // still delivered.
                Assert.Equal(0, tReceiver.Connect(new Uri("udp://127.0.0.1:" + tPort)));
                tSender.Send(new byte[] { 4 }, 1, new IPEndPoint(IPAddress.Loopback, tPort));
                WaitFor(4);
                Assert.Equal(4, mReceived.Count);
            }

            // A message the receiver sends to its own port is not expected to reach the delegate,
            // so the count stays at 4.
            Assert.Equal(0, tReceiver.SendMessageTo(new byte[] { 1 }, new Uri("udp://127.0.0.1:" + tPort)));
            WaitFor(5);
            Assert.Equal(4, mReceived.Count);
        }

        [Fact]
        public void HostNameBindsAsDirectedAndGroupAddressSelectsMulticast()
        {
            var tReceiver = new UdpReceiver(OnReceive);
            // A host name instead of a literal address also selects directed UDP.
            Assert.Equal(0, tReceiver.Connect(new Uri("udp://localhost:" + FreeUdpPort())));
            Assert.True(tReceiver.UseDirectedUDP);

            tReceiver.ResolveUDPAddressType("239.1.2.3");
            Assert.True(tReceiver.UseMulticastUDP);
            Assert.False(tReceiver.UseDirectedUDP);
        }
    }
}
