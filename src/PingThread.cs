using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net;

using Lleap.Common.Configs;

namespace NetDataLib
{
  /// <summary>
  /// Ping operation, one ping to a specific host
  /// </summary>
  public class PingOperation
  {
    public String     mHost;
    public IPAddress  mLocalAddress;
    public bool       mPingDone;
    /// <summary>
    /// -1 means no reply has been recorded yet.
    /// </summary>
    public int        mPing                 = -1;
    public int        mPreviousPing         = -1;
    /// <summary>
    /// Sum of the last two rounds' results, as set in DoPingCompleted.
    /// </summary>
    public int        mAccumulatedPing      = -1;

    public PingOperation(String aHost, IPAddress aLocalAddress)
    {
      mHost = aHost;
      mLocalAddress = aLocalAddress;
    }

  }

  /// <summary>
  /// Compare Ping operations (sort by mAccumulatedPing).
  /// </summary>
  class PingOperationComparer : IComparer<PingOperation>
  {
    /// <summary>
    /// Nulls sort first, then the rest in ascending mAccumulatedPing order, with hosts that never
    /// answered (still -1) last.
    /// </summary>
    public int Compare(PingOperation x, PingOperation y)
    {
      if (x == null)
      {
        if (y == null)
        {
          return 0;
        }
        else
        {
          return -1;
        }
      }
      else
      {
        if (y == null)
        {
          return 1;
        }
        else
        {
          int retval = (x.mAccumulatedPing < 0).CompareTo(y.mAccumulatedPing < 0);
          if (retval == 0)
          {
            retval = x.mAccumulatedPing.CompareTo(y.mAccumulatedPing);
          }
          return retval;
        }
      }
    }
  }

  /// <summary>
  /// Manager for calling ping operation to many hosts 
  /// and sorting them after ping time.
  /// </summary>
  public class PingThread
  {
    private Thread mThread;
    public  List<PingOperation> pingOperations;
    private AutoResetEvent waiter;

    /// <summary>
    /// Any ping to a host with pingtime > mPingTimeout will be dismissed
    /// </summary>
    private int mPingTimeout = 4000;
    public bool mPingDone;
    private int mNumberOfPings = 8;
    PingOperationComparer mPingOperationComparer;

    /// <summary>
    /// Create ping thread manager
    /// </summary>
    public PingThread()
    {
      // A background thread, so it does not keep the process alive.
      mThread = new Thread(this.run);
      mThread.IsBackground = true;
      mThread.Name = "PingThread";
      waiter = new AutoResetEvent(false);
      pingOperations = new List<PingOperation>();
      mPingDone = false;

      // Optional settings. A value that is not an integer makes int.Parse throw, so the
      // constructor fails.
      string s = System.Configuration.ConfigurationManager.AppSettings["pingMaxTimeout"];
      if (s != null && s != "")
      {
        mPingTimeout = int.Parse(s);
      }

      s = System.Configuration.ConfigurationManager.AppSettings["numberOfPings"];
      if (s != null && s != "")
      {
        mNumberOfPings = int.Parse(s);
      }

      mPingOperationComparer = new PingOperationComparer();
    }

    /// <summary>
    /// Invoke the tread (start pinging the hosts)
    /// </summary>
    public void Start()
    {
      mThread.Start();
    }

    public void Abort()
    {
      mThread.Abort();
    }

    /// <summary>
    /// Add a host to the operation list
    /// </summary>
    /// <param name="host">Host name or ip-address</param>
    public void add(string host,IPAddress localAddress)
    {
      // strip of anything from an url
      if (host.Contains("://"))
      {
        host = host.Substring(host.IndexOf("://") + 3);
      }

      // strip of the path at the end
      if (host.Contains("/"))
      {
        host = host.Substring(0 , host.IndexOf("/"));
      }

      // strip of the port at the end; an IPv6 address, with more than one colon, is kept whole
      if (host.Contains(":") && host.IndexOf(":") == host.LastIndexOf(":"))
      {
        host = host.Substring(0, host.IndexOf(":"));
      }


      lock (pingOperations)
      {
        pingOperations.Add(new PingOperation(host, localAddress));
      }
    }

