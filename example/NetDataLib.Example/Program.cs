/*
 * Sends each text argument over UDP on the loopback address to a receiver in the same process. A
 * UdpReceiver deserializes each datagram into a DataPacket for the receiving job, whose callback
 * prints it, while a sending job serializes each packet and hands it to a UdpClient. The receiver
 * is connected before anything is sent, then the program polls the receiving job's count of
 * receives and prints how many packets arrived.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetDataLib;

namespace NetDataLib.Example
{
    /// <summary>
    /// Sends each text given on the command line as a packet of a data transmit job over UDP to
    /// this machine, and receives and prints it with a second job.
    /// Usage: NetDataLib.Example.exe port text [text ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            ClientWarningManager tWarnings = ClientWarningManager.get();
            tWarnings.initialize(false);
            tWarnings.WarningEvent += (aSender, aWarning) => Console.WriteLine("Warning: " + aWarning.Title + ":" + aWarning.Text);

            int tPort;
            // The port must parse as an int and at least one text must follow it, else the program
            // exits with code 1.
            if (aArgs.Length < 2 || !int.TryParse(aArgs[0], out tPort))
            {
                tWarnings.reportError("Wrong port \"" + (aArgs.Length > 0 ? aArgs[0] : "") + "\"; usage: NetDataLib.Example.exe port text [text ...]");
                return 1;
            }

            var tReceivingJob = new DataTransmitJob("Chat", null, null, aPacket =>
            {
                Console.WriteLine("{0}: packet {1}: {2}", aPacket.mJobData.mName, aPacket.mJobData.mSendCounter, Encoding.UTF8.GetString(aPacket.mContentsData.GetBinary()));
                return 0;
            }, FormatterType.RAW, true, -1, false);

            var tReceiver = new UdpReceiver((aData, aLocalEndPoint, aRemoteEndPoint) =>
            {
                DataPacket tPacket = DataSerialization.DeserializePacket(aData);
                // A datagram that doesn't deserialize to a packet is dropped.
                if (tPacket != null)
                {
                    tReceivingJob.Receive(tPacket);
                }
            });
            // Any nonzero result from Connect is taken as failure and gives exit code 2.
            if (tReceiver.Connect(new Uri("udp://127.0.0.1:" + tPort)) != 0)
            {
                return 2;
            }

            using (var tClient = new UdpClient())
            {
                var tSendingJob = new DataTransmitJob("Chat", aPacket =>
                {
                    byte[] tBytes = DataSerialization.SerializePacket(aPacket);
                    return tClient.Send(tBytes, tBytes.Length, "127.0.0.1", tPort);
                }, null, null, FormatterType.RAW, true, -1, false);

                // Index 0 is the port, so the texts start at 1.
                for (int tIndex = 1; tIndex < aArgs.Length; tIndex++)
                {
                    var tContents = new ContentsData { mName = "Text", mType = ContentsType.PAR, mFormatterType = FormatterType.RAW, mOrderIsCritical = true };
                    tContents.SetBinary(Encoding.UTF8.GetBytes(aArgs[tIndex]));
                    tSendingJob.SetSendData(tContents);
                    tSendingJob.Send(false);
                }
            }

            // Polls every 100 ms at most 50 times, about 5 s, and stops once the job has counted
            // one receive per text; with the arguments "5000 hi there" that is 2.
            for (int tWait = 0; tWait < 50 && tReceivingJob.GetNumberOfReceives() < aArgs.Length - 1; tWait++)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("Received {0} of {1} packets", tReceivingJob.GetNumberOfReceives(), aArgs.Length - 1);
            Console.WriteLine("Warning log: " + tWarnings.getLogPath());
            // Returns 0 even when fewer packets arrived than were sent.
            return 0;
        }
    }
}
