/*
 * Drives DataTransmitJob at both ends with in-memory delegates instead of a network: Transport and
 * Process record what a job hands out or dispatches, and a sender can be wired straight into a
 * receiver's Receive. The facts cover send and jobs-total counters, a fetch delegate,
 * interval-only sending, error counts and raw sends, loss and duplicate handling, buffered
 * ordering and receive statistics. xUnit makes a new instance for each fact, so the recording
 * lists start empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace NetDataLib.Tests
{
    public class TransmitTests
    {
        private readonly List<DataPacket> mSent = new List<DataPacket>();
        private readonly List<DataPacket> mProcessed = new List<DataPacket>();
        private readonly List<string> mLossNotified = new List<string>();

        /// <summary>
        /// Returning 1 lets a successful send through a link be seen as the value 1 from SendRaw.
        /// </summary>
        private long Transport(DataPacket aPacket)
        {
            mSent.Add(aPacket);
            return 1;
        }

        private long Process(DataPacket aPacket)
        {
            mProcessed.Add(aPacket);
            return 0;
        }

        private static ContentsData Contents(string aText)
        {
            var tContents = new ContentsData { mOrderIsCritical = true };
            tContents.SetBinary(Encoding.UTF8.GetBytes(aText));
            return tContents;
        }

        private static DataPacket Packet(long aSendCounter, long aJobsTotalCounter = 0)
        {
            return new DataPacket { mJobData = new JobData { mName = "Job", mSendCounter = aSendCounter, mJobsTotalCounter = aJobsTotalCounter }, mContentsData = Contents("c" + aSendCounter) };
        }

        private DataTransmitJob Receiver(bool aAsynchronously)
        {
            // The receiving job has no transport or fetch delegate and dispatches to Process;
            // aAsynchronously decides whether packets wait for ProcessBufferedData.
            var tJob = new DataTransmitJob("Job", null, null, Process, FormatterType.C1, true, -1, aAsynchronously);
            // Loss notifications are recorded by job name.
            tJob.mNotifyWhenPackageLoss = mLossNotified.Add;
            return tJob;
        }

        private List<long> ProcessedCounters()
        {
            return mProcessed.ConvertAll(aPacket => aPacket.mJobData.mSendCounter);
        }

        [Fact]
        public void SentPacketsReachTheReceivingJob()
        {
            DataTransmitJob tReceiver = Receiver(false);
            // The transport delegate passes each packet to the receiver at once, so processing
            // finishes inside each Send call.
            var tSender = new DataTransmitJob("Job", aPacket => { mSent.Add(aPacket); tReceiver.Receive(aPacket); return 1; }, null, null, FormatterType.C1, true, 1000, false);
            tSender.SetSendData(Contents("hello"));

            tSender.Send(false);
            tSender.Send(false);
            tSender.Send(false);

            // Three sends carry counters 0, 1 and 2, and the sender's own JobData ends at 3.
            Assert.Equal(new long[] { 0, 1, 2 }, ProcessedCounters());
            Assert.All(mProcessed, aPacket => Assert.Equal("Job", aPacket.mJobData.mName));
            Assert.All(mProcessed, aPacket => Assert.Equal(HostNameInfo.GetBonjourAndAliveDataName(), aPacket.mSenderId));
            Assert.Equal("hello", Encoding.UTF8.GetString(mProcessed[2].mContentsData.GetBinary()));
            // The jobs-total counter goes up by one with each send.
            Assert.Equal(mSent[0].mJobData.mJobsTotalCounter + 2, mSent[2].mJobData.mJobsTotalCounter);
            // Each sent packet carries its own JobData object, not the job's instance.
            Assert.NotSame(tSender.GetJobData(), mSent[0].mJobData);
            Assert.Equal(3, tSender.GetJobData().mSendCounter);
            Assert.Equal(3, tReceiver.GetNumberOfReceives());
            Assert.Equal(0, tReceiver.GetReceiveErrorCount());
        }

        [Fact]
        public void FetchDelegateDecidesWhatIsSentAndResendStartsAtZero()
        {
            string tNext = "one";
            // The fetch delegate fills mData before each send from whatever tNext holds at that
            // moment.
            var tJob = new DataTransmitJob("Fetch", Transport, (ref ContentsData aContents) => { aContents.mData = tNext; return 0; }, null, FormatterType.C1, true, 1000, false);

            tJob.Send(false);
            tNext = null;
            tJob.Send(false);
            tNext = "two";
            tJob.Send(false);
            tJob.Send(true);

            // Four Send calls give three packets. The call made while the delegate gave null sends
            // nothing and does not move the counter, so "two" gets counter 1. Send(true) then goes
            // out with counter 0 and the SEQUENTIAL layout instead of KV.
            Assert.Equal(new[] { "one", "two", "two" }, mSent.Select(aPacket => aPacket.mContentsData.mData));
            Assert.Equal(new long[] { 0, 1, 0 }, mSent.Select(aPacket => aPacket.mJobData.mSendCounter));
            Assert.Equal(new[] { LayoutKind.KV, LayoutKind.KV, LayoutKind.SEQUENTIAL }, mSent.Select(aPacket => aPacket.mContentsData.mLayoutKind).ToArray());

            // Adding a transport link makes the next ordinary send start over at counter 0 with
            // the SEQUENTIAL layout.
            tJob.AddTransportationLink(Transport);
            tJob.Send(false);
            Assert.Equal(0, mSent[mSent.Count - 1].mJobData.mSendCounter);
            Assert.Equal(LayoutKind.SEQUENTIAL, mSent[mSent.Count - 1].mContentsData.mLayoutKind);
        }

        [Fact]
        public void IntervalOnlyJobWaitsForItsInterval()
        {
            // Each call returns a number near the 100000 given here, and the second call, made
            // right after the first, sends nothing.
            var tJob = new DataTransmitJob("Interval", Transport, null, null, FormatterType.C1, false, 100000, false);
            tJob.SetSendData(Contents("x"));

            long tFirst = tJob.Send(false);
            long tSecond = tJob.Send(false);

            Assert.Single(mSent);
            Assert.InRange(tFirst, 90000, 100000);
            Assert.InRange(tSecond, 90000, 100000);
        }

        [Fact]
        public void SendErrorsAndRawSends()
        {
            var tRaw = new List<byte[]>();
            // The transport answers 0, and the raw delegate records the bytes and returns their
            // length.
            var tJob = new DataTransmitJob("Errors", aPacket => 0, null, null, FormatterType.C1, true, 1000, false, aData => { tRaw.Add(aData); return aData.Length; });
            tJob.SetSendData(Contents("x"));

            // Null contents give -10 and one send error, and the send counter does not move.
            Assert.Equal(-10, tJob.SendRaw((ContentsData)null));
            Assert.Equal(1, tJob.GetSendErrorCount());
            Assert.Equal(0, tJob.GetJobData().mSendCounter);
            Assert.Equal(3, tJob.SendRaw(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(tRaw));

            // A job without a transport answers -10 for both kinds of raw send until a link is
            // added, and again after it is removed. That is three errors in its total.
            var tUnlinked = new DataTransmitJob("Unlinked", null, null, null, FormatterType.C1, true, 1000, false);
            Assert.Equal(-10, tUnlinked.SendRaw(Contents("x")));
            Assert.Equal(-10, tUnlinked.SendRaw(new byte[] { 1 }));
            tUnlinked.AddTransportationLink(Transport);
            Assert.Equal(1, tUnlinked.SendRaw(Contents("x")));
            tUnlinked.RemoveTransportationLink(Transport);
            Assert.Equal(-10, tUnlinked.SendRaw(Contents("x")));
            Assert.Single(mSent);
            Assert.Equal(3, tUnlinked.GetTotalSendErrorCount());
        }

        [Fact]
        public void LossResetsUntilCounterZeroAndDuplicatesAreDropped()
        {
            DataTransmitJob tJob = Receiver(false);

            // Trace: 0 and 1 are processed; the gap to 3 sends one loss notice, and 3 and 4 are
            // dropped until counter 0 starts over; 0 and 1 are processed; the repeated 1 is
            // dropped; the final 0 is processed. That gives five dispatches and one receive error.
            foreach (long tCounter in new long[] { 0, 1, 3, 4, 0, 1, 1, 0 })
            {
                tJob.Receive(Packet(tCounter));
            }

            Assert.Equal(new long[] { 0, 1, 0, 1, 0 }, ProcessedCounters());
            Assert.Equal(new[] { "Job" }, mLossNotified);
            Assert.Equal(1, tJob.GetReceiveErrorCount());
            Assert.Equal(1, tJob.GetTotalReceiveErrorCount());
            Assert.Equal(5, tJob.GetNumberOfReceives());
        }

        [Fact]
        public void BufferedPacketsAreDispatchedInSendOrder()
        {
            DataTransmitJob tJob = Receiver(true);

            // The asynchronous receiver holds packets until ProcessBufferedData. It then
            // dispatches the one without JobData first and the rest in send order, reporting no
            // loss even though they arrived out of order.
            tJob.Receive(Packet(2, 12));
            tJob.Receive(Packet(0, 10));
            tJob.Receive(new DataPacket { mContentsData = Contents("no job data") });
            tJob.Receive(Packet(1, 11));
            Assert.Empty(mProcessed);
            tJob.ProcessBufferedData();

            Assert.Null(mProcessed[0].mJobData);
            mProcessed.RemoveAt(0);
            Assert.Equal(new long[] { 0, 1, 2 }, ProcessedCounters());
            Assert.Empty(mLossNotified);
        }

        [Fact]
        public void ReceiveStatisticsFollowAndReset()
        {
            DataTransmitJob tJob = Receiver(false);
            // Before any receive, both timing queries answer -1.
            Assert.Equal(-1, tJob.GetTimeSinceLastReceive());
            Assert.Equal(-1, tJob.GetAverageTimeBetweenReceives());

            // Four receives about 100 ms apart; the ranges below allow for jitter.
            for (int tCounter = 0; tCounter < 4; tCounter++)
            {
                if (tCounter > 0)
                {
                    Thread.Sleep(100);
                }
                tJob.Receive(Packet(tCounter));
            }

            Assert.InRange(tJob.GetAverageTimeBetweenReceives(), 95, 1000);
            Assert.InRange(tJob.GetTimeSinceLastReceive(), 0, 1000);
            Assert.InRange(tJob.GetActualReceiveFrequency(), 1, 45);
            Assert.Equal(4, tJob.GetTotalNumberOfReceives());

            // Counter 9 after 3 is a gap and counts as a receive error. ResetStatistics clears the
            // current counts and frequency but keeps the totals: 4 receives, since the dropped
            // packet is not counted, and 1 error.
            tJob.Receive(Packet(9));
            tJob.ResetStatistics();
            Assert.Equal(0, tJob.GetNumberOfReceives());
            Assert.Equal(0, tJob.GetReceiveErrorCount());
            Assert.Equal(0, tJob.GetActualReceiveFrequency());
            Assert.Equal(4, tJob.GetTotalNumberOfReceives());
            Assert.Equal(1, tJob.GetTotalReceiveErrorCount());
        }
    }
}
