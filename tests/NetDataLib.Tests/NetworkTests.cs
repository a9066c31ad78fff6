/*
 * Tests NetworkTools and PingThread against fixed addresses and this machine's own interfaces. It
 * covers subnet and address-range rules, interface lookup and local-name checks, reachability from
 * the loopback adapter, picking a pinged address, TCP port probing, and a ping thread's order,
 * results and abort. Several tests need a loopback interface, an IPv4 interface that is up and a
 * non-loopback IPv4 address on this machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NetDataLib.Tests
{
    public class NetworkTests
    {
        private static NetworkInterface Loopback()
        {
            return NetworkInterface.GetAllNetworkInterfaces().First(aNic => aNic.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        }

        private static IPAddress OwnNonLoopbackAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(aNic => aNic.GetIPProperties().UnicastAddresses)
                .Select(aInfo => aInfo.Address).First(aAddress => aAddress.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(aAddress));
        }

        [Fact]
        public void SubnetAndAddressRules()
        {
            IPAddress tMask = IPAddress.Parse("255.255.255.0");
            Assert.True(NetworkTools.IsSameSubNet(IPAddress.Parse("192.168.1.5"), IPAddress.Parse("192.168.1.200"), tMask));
            Assert.False(NetworkTools.IsSameSubNet(IPAddress.Parse("192.168.1.5"), IPAddress.Parse("192.168.2.5"), tMask));
            // The expected value shows the address bytes read little-endian: the first octet, 1,
            // becomes the lowest byte.
            Assert.Equal(0x04030201u, NetworkTools.ToInt(IPAddress.Parse("1.2.3.4")));
            Assert.True(NetworkTools.IsLinkLocal(IPAddress.Parse("169.254.7.8")));
            // Only 169.254.x.x counts as link-local; 169.253 is just outside it.
            Assert.False(NetworkTools.IsLinkLocal(IPAddress.Parse("169.253.7.8")));
            Assert.True(NetworkTools.IsLinkBoxCompatible(IPAddress.Parse("172.26.1.2")));
            // 172.26.x.x is accepted and 172.27.x.x is not, and an IPv6 address is rejected.
            Assert.False(NetworkTools.IsLinkBoxCompatible(IPAddress.Parse("172.27.1.2")));
            Assert.False(NetworkTools.IsLinkBoxCompatible(IPAddress.IPv6Loopback));

            // An all-zero mask and the broadcast address are both expected to be rejected with
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => NetworkTools.SuggestAddress(IPAddress.Parse("10.0.0.1"), IPAddress.Any));
            Assert.Throws<ArgumentOutOfRangeException>(() => NetworkTools.SuggestAddress(IPAddress.Broadcast, tMask));
            IPAddress tSuggested = NetworkTools.SuggestAddress(IPAddress.Parse("192.168.1.5"), tMask);
            Assert.True(NetworkTools.IsSameSubNet(tSuggested, IPAddress.Parse("192.168.1.5"), tMask));
            // The suggestion must lie in the given address's subnet without being that address.
            Assert.NotEqual(IPAddress.Parse("192.168.1.5"), tSuggested);
        }

        [Fact]
        public void InterfacesOfThisMachine()
        {
            NetworkInterface[] tNics = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface tUp = tNics.First(aNic => aNic.OperationalStatus == OperationalStatus.Up && aNic.Supports(NetworkInterfaceComponent.IPv4));
            IPv4InterfaceProperties tProperties = NetworkTools.GetIPv4PropFromInterface(tUp);
            Assert.NotNull(tProperties);
            Assert.Null(NetworkTools.GetIPv4PropFromInterface(null));
            Assert.Equal(tUp.Id, NetworkTools.FindNetworkInterface(tNics, tProperties.Index).Id);
            Assert.Null(NetworkTools.FindNetworkInterface(tNics, -5));
            Assert.True(NetworkTools.IsLocalHost(tNics, IPAddress.Loopback));
            Assert.False(NetworkTools.IsLocalHost(tNics, IPAddress.Parse("203.0.113.77")));

            // The mixed-case name "LocalHost" is expected to match, so names are compared without
            // regard to case.
            Assert.True(NetworkTools.IsLocalNameOrIP("LocalHost"));
            Assert.True(NetworkTools.IsLocalNameOrIP(Dns.GetHostName()));
            Assert.True(NetworkTools.IsLocalNameOrIP("127.0.0.1"));
            Assert.True(NetworkTools.IsLocalNameOrIP(OwnNonLoopbackAddress().ToString()));
            Assert.False(NetworkTools.IsLocalNameOrIP("203.0.113.77"));
            Assert.False(NetworkTools.IsLocalNameOrIP("some-other-host"));
        }

        [Fact]
        public void ReachabilityOnTheLoopbackInterface()
        {
            IPAddress tAdapter, tMask, tSuggested;
            Assert.Equal(NetworkTools.ReachableResult.Reachable, NetworkTools.IsReachable(Loopback(), IPAddress.Parse("127.0.0.9"), out tAdapter, out tMask, out tSuggested));

            IPAddress tRemote = IPAddress.Parse("10.1.2.3");
            Assert.Equal(NetworkTools.ReachableResult.Unreachable, NetworkTools.IsReachable(Loopback(), tRemote, out tAdapter, out tMask, out tSuggested));
            Assert.Equal(IPAddress.Loopback, tAdapter);
            Assert.Equal(IPAddress.Parse("255.0.0.0"), tMask);
            Assert.Equal(10, tSuggested.GetAddressBytes()[0]);
            Assert.NotEqual(tRemote, tSuggested);

            // A link-local remote gives WaitOnRemoteAddress with no suggestion, which is
            // IPAddress.Any.
            Assert.Equal(NetworkTools.ReachableResult.WaitOnRemoteAddress, NetworkTools.IsReachable(Loopback(), IPAddress.Parse("169.254.3.4"), out tAdapter, out tMask, out tSuggested));
            Assert.Equal(IPAddress.Any, tSuggested);
        }

        [Fact]
        public void PingToFindBestIPPrefersLoopbackElsePingsTheList()
        {
            // The loopback address wins even though it is second in the list.
            Assert.Equal(IPAddress.Loopback, NetworkTools.PingToFindBestIP(1000, new List<IPAddress> { IPAddress.Parse("127.0.0.2"), IPAddress.Loopback }));

            var tList = new List<IPAddress> { IPAddress.Parse("127.0.0.2"), IPAddress.Parse("127.0.0.3") };
            Assert.Contains(NetworkTools.PingToFindBestIP(2000, tList), tList);

            // An empty list is expected to throw ApplicationException.
            Assert.Throws<ApplicationException>(() => NetworkTools.PingToFindBestIP(1000, new List<IPAddress>()));
        }

        [Fact]
        public void IsPortOpenOnlyForAListeningPort()
        {
            var tListener = new TcpListener(IPAddress.Loopback, 0);
            tListener.Start();
            int tPort = ((IPEndPoint)tListener.LocalEndpoint).Port;
            try
            {
                Assert.True(NetworkTools.IsPortOpen(IPAddress.Loopback, tPort, 2000));
            }
            finally
            {
                tListener.Stop();
            }
            // Once the listener stops, the same port is expected to report closed.
            Assert.False(NetworkTools.IsPortOpen(IPAddress.Loopback, tPort, 2000));
        }

        [Fact]
        public void PingThreadPingsHostsAndSortsThem()
        {
            var tPing = new PingThread();
            tPing.add("udp://127.0.0.3:5000/path", null);
            // Mono pings no IPv6 address, so ::1 never answers here.
            tPing.add("::1", null);
            tPing.add("127.0.0.2", IPAddress.Loopback);
            // Before Start, the operations keep the order of add, and a URI contributes only its
            // host.
            Assert.Equal(new[] { "127.0.0.3", "::1", "127.0.0.2" }, tPing.pingOperations.Select(aOperation => aOperation.mHost).ToArray());

            tPing.Start();
            // Waits in 100 ms steps at most 300 times, about 30 s, for the thread to set
            // mPingDone.
            for (int tWait = 0; tWait < 300 && !tPing.mPingDone; tWait++)
            {
                Thread.Sleep(100);
            }

            Assert.True(tPing.mPingDone);
            Assert.All(tPing.pingOperations.Take(2), aOperation => Assert.InRange(aOperation.mPing, 0, 1000));
            // The answering hosts are expected first, sorted by mAccumulatedPing ascending, and
            // the unanswered ::1 last.
            Assert.True(tPing.pingOperations[0].mAccumulatedPing <= tPing.pingOperations[1].mAccumulatedPing);
            Assert.Equal("::1", tPing.pingOperations[2].mHost);

            var tAborted = new PingThread();
            tAborted.add("127.0.0.2", null);
            tAborted.Start();
            // Aborted right after Start and then given 2 s, the thread is expected never to report
            // done.
            tAborted.Abort();
            Thread.Sleep(2000);
            Assert.False(tAborted.mPingDone);
        }
    }
}
