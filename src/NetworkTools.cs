using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

using Lleap.Common.Abstractions;

using Lleap.Common.Logger;

namespace NetDataLib
{
  /// <summary>
  /// Helpers for IPv4 subnet checks, reachability decisions, address suggestion, fastest-address
  /// selection and port probing. Most methods read only the first four address bytes, so they
  /// assume IPv4 input.
  /// </summary>
  public static class NetworkTools
  {
    public static Boolean IsSameSubNet(IPAddress ip1, IPAddress ip2, IPAddress mask)
    {
      uint m = ToInt(mask);
      return (ToInt(ip1) & m) == (ToInt(ip2) & m);
    }

    /// <summary>
    /// Convert IPv4 to uint
    /// </summary>
    /// <param name="address">Address to convert</param>
    /// <returns>The uint</returns>
    public static uint ToInt(IPAddress address)
    {
      // Needs at least four bytes; for an IPv6 address only the first four of sixteen are used.
      byte[] addressBytes = address.GetAddressBytes( );
      return ( (uint)addressBytes[3] << 24 ) + ( (uint)addressBytes[2] << 16 ) + ( (uint)addressBytes[1] << 8 ) + ( addressBytes[0] );
    }

    /// <summary>
    /// Is an address in a range used for link-local addresses?
    /// </summary>
    /// <param name="ip">The IP address to test</param>
    /// <returns>True, if the address is a link-local address</returns>
    public static Boolean IsLinkLocal(IPAddress ip)
    {
      byte[] addressBytes = ip.GetAddressBytes();
      // Only the first two bytes are tested, so any 169.254.x.x address counts.
      if (addressBytes[0] == 169 && addressBytes[1] == 254)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the IPv4 mask used by LinkBoxes
    /// </summary>
    public static IPAddress LinkBoxIPv4Mask
    {
      get
      {
        return new IPAddress(new byte[] {255, 255, 0, 0 });
      }
    }

    /// <summary>
    /// Returns the IPv4 network used by LinkBoxes
    /// </summary>
    public static IPAddress LinkBoxIPv4Network
    {
      get
      {
        return new IPAddress(new byte[] { 172, 26, 0, 0 });
      }
    }

    /// <summary>
    /// Is an IP considered part of the LinkBoxes network?
    /// </summary>
    /// <returns>True, if it is a part of the LinkBoxes network</returns>
    public static bool IsLinkBoxCompatible(IPAddress ip)
    {
      // only IPv4 is supported by LinkBoxes
      if(ip.AddressFamily != AddressFamily.InterNetwork)
      {
        return false;
      }

      byte[] addressBytes = ip.GetAddressBytes();
      if (addressBytes[0] == 172 && addressBytes[1] == 26)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Get the IPv4 properties for a network interface, if any
    /// </summary>
    /// <param name="nic">The network interface</param>
    public static IPv4InterfaceProperties GetIPv4PropFromInterface(NetworkInterface nic)
    {
      // Every rejection yields null rather than an exception, so callers can skip an interface
      // with a single null test.
      if (nic == null)
      {
        return null;
      }

      // based on the recommendations in http://msdn.microsoft.com/en-us/library/system.net.networkinformation.networkinterface.supportsmulticast.aspx

      // only proceed with interfaces that are operational
      if (nic.OperationalStatus != OperationalStatus.Up)
      {
        return null;
      }

      // only proceed with interfaces that are capable of doing IPv4
      if (!nic.Supports(NetworkInterfaceComponent.IPv4))
      {
        return null;
      }

      // read the interface properties
      try
      {
        IPInterfaceProperties ifaceProp = nic.GetIPProperties();

        // skip interfaces with no properties
        if (ifaceProp == null)
        {
          return null;
        }

        // get the IPv4 properties
        IPv4InterfaceProperties ipv4Prop = ifaceProp.GetIPv4Properties();

        // still have a chance of interfaces with no IPv4 properties even after the above checks
        if (ipv4Prop == null)
        {
          return null;
        }

        // return the interface properties
        return ipv4Prop;
      }
      catch(NetworkInformationException)
      {
        // this shouldn't happen, so we return null
        return null;
      }
    }

    /// <summary>
    /// Is an address one of the addresses of this localhost?
    /// </summary>
    /// <param name="nifs">List of network interfaces</param>
    /// <param name="address">Address to test if it's one of the local addresses</param>
    /// <returns></returns>
    public static Boolean IsLocalHost(NetworkInterface[] nifs,IPAddress address)
    {
      // Scans every unicast address of every interface given, whatever its operational status or
      // address family. An empty array gives false.
      foreach(var nif in nifs)
      {
        var properties = nif.GetIPProperties();
        if(properties  != null)
        {
          foreach(var ip in properties.UnicastAddresses)
          {
            if(ip.Address.Equals(address))
            {
              return true;
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Find a network interface using an id from its IPv4 properties.
    /// </summary>
    /// <param name="networkInterfaces">List of network interfaces</param>
    /// <param name="networkInterfaceIndex">The interface id</param>
    /// <returns>the matching network interface, if any</returns>
    public static NetworkInterface FindNetworkInterface(NetworkInterface[] networkInterfaces,int networkInterfaceIndex)
    {
      // Only interfaces that are up and support IPv4 can match, since GetIPv4PropFromInterface
      // returns null for the rest. The first match wins.
      foreach( var networkInterface in networkInterfaces )
      {
        IPv4InterfaceProperties ipv4InterfaceProperties = GetIPv4PropFromInterface( networkInterface );
        if( ipv4InterfaceProperties != null && networkInterfaceIndex == ipv4InterfaceProperties.Index )
        {
          return networkInterface;
        }
      }

      // no match found
      return null;
    }

    /// <summary>
    /// True when the interface's registry entry lists "Alternate_" followed by its id under
    /// ActiveConfigurations. A missing key or value, or a value that is neither a string nor a
    /// string array, gives false.
    /// </summary>
    private static Boolean HasAlternate(String nicid)
    {
      Boolean retval = false;
      var local = RegistryAccessor.LocalMachine;
      var key = local.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + nicid, false);
      if(key != null)
      {
        var o = key.GetValue("ActiveConfigurations", null);
        // The key is closed straight after the read; the value already fetched stays usable.
        key.Dispose();

        if( o == null)
        {
          return false;
        }

        // The value may be stored as a single string or as a multi-string; both are turned into an
        // array here.
        var array = (o as string) == null ? o as string[] : new[] { o as string};
        if(array == null)
        {
          return false;
        }

        foreach (var value in array)
        {
          if (value == null)
          {
            continue;
          }

          if (value == "Alternate_" + nicid)
          {
            retval = true;
          }
        }
      }
      local.Dispose();
      return retval;
    }

    private static IPAddress GetDefaultSubnetMaskFromIPv4(IPAddress address)
    {
      byte firstByte = address.GetAddressBytes()[0];

      // class A
      if((firstByte & 0x80) == 0)
      {
        return new IPAddress(new byte[] { 255,0,0,0 });
      }

      // class B
      if ((firstByte & 0xc0) == 0x80)
      {
        return new IPAddress(new byte[] { 255 ,255,0,0 });
      }

      // default to class C
      return new IPAddress(new byte[] { 255, 255, 255, 0 });
    }

    /// <summary>
    /// Reachable and Unreachable are final answers. The two Wait values ask the caller to hold off
    /// until an address has been assigned.
    /// </summary>
    public enum ReachableResult
    {
      Reachable          = 0,
      Unreachable        = 1,
      WaitOnRemoteAddress= 2,
      WaitOnLocalAddress = 3
    }

    public static ReachableResult IsReachable(NetworkInterface networkInterface, IPAddress remoteAddress, out IPAddress adapterAddress, out IPAddress suggestedMask, out IPAddress suggestedAddress)
    {
      // All three outputs start as Any so every return path leaves them set. Only the Unreachable
      // path fills in the two suggestions.
      adapterAddress = IPAddress.Any;
      suggestedMask = IPAddress.Any;
      suggestedAddress = IPAddress.Any;

      if (IPAddress.IsLoopback(remoteAddress))
      {
        Log.Info("{0} is always reachable", remoteAddress);
        return ReachableResult.Reachable;
      }

      IPInterfaceProperties localProp = networkInterface.GetIPProperties();
      if (localProp == null)
      {
        throw new ApplicationException(string.Format("Unable to get network properties for interface {0}", networkInterface.Name));
      }

      // Returns on the first IPv4 address found on the remote's subnet; non-IPv4 addresses are
      // skipped.
      foreach (var local in localProp.UnicastAddresses)
      {
        IPAddress localAddress = local.Address;
        // skip if not IPv4
        if (AddressFamily.InterNetwork != localAddress.AddressFamily)
        {
          continue;
        }

        IPAddress localMask = local.IPv4Mask;
        // After the loop this holds the last IPv4 address tried, and that is the address the
        // link-local test below examines. With no IPv4 address it stays Any, which is not
        // link-local.
        adapterAddress = localAddress;

        Boolean sameSubNet = IsSameSubNet(localAddress, remoteAddress, localMask);
        Log.Info("Is {0} on same subnet as {1} with mask {2} ? : {3}", localAddress, remoteAddress, localMask, sameSubNet);
        if (sameSubNet)
        {
          return ReachableResult.Reachable;
        }
      }

      Log.Info("Detected address {0} was not on same subnet as network interface {1}", remoteAddress, networkInterface.Name);

      // The order of the two Wait checks matters. A link-local remote without an alternate
      // configuration waits on the remote before the local address is considered.
      Boolean remoteAddressIsLinkLocal = IsLinkLocal(remoteAddress);
      Boolean localAddressIsLinkLocal  = IsLinkLocal(adapterAddress);
      Boolean hasAlternateConfiguration = HasAlternate(networkInterface.Id);

      Log.Info("Detected address {0} is a link local address = {1}", remoteAddress, remoteAddressIsLinkLocal);
      Log.Info("Local adapter address {0} is a link local address = {1}", adapterAddress, localAddressIsLinkLocal);
      Log.Info("Local adapter has an alternate configuration = {0}", hasAlternateConfiguration);

      // If remote address is link-local,
      //  and our network interface has no static address reserved for the alternate addres.
      // It's likely that the remote address is obtained via DCHP,
      // and has not yet fully been initialized. In this case we should not
      // show the error window saying that the address is unreachable.
      // Instead we return a special case, saying that we should wait for
      // the address to be supplied before letting the user connect.
      if (remoteAddressIsLinkLocal && !hasAlternateConfiguration)
      {
        Log.Info("Detected address {0} is a link-local address, and our network interface {1} does not have an alternate configuration, so we assume the remote address will soon get its DHCP address", remoteAddress, networkInterface.Name);
        return ReachableResult.WaitOnRemoteAddress;
      }

      // If our own local address is not reachable,
      // and we still have not gotten the required new address - 
      // try yet again. In some rare situations, a LinkBox can get stuck
      // in a situation where it is unable to correctly get the new address.
      // In that case the LinkBox is deadlocked, and the only way to fix it
      // is to reboot it.
      if (localAddressIsLinkLocal && hasAlternateConfiguration)
      {
        Log.Info("Detected that our network interface {0} has a link local address {1} and has an alternate configuration, so we need to wait until the network interface has obtained the alternate configuration", networkInterface.Name, adapterAddress);
        return ReachableResult.WaitOnLocalAddress;
      }

      suggestedMask    = GetDefaultSubnetMaskFromIPv4(remoteAddress);
      suggestedAddress = SuggestAddress(remoteAddress, suggestedMask);

      Log.Info("Not reachable, suggesting address {0} instead", suggestedAddress);
      return ReachableResult.Unreachable;
    }

    public static IPAddress SuggestAddress(IPAddress address, IPAddress mask)
    {
      // Rejects the Any and Broadcast instances and non-IPv4 values for both arguments before any
      // bit arithmetic.
      if (mask == IPAddress.Any || mask == IPAddress.Broadcast || mask.AddressFamily != AddressFamily.InterNetwork)
      {
        throw new ArgumentOutOfRangeException("mask");
      }

      if (address == IPAddress.Any || address == IPAddress.Broadcast || address.AddressFamily != AddressFamily.InterNetwork)
      {
        throw new ArgumentOutOfRangeException("address");
      }

      Random r = new Random();
      uint intAddress = ToInt(address);
      uint intMask = ToInt(mask);
      uint intSuggestion;
      // keep assigning random address in this low class till we find a unique one that is not
      // the subnet's network address (all host bits zero)
      do
      {
        // Random.Next is never negative, so bit 31 is always 0. In ToInt's layout that is the top
        // bit of the last octet, so with a /24 mask the suggested last octet is always 0–127.
        uint n = (uint)r.Next();
        intSuggestion = (intAddress & intMask) | (n & ~intMask);
      } while (intSuggestion == intAddress || intSuggestion == (intAddress & intMask));

      // convert to IPAddress
      return new IPAddress(intSuggestion);
    }

    /// <summary>
    /// Ping a list of IP addresses to find the best one. A LinkBox with several network interfaces
    /// might have multiple addresses... 
    /// <remarks>It's naturally a big advantage to have only one address in most cases!</remarks> 
    /// This function is called "Best", In fact it really returns the quickest.
    /// </summary>
    /// <returns>The IP address</returns>
    public static IPAddress PingToFindBestIP(int timeout, List<IPAddress> list)
    {
      // A null or empty list is an error. A null result further down means instead that no address
      // answered in time.
      if (list == null || list.Count == 0)
      {
        throw new ApplicationException("PingToFindBestIP called with null/empty argument");
      }

      Log.Info("Ping to find best address among: {0}", string.Join(", ", list.ConvertAll(i => i.ToString()).ToArray()));

      // if there's a 127.0.0.1, always go for that one
      if (list.Contains(IPAddress.Loopback))
      {
        Log.Info("Ping skipped since loopback is preferred");
        return IPAddress.Loopback;
      }

      // remember the number of ping tasks pending, set the event when they are done
      int scount = list.Count;
      // Signalled by whichever ping thread finishes last.
      AutoResetEvent ev = new AutoResetEvent(false);

      // shortest ping time
      IPAddress best = null;
      // Starts above any round trip a successful reply can report, so the first success always
      // replaces it.
      int shortest = 10 * timeout;

      foreach (var address in list)
      {
        // queue all ping requests at once and select the quickest one
        new System.Threading.Thread(new ParameterizedThreadStart((o) =>
        {
          // Each address gets its own thread, so the total wait is about one timeout rather than
          // one per address.
          PingReply reply;
          var sw = new System.Diagnostics.Stopwatch();
          
          sw.Start();
          
          try
          {
            using (Ping ping = new Ping( ))
            {
              reply = ping.Send(address, timeout);
            }
            sw.Stop( );

            if (reply.Status == IPStatus.Success)
            {
              Log.Info("Ping returned from {0} at time {1} ms, with status {2}", address, reply.RoundtripTime, reply.Status.ToString());

              // found a faster response, save it
              lock (ev)
              {
                // Guarded by the same lock as the counter. On equal times, the reply that took the
                // lock first is kept.
                if(reply.RoundtripTime < shortest)
                {
                  best = address;
                  shortest = (int)reply.RoundtripTime;
                }
              }
            }
            else
            {
              // For a timeout the format has only two placeholders, so the status argument is
              // ignored and the configured timeout is shown instead of the elapsed time.
              Log.Info(
                (reply.Status == IPStatus.TimedOut)
                  ? "Ping from {0} timed out after {1} ms"
                  : "Ping returned from {0} at time {1} ms, with status {2}",
                address, (reply.Status == IPStatus.TimedOut) ? timeout : (int)sw.ElapsedMilliseconds, reply.Status.ToString());
            }
          }
          catch (Exception e)
          {
            sw.Stop( );

            Log.Info("Ping to {0} failed after {1} ms, with exception {2}, ", address, sw.ElapsedMilliseconds, e.ToString());
          }
          finally
          {
            lock (ev)
            {
              // if all done, singal it
              if (--scount <= 0)
              {
                // The counter is decremented in finally, so a thread that threw still counts as
                // done. Only the last thread sets the event.
                ev.Set();
              }
            }
          }
        })).Start();
      }

      // wait until all ping responses has been received
      // or just give a reasonable amount of time time
      ev.WaitOne(5 * timeout);

      // The wait above is capped at five times the timeout. When it runs out, best holds the
      // fastest reply seen so far, or null if none succeeded.
      Log.Info("Best address is: {0}", best);

      return best;
    }

    /// <summary>
    /// Test if a port is open. This function does not throw exceptions in case it fails but just returns false.
    /// </summary>
    /// <param name="address">Address to the endpoint</param>
    /// <param name="port">Port for the endpoint</param>
    /// <returns>True if the port is open</returns>
    public static Boolean IsPortOpen(IPAddress address, int port, int timeout)
    {
      // IPv4 stream socket only.
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      try
      {
        // Non-blocking, so Connect returns at once instead of waiting for the system's connect
        // timeout.
        socket.Blocking = false;
        // On a non-blocking socket, Connect normally throws a SocketException with code 10035,
        // Winsock's would-block result, while the connect is still in progress. Any other code
        // means the connect failed.
        socket.Connect(address, port);
        socket.Close();
        return true;
      }
      catch (SocketException e)
      {
        // this shouldn't happen
        if (e.ErrorCode != (int)SocketError.WouldBlock)
        {
          socket.Close();
          return false;
        }

        // this is the only point where we actually wait for the connection to succeed - we return the result of the test here
        if (!socket.Poll(timeout * 1000, SelectMode.SelectWrite) || socket.Poll(0, SelectMode.SelectError))
        {
          // Reached when the socket did not become writable in time, or when the connect was
          // refused, which some stacks report as writable with an error. Poll takes microseconds,
          // hence timeout * 1000, so 500 ms waits 500000 µs.
          socket.Close();
          return false;
        }

        // the connection succeeded, so we just close the socket and return true
        socket.Close();
        return true;
      }
    }

    /// <summary>
    /// Is a location identified by DNS or TCP/IP is a LIU on this computer
    /// </summary>
    /// <param name="name">Name or address of the location</param>
    /// <returns></returns>
    public static Boolean IsLocalNameOrIP(String name)
    {
      // name must not be null. The checks run cheapest first: the literal "localhost" in any case,
      // then the name from HostNameInfo.GetBonjourAndAliveDataName ignoring case, then parsable
      // addresses, loopback and the addresses of all interfaces. Other host names are not resolved
      // and give false.
      if ("localhost" == name.ToLower())
      {
        return true;
      }

      if (name.Equals(HostNameInfo.GetBonjourAndAliveDataName(), StringComparison.InvariantCultureIgnoreCase))
      {
        return true;
      }

      IPAddress address;
      if(!IPAddress.TryParse(name,out address))
      {
        return false;
      }

      if(IPAddress.IsLoopback(address))
      {
        return true;
      }

      // Unlike IsLocalHost, this queries the interfaces itself on every call.
      var nics = NetworkInterface.GetAllNetworkInterfaces();
      foreach (var nic in nics)
      {
        var props = nic.GetIPProperties();
        if (props != null)
        {
          foreach (UnicastIPAddressInformation ip in props.UnicastAddresses)
          {
            if (ip.Address.Equals(address))
            {
              return true;
            }
          }
        }
      }

      return false;
    }
  }
}