    /// <summary>
    /// Ping thread, operated for each host
    /// </summary>
    public void run()
    {
      // At most mNumberOfPings rounds, eight unless the numberOfPings setting says otherwise. Each
      // round pings all hosts and waits for every reply or for mPingTimeout + 20 ms.
      int loopCount = mNumberOfPings;
      while (loopCount > 0)
      {
        // The lock is held while sending, so completion callbacks, which take the same lock, wait
        // until every ping of the round has been queued.
        lock (this.pingOperations)
        {
          foreach (PingOperation operation in pingOperations)
          {
            Ping pingSender = null;
            try
            {
              pingSender = new Ping();
              pingSender.PingCompleted += new PingCompletedEventHandler(this.PingCompletedCallback);
              pingSender.SendAsync(operation.mHost,
                            // Number of milliseconds if no response.
                            mPingTimeout,
                            // Token
                            operation);
            }
            catch(Exception e)
            {
              ClientWarningManager.get().reportException(e,"Ping exception");
              // No completion callback runs for this send, so its Ping is released here.
              pingSender?.Dispose();
              // A send that throws counts as done with the timeout value, so the round can still
              // complete.
              operation.mPing = mPingTimeout;
              operation.mPingDone = true;
              continue;
            }
          }
        }

        if (pingOperations.Count > 0)
        {
          waiter.WaitOne(mPingTimeout + 20);
        }

        lock (this.pingOperations)
        {
          foreach (PingOperation operation in pingOperations)
          {
            operation.mPingDone = false;
            // Stops early once any host answered within 2 ms in two consecutive rounds; the
            // decrement below then takes loopCount to -1.
            if (operation.mPing >=0 && operation.mPing <= 2
              && operation.mPreviousPing >= 0 && operation.mPreviousPing <= 2)
            {
              loopCount = 0;
            }
          }

          loopCount--;
        }
      }

      // Sorted once after the last round, under the lock that add and the callbacks take.
      // mPingDone tells other threads the order is final.
      lock (this.pingOperations)
      {
        pingOperations.Sort(mPingOperationComparer);
      }
      mPingDone = true;
    }

    private void DoPingCompleted(PingOperation operation, PingReply reply)
    {
      lock (this.pingOperations)
      {
        operation.mPingDone = true;
        operation.mPreviousPing = operation.mPing;
        // Preset to the timeout so a failed or missing reply counts as a full timeout.
        operation.mPing = mPingTimeout;

        // PingReply is null if host could not be found.
        // Check for null before checking reply.Status.
        if (reply != null)
        {
          if (reply.Status == IPStatus.Success)
          {
            operation.mPing = (int)reply.RoundtripTime;
            // Replies of 3 ms then 5 ms give 8. A first success gives -1 + rtt, and a success
            // after a failed round gives mPingTimeout + rtt. A failed round leaves the sum
            // unchanged.
            operation.mAccumulatedPing = operation.mPreviousPing + operation.mPing;
          }
        }

        int donePings = 0;
        foreach (PingOperation o in pingOperations)
        {
          if (o.mPingDone)
          {
            donePings++;
          }
        }

        // Set only when every operation in the round is done, including those marked done after a
        // send exception.
        if (donePings == pingOperations.Count)
        {
          waiter.Set();
        }
      }

      if (reply != null)
      {
        if (reply.Status == IPStatus.Success)
        {
          Console.WriteLine("Ping: " + "from " + operation.mLocalAddress?.ToString()
                            + " to " + operation.mHost + " returned " + reply.RoundtripTime.ToString());
          return;
        }
      }
      Console.WriteLine("Ping: " + "from " + operation.mLocalAddress?.ToString()
                        + " to " + operation.mHost + " timed out ");
    }

    // Method to handle Ping.SendAsyncCallback event.
    // The sender and e arguments provide access to
    // header information.
    private void PingCompletedCallback(object sender, PingCompletedEventArgs e)
    {
      if (e.Cancelled)
      {
        Console.WriteLine("Ping canceled.");
      }

      // If an error occurred, send the user the error message.
      if (e.Error != null)
      {
        Console.WriteLine("Ping failed:");
        Console.WriteLine(e.Error.ToString());
      }
      
      // Cancelled or failed pings still go through DoPingCompleted so the round can finish; a null
      // reply there counts as a timeout.
      DoPingCompleted((PingOperation)e.UserState, e.Reply);

      // Each send uses its own Ping, which is released here once handled.
      try
      {
        ((Ping)sender).Dispose();
      }
      catch (Exception ex)
      {
        ClientWarningManager.get().reportException(ex);
      }
    }
  }
}
