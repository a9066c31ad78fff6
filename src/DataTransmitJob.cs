/*
 * Sends and receives data packets for one named job and keeps counters on both. Send gets the
 * contents either from the data stored by SetSendData or from the fetch delegate, and SendRaw
 * wraps them in a DataPacket that carries a copy of the job counters and a process-wide sequence
 * number before handing it to the send delegates. On the receive side, Receive either processes a
 * packet at once or inserts it into a queue sorted by that sequence number, and
 * ProcessBufferedData drains the queue. ProcessPacket checks that send counters of order-critical
 * packets are consecutive, drops duplicates and enters a reset on a gap. During a reset it ignores
 * packets until one with send counter 0 arrives, which a forced Send produces. Thresholds, log
 * caps and the statistics interval come from app settings, and static counters shared by every
 * instance limit how many log entries are written.
 */
using System.Collections.Generic;
using System;
using System.Threading;
using System.Diagnostics;

namespace NetDataLib
{
    /// <summary>
    /// Only the receive queue and the packet-building step in SendRaw are guarded by locks. The
    /// other counters, flags and statistics fields are read and written without locking.
    /// </summary>
    public class DataTransmitJob
    {
        /// <summary>
        /// Orders packets by the sender's process-wide send counter. Null packets sort before all
        /// others, then packets without job data.
        /// </summary>
        private class PacketComparer : System.Collections.Generic.IComparer<DataPacket> 
        {
            /// <summary>
            /// Orders by mJobsTotalCounter, the static sequence number SendRaw stamps on each
            /// packet, so queued packets come out in the order they were built in the sending
            /// process.
            /// </summary>
            public int Compare(DataPacket x, DataPacket y)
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
                else    // x is not null
                {
                    if (y == null)
                    {
                        return 1;
                    }
                    else    // y is not null
                    {
                        // A packet without job data counts as sequence 0 and so ties with any
                        // other such packet. For a tie, BinarySearch in Receive returns the index
                        // of an equal entry, and the new packet is inserted in front of it.
                        return (x.mJobData?.mJobsTotalCounter ?? 0).CompareTo(y.mJobData?.mJobsTotalCounter ?? 0);
                    }
                }
            }
        }

    	// accumulative variables
	    private static long mAccumulatedSendCounter;
        /// <summary>
        /// Shared by every instance. Receive and ProcessPacket each add one per latency over
        /// threshold, and both checks stop once it passes mMaxLatencyLogEntries. With a maximum of
        /// 3, counts 0 to 2 write entries, count 3 writes the cease notice, and from 4 onward the
        /// whole latency block is skipped.
        /// </summary>
        private static long mAccumulatedLatencyLogCounter;
        /// <summary>
        /// Shared by every instance and capping only the log lines. Duplicates are still dropped
        /// after the cap, just silently.
        /// </summary>
        private static long mAccumulatedDuplicateLogCounter;

        /// <summary>
        /// Static, so the two format description lines are written only by the first instance
        /// constructed in the process.
        /// </summary>
        static bool mLatencyLogFormatHeaderPrinted;

        /// <summary>
        /// When true, SendRaw traces each SPEEX packet with the milliseconds since this instance's
        /// previous SPEEX send and the packet's sequence numbers.
        /// </summary>
        public static bool logTxSendRawSpeexFrames;

    	// callbacks
    	private DataPacketDelegate mOnProcessReceivedDataDelegate;
    	/// <summary>
    	/// Several transports can be combined into this multicast delegate by
    	/// AddTransportationLink. Invoking it in SendRaw yields the return value of the last
    	/// delegate in the list.
    	/// </summary>
    	private DataPacketDelegate mOnSendDataCallbackDelegate;
        /// <summary>
        /// Used only by SendRaw(byte[]), which sends the bytes without wrapping them in a
        /// DataPacket.
        /// </summary>
        private RawDataPacketDelegate mOnSendRawDataCallbackDelegate;
        /// <summary>
        /// When set, Send and ClearData build a fresh ContentsData and pass it by ref, so the
        /// delegate may fill it or replace it. When null, the contents stored by SetSendData are
        /// used.
        /// </summary>
        private RetrieveContentsDataDelegate mOnSendDataFetchDelegate;

    	// job data and frequency control
    	private ContentsData mSendData;
    	/// <summary>
    	/// Holds the live send and receive counters. SendRaw copies it into every outgoing packet
    	/// and also uses it as its lock object.
    	/// </summary>
    	private JobData mJobData;
    	private FormatterType mContentFormatterType;

    	// received data
    	private List<DataPacket> mReceivedDataQueue;
    	/// <summary>
    	/// Keeps mReceivedDataQueue sorted, because Receive inserts at the position BinarySearch
    	/// gives with this comparer.
    	/// </summary>
    	private PacketComparer mPacketComparer = new PacketComparer();

    	// statistics
    	private long mFirstSendTick;
    	/// <summary>
    	/// Start of the current send interval. It moves only when GetTimeToNextSendAll returns
    	/// exactly 0. Starting at 0 makes the elapsed time huge, so the first Send is always due.
    	/// </summary>
    	private long mLastSendTick;
    	/// <summary>
    	/// Per-period count, cleared by ResetStatistics. mTotalNumberOfSendErrors is never cleared.
    	/// </summary>
    	private long mNumberOfSendErrors;
    	private long mTotalNumberOfSendErrors;

    	/// <summary>
    	/// Times from StopwatchMilliseconds. A value of 0 means no receive has been counted yet.
    	/// </summary>
    	private long mFirstReceiveTick;
    	private long mLastReceiveTick;
    	/// <summary>
    	/// The send counter the next order-critical packet should carry. The value -1 means no
    	/// counter is known, so the next such packet with a counter above 0 starts a reset instead
    	/// of being accepted.
    	/// </summary>
    	private long mExpectedReceivedCounter;

    	/// <summary>
    	/// Per-period count. ReceiveError clears it once it reaches 20, and ResetStatistics clears
    	/// it as well.
    	/// </summary>
    	private long mNumberOfReceiveErrors;

        /// <summary>
        /// Smallest send-to-receive time seen, used as a baseline. mTimeOfLastSend is stamped with
        /// the sending instance's clock, so only the excess over this minimum is reported. Starting
        /// at long.MaxValue lets the first measured delta replace it.
        /// </summary>
        private long mTicksBetweenSendAndReceive;
    	private long mTotalNumberOfReceiveErrors;

        /// <summary>
        /// The defaults are 0 here and 100 for duplicates. With 0, the first latency over threshold
        /// logs only the cease notice.
        /// </summary>
        private long mMaxLatencyLogEntries;
        private long mMaxDuplicateLogEntries;

        /// <summary>
        /// Both thresholds default to long.MaxValue, which no net latency can exceed, so no
        /// per-packet latency lines appear unless they are configured.
        /// </summary>
        private long mThresholdBeforeLoggingLatencyReceiveTime;     // msec
        private long mThresholdBeforeLoggingLatencyProcessTime;     // msec

        /// <summary>
        /// Defaults to long.MaxValue, so the interval test in ProcessBufferedData never passes and
        /// statistics are never logged unless it is configured.
        /// </summary>
        private long mPacketStatisticsLogInterval;                  // msec

        /// <summary>
        /// Starts at 0, so once an interval is configured the first ProcessBufferedData call after
        /// that many milliseconds of clock time logs at once.
        /// </summary>
        private long mLastPacketStatisticsLogTick;

        // Start of new entries that are reset for every log entry
        private long mLargestReceiveLatencySinceLastStatisticsLogEntry;
        private long mLargestProcessLatencySinceLastStatisticsLogEntry;
        private long mGuiRequest4DataSinceLastStatisticsLogEntry;

        private long mNumberOfSynchronousReceivesSinceLastStatisticsLogEntry;
        // End of new entries that are reset for every log entry

    	// reset variables
    	private bool mResetInProgress;
        /// <summary>
        /// A one-shot request consumed by the next Send, which then does a forced full resend.
        /// </summary>
        private bool mPerformResend;

        // processing data
        private bool mReceiveAsynchronously;

	    /// <summary>
	    /// Called with the job name by ResetCommunication when a reset starts.
	    /// </summary>
	    public IncorrectPacketNo mNotifyWhenPackageLoss;

        private long lastSpeexSendTime = StopwatchMilliseconds();

        public ITransportation ActualTransportationLink { get; set; }

	    /// <summary>
	    /// Starts with mExpectedReceivedCounter at -1, so the first order-critical packet with a
	    /// nonzero counter puts the job into reset. The last delegate is optional and becomes the
	    /// raw send delegate used by SendRaw(byte[]).
	    /// </summary>
	    public DataTransmitJob(string aUniqueId,
                               DataPacketDelegate aOnSendDataCallbackDelegate,
                               RetrieveContentsDataDelegate aOnSendDataFetchDelegate,
                               DataPacketDelegate aOnProcessReceivedDataDelegate,
                               FormatterType aFormatterType,
                               bool aSendOnChange,
                               int aSendInterval,
                               bool aReceiveAsynchronously,
                               RawDataPacketDelegate aOnSendSimDataCallbackDelegate = null)
	    {
		    mJobData = new JobData();
            mJobData.mName = aUniqueId;

		    mJobData.mSendOnChange = aSendOnChange;
		    mJobData.mSendInterval = aSendInterval;

		    mJobData.mReceiveCounter = 0;
		    mJobData.mReceiveTotalCounter = 0;

		    mJobData.mSendCounter = 0;
		    mJobData.mSendTotalCounter = 0;

		    mJobData.mJobsTotalCounter = 0;

		    mContentFormatterType = aFormatterType;

            mOnSendDataFetchDelegate = aOnSendDataFetchDelegate;
		    mOnProcessReceivedDataDelegate = aOnProcessReceivedDataDelegate;

		    mOnSendDataCallbackDelegate = aOnSendDataCallbackDelegate;
            mOnSendRawDataCallbackDelegate = aOnSendSimDataCallbackDelegate;

		    mReceivedDataQueue = new List<DataPacket>();

		    mFirstSendTick = 0;
		    mLastSendTick = 0;
		    mNumberOfSendErrors = 0;
		    mTotalNumberOfSendErrors = 0;

		    mFirstReceiveTick = 0;
		    mLastReceiveTick = 0;
		    mExpectedReceivedCounter = -1;

		    mNumberOfReceiveErrors = 0;

            mTicksBetweenSendAndReceive = long.MaxValue;
            mTotalNumberOfReceiveErrors = 0;

            mReceiveAsynchronously = aReceiveAsynchronously;
		    mResetInProgress = false;

            mThresholdBeforeLoggingLatencyReceiveTime    = HostNameInfo.GetAppSettingOrDefaultLong("ThresholdBeforeLoggingLatencyReceiveTime", long.MaxValue);
            mThresholdBeforeLoggingLatencyProcessTime    = HostNameInfo.GetAppSettingOrDefaultLong("ThresholdBeforeLoggingLatencyProcessTime", long.MaxValue);

            mMaxLatencyLogEntries = HostNameInfo.GetAppSettingOrDefaultLong("MaxLatencyLogEntries", 0L);
            mMaxDuplicateLogEntries = HostNameInfo.GetAppSettingOrDefaultLong("MaxDuplicateLogEntries", 100L);

            mPacketStatisticsLogInterval = HostNameInfo.GetAppSettingOrDefaultLong("PacketStatisticsLogInterval", long.MaxValue);

            mLastPacketStatisticsLogTick = 0;

            mLargestReceiveLatencySinceLastStatisticsLogEntry = 0;
            mLargestProcessLatencySinceLastStatisticsLogEntry = 0;
            mGuiRequest4DataSinceLastStatisticsLogEntry = 0;
            mNumberOfSynchronousReceivesSinceLastStatisticsLogEntry = 0;

            // The two description lines document the field order of the DTJPacketLatency and
            // DTJPacketStatistics entries written later.
            if (!mLatencyLogFormatHeaderPrinted)
            {
                mLatencyLogFormatHeaderPrinted = true;

                ClientWarningManager.get().addDataToLocalLog("DataTransmitJob Relative packet latency logging is enabled. Latency threshold at receive time before adding to incoming queue (mSec): " + mThresholdBeforeLoggingLatencyReceiveTime.ToString() + ". Latency threshold at process time when fetching from incoming queue (mSec): " + mThresholdBeforeLoggingLatencyProcessTime.ToString() + ". Message format 'DTJPacketLatency: JobDataName, ThreadID, SendersPacketCounter, ReceiveCounter, ExtraLatencyComparedToReference(mSec), TimeSinceLastReceive(mSec), RawPacketDataSize, ResetInProgress'.");
                ClientWarningManager.get().addDataToLocalLog("DataTransmitJob packet statistics logging is enabled. Minimum log interval (mSec): " + mPacketStatisticsLogInterval.ToString() + ". Message format 'DTJPacketStatistics: JobDataName, ThreadID, NumberOfReceives, TotalNumberOfReceives, AverageTimeBetweenReceives, ReceiveErrorCount, TotalReceiveErrorCount, LargestReceiveLatencySinceLastLogEntry, LargestProcessLatencySinceLastLogEntry, AccumulatedLatencyLogCounter, NumberOfSynchronousReceivesSinceLastStatisticsLogEntry, GuiRequest4DataSinceLastLogEntry'.");
            }
	    }

	    /// <summary>
	    /// Besides adding the transport, it forgets the expected receive counter, clears the
	    /// per-period statistics and arms a forced resend. The next Send therefore starts the
	    /// sequence again at send counter 0.
	    /// </summary>
	    public void AddTransportationLink(DataPacketDelegate aTransport)
	    {
		    mOnSendDataCallbackDelegate += aTransport;
		    mExpectedReceivedCounter = -1;

            mPerformResend = true;
		    ResetStatistics();
	    }

	    /// <summary>
	    /// Sets the same resend and statistics state as the other overload. The resend itself still
	    /// goes through Send and the DataPacket send delegates.
	    /// </summary>
	    public void AddTransportationLink(RawDataPacketDelegate aTransport)
	    {
		    mOnSendRawDataCallbackDelegate += aTransport;
		    mExpectedReceivedCounter = -1;

            mPerformResend = true;
            ResetStatistics();

	    }

	    public DataPacketDelegate GetDataPacketDelegate()
	    {
		    return mOnProcessReceivedDataDelegate;
	    }

	    // Floating-point arithmetic operators, numeric conversions, and the System.Math class conform to the IEC 60559:1989, Binary floating-point arithmetic standard (http://www.iso.org/iso/catalogue_detail.htm?csnumber=14213). 
	    // Checked ok with operator precedence rules.    http://msdn.microsoft.com/en-us/library/aa691323%28v=vs.71%29.aspx
	    public double GetActualReceiveFrequency()
        {
            if (mJobData.mReceiveCounter == 0)
            {
                return 0;
            }

            // Receives per second since the first counted receive. For example, 50 receives over
            // 2000 ms give 1000 × 50 / 2000 = 25.
            return 1000d * mJobData.mReceiveCounter / (StopwatchMilliseconds() - mFirstReceiveTick);
        }

	    // Same as GetActualReceiveFrequency.
	    public double GetActualSendFrequency()
	    {
            if (mJobData.mSendCounter == 0)
            {
                return 0;
            }

            return 1000d * mJobData.mSendCounter / (StopwatchMilliseconds() - mFirstSendTick);
	    }

        // Returns the average time in milliseconds between receives.
        public long GetAverageTimeBetweenReceives()
        {
            // Returns -1 until at least one receive has been counted in this period.
            if (mJobData.mReceiveCounter <= 0)
            {
                return -1;
            }

            // This returns -1 when there are no receives or only one receive time. Otherwise it is
            // the span divided by the intervals between receives; 10 receives over 900 ms gives 100.
            long lDeltaTicks = mLastReceiveTick - mFirstReceiveTick;

            if (lDeltaTicks == 0)
            {
                return -1;
            }

            return lDeltaTicks / (mJobData.mReceiveCounter - 1);
        }

	    public FormatterType GetFormatterType()
	    {
		    return mContentFormatterType;
	    }

	    public JobData GetJobData()
	    {
		    return mJobData;
	    }

	    public long GetNumberOfReceives()
	    {
		    return mJobData.mReceiveCounter;
	    }

	    public long GetReceiveErrorCount()
	    {
		    return mNumberOfReceiveErrors;
	    }

	    public long GetSendErrorCount()
	    {
		    return mNumberOfSendErrors;
	    }

	    public long GetTimeSinceLastReceive()
	    {
            // Returns -1 until any packet has been counted, since mLastReceiveTick stays 0 until
            // then.
            if (mLastReceiveTick <= 0)
            {
                return -1;
            }

		    return StopwatchMilliseconds() - mLastReceiveTick;
	    }

	    public long GetTimeToNextSendAll()
	    {
            // A negative interval means no periodic sending, reported as -1. Send and ClearData
            // then never restart mLastSendTick.
            if (mJobData.mSendInterval < 0)
            {
                return -1;
            }

		    long elapsed = StopwatchMilliseconds() - mLastSendTick;

		    // With an interval of 100, a send 30 ms ago gives 70 and one 150 ms ago gives 0.
		    // Exactly 100 ms also yields 0, through the subtraction below.
		    if(elapsed > mJobData.mSendInterval)
		    {
			    return 0;
		    }

		    return mJobData.mSendInterval - elapsed;
	    }

        public void ResendNextTime()
        {
            mPerformResend = true;
        }

	    public long GetTotalNumberOfReceives()
	    {
		    return mJobData.mReceiveTotalCounter;
	    }

	    public long GetTotalReceiveErrorCount()
	    {
		    return mTotalNumberOfReceiveErrors;
	    }

	    public long GetTotalSendErrorCount()
	    {
		    return mTotalNumberOfSendErrors;
	    }

	    public DataPacketDelegate GetTransportationLink()
	    {
		    return mOnSendDataCallbackDelegate;
	    }

	    public virtual string GetUniqueId()
	    {
		    return mJobData.mName;
	    }

        /// <summary>
        /// May run on a transport thread. It only measures latency and either queues the packet or
        /// processes it on the calling thread.
        /// </summary>
        public void Receive(DataPacket aPacket)
        {
            // Log incoming delay time (The latency for the time the packet spends in the send/receive chain) if required and within maximum number of log entries.
            if ((mAccumulatedLatencyLogCounter <= mMaxLatencyLogEntries) && (null != aPacket.mJobData) && (0 < aPacket.mJobData.mTimeOfLastSend))
            {
                long lCurrentTime = StopwatchMilliseconds();
                long lDeltaTime = lCurrentTime - aPacket.mJobData.mTimeOfLastSend;

                // A negative delta means the timestamps do not line up, so the packet is left out
                // of latency tracking.
                if (lDeltaTime >= 0)
                {
                    if (mTicksBetweenSendAndReceive > lDeltaTime)
                    {
                        mTicksBetweenSendAndReceive = lDeltaTime;
                    }

                    // Net latency is reported only after more than 5 processed packets, once the
                    // baseline has settled. With a baseline of 12 ms and a delta of 40 ms,
                    // netTimeSpent is 28.
                    if (mJobData.mReceiveCounter > 5)
                    {
                        long netTimeSpent = lDeltaTime - mTicksBetweenSendAndReceive;
                        if (netTimeSpent > mLargestReceiveLatencySinceLastStatisticsLogEntry)
                        {
                            mLargestReceiveLatencySinceLastStatisticsLogEntry = netTimeSpent;
                        }

                        if (netTimeSpent > mThresholdBeforeLoggingLatencyReceiveTime)
                        {
                            // Below the cap the entry is written. At exactly the cap only the
                            // cease notice is written. The counter still rises either way.
                            if (mAccumulatedLatencyLogCounter < mMaxLatencyLogEntries)
                            {
                                ClientWarningManager.get().addDataToLocalLog("DTJPacketLatency@ReceiveTime: " + GetUniqueId() + ", " + Thread.CurrentThread.ManagedThreadId.ToString() + ", " + aPacket.mJobData.mSendCounter.ToString() + ", " + GetNumberOfReceives().ToString() + ", " + netTimeSpent.ToString() + ", " + GetTimeSinceLastReceive().ToString() + ", " + (null != aPacket.mContentsData && null != aPacket.mContentsData.mData ? aPacket.mContentsData.mData.Length : 0).ToString() + ", " + mResetInProgress.ToString());
                            }
                            else if (mAccumulatedLatencyLogCounter == mMaxLatencyLogEntries)
                            {
                                ClientWarningManager.get().addDataToLocalLog("Maximum number of latency log reports as specified in app.config file reached (" + mMaxLatencyLogEntries.ToString() + "). Latency logging will now cease.");
                            }

                            mAccumulatedLatencyLogCounter++;
                        }
                    }
                }
            }

            if (mReceiveAsynchronously)
	        {
		        lock (mReceivedDataQueue)
		        {
			        // When no equal entry exists, BinarySearch returns the bitwise complement of
			        // the insertion point. With queued sequence numbers [3, 7] and a packet of 5
			        // it returns ~1, which ~ turns back into index 1.
			        int newIndex = mReceivedDataQueue.BinarySearch(aPacket, mPacketComparer);
			        if (newIndex < 0)
			        {
				        newIndex = ~newIndex;
			        }
			        mReceivedDataQueue.Insert(newIndex, aPacket);
		        }
	        }
	        else
	        {
		        // Synchronous receives are counted separately so the statistics entry shows how
		        // many packets skipped the queue.
		        ProcessPacket(aPacket);
                mNumberOfSynchronousReceivesSinceLastStatisticsLogEntry++;
	        }
        }

	    /// <summary>
	    /// Each call counts as one request for data. It may write a statistics entry and reset the
	    /// per-entry maxima, then empties the queue in sequence order.
	    /// </summary>
	    public void ProcessBufferedData()
	    {
            mGuiRequest4DataSinceLastStatisticsLogEntry++;

            // Log packet reception statistics if required.
            long lCurrentTime = StopwatchMilliseconds();

            // The time since the last entry must exceed the interval, and then all four per-entry
            // values are cleared together.
            if (mPacketStatisticsLogInterval < (lCurrentTime - mLastPacketStatisticsLogTick))
            {
                ClientWarningManager.get().addDataToLocalLog("DTJPacketStatistics: " + GetUniqueId() + ", " + Thread.CurrentThread.ManagedThreadId.ToString() + ", " + GetNumberOfReceives().ToString() + ", " + GetTotalNumberOfReceives().ToString() + ", " + GetAverageTimeBetweenReceives().ToString() + ", " + GetReceiveErrorCount().ToString() + ", " + GetTotalReceiveErrorCount().ToString() + ", " + mLargestReceiveLatencySinceLastStatisticsLogEntry.ToString() + ", " + mLargestProcessLatencySinceLastStatisticsLogEntry.ToString() + ", " + mAccumulatedLatencyLogCounter.ToString() + ", " + mNumberOfSynchronousReceivesSinceLastStatisticsLogEntry.ToString() + ", " + mGuiRequest4DataSinceLastStatisticsLogEntry.ToString());

                mLastPacketStatisticsLogTick = lCurrentTime;

                mLargestReceiveLatencySinceLastStatisticsLogEntry = 0;
                mLargestProcessLatencySinceLastStatisticsLogEntry = 0;
                mGuiRequest4DataSinceLastStatisticsLogEntry = 0;
                mNumberOfSynchronousReceivesSinceLastStatisticsLogEntry = 0;
            }

		    DataPacket lElementToDispatch = null;

		    // Each pass removes one packet under the lock but processes it outside the lock, so
		    // Receive can keep inserting. Packets added during draining are processed in the same
		    // call, and the loop ends only when the queue is empty.
		    do
            {
			    lock(mReceivedDataQueue)
			    {
				    if (0 < mReceivedDataQueue.Count)
				    {
					    lElementToDispatch = mReceivedDataQueue[0];
					    mReceivedDataQueue.RemoveAt(0);
				    }
				    else
				    {
					    lElementToDispatch = null;
				    }
			    }

			    if (null != lElementToDispatch)
			    {
				    ProcessPacket(lElementToDispatch);
			    }
		    } while (null != lElementToDispatch);
	    }


	    public void RemoveTransportationLink(DataPacketDelegate aTransport)
	    {
            mOnSendDataCallbackDelegate -= aTransport;
	    }

	    public void RemoveTransportationLink(RawDataPacketDelegate aTransport)
	    {
		    mOnSendRawDataCallbackDelegate -= aTransport;
	    }

	    public int ResetCommunication(bool aForce)
	    {
		    // Without aForce, a reset already in progress is not announced again. The return value
		    // is always 0.
		    if ((false == mResetInProgress) || (false != aForce))
		    {
                if (mNotifyWhenPackageLoss != null)
                {
                    mNotifyWhenPackageLoss(mJobData.mName);
                }
                mResetInProgress = true;
            }

		    return 0;
	    }

	    // Reset all receive and send statistics to their initial value. 
	    public int ResetStatistics()
	    {
		    mFirstSendTick = 0;
		    mJobData.mSendCounter = 0;
		    mNumberOfSendErrors = 0;

		    mFirstReceiveTick = 0;
		    mJobData.mReceiveCounter = 0;
		    mNumberOfReceiveErrors = 0;

            mTicksBetweenSendAndReceive = long.MaxValue;

		    return 0;
	    }

	    public int SetSendData(ContentsData aContentsData)
	    {
		    mSendData = aContentsData;
		    return 0;
	    }

	    /// <summary>
	    /// Applies the same interval check and fetch as Send but never calls SendRaw and ignores
	    /// mPerformResend. It returns the time until the next due send.
	    /// </summary>
	    public long ClearData()
	    {
            long timeToNextSend = GetTimeToNextSendAll();

            // When sending only on the interval and the interval is not yet due, it returns the
            // remaining time without fetching anything.
            if (!mJobData.mSendOnChange && 0 < timeToNextSend)
            {
                return timeToNextSend;
            }

            if (0 == timeToNextSend)
            {
                mLastSendTick = StopwatchMilliseconds();
            }

            ContentsData lContentsData = null;

            if (null == mOnSendDataFetchDelegate)
            {
                lContentsData = mSendData;
            }
            else
            {
                lContentsData = new ContentsData();
                lContentsData.mLayoutKind = LayoutKind.KV;
                lContentsData.mFormatterType = mContentFormatterType;
                lContentsData.mOrderIsCritical = true;

                mOnSendDataFetchDelegate(ref lContentsData);
            }

            return GetTimeToNextSendAll();
	    }

	    public long Send(bool aForceResendAll)
	    {
            // Consuming the flag here makes a request from AddTransportationLink or ResendNextTime
            // force exactly one full resend.
            if (mPerformResend)
            {
                mPerformResend = false;
                aForceResendAll = true;
            }

            long timeToNextSend = GetTimeToNextSendAll();

            // With mSendOnChange false and an interval of 100 ms last restarted 30 ms ago, the
            // call returns 70 and sends nothing. mSendOnChange true or a forced resend sends on
            // every call.
            if (!mJobData.mSendOnChange && !aForceResendAll && 0 < timeToNextSend)
            {
                return timeToNextSend;
            }

            // The interval timer restarts only when the interval is actually due. Sends caused by
            // change or by force leave it untouched.
            if (0 == timeToNextSend)
            {
                mLastSendTick = StopwatchMilliseconds();
            }

            ContentsData lContentsData = null;

            if (null == mOnSendDataFetchDelegate)
		    {
			    lContentsData = mSendData;
		    }
		    else
		    {
			    // These defaults are set before the fetch, which may overwrite them or replace the
			    // object through the ref parameter.
			    lContentsData = new ContentsData();
			    lContentsData.mLayoutKind = LayoutKind.KV;
			    lContentsData.mFormatterType = mContentFormatterType;
			    lContentsData.mOrderIsCritical = true;

                // A forced resend marks the layout SEQUENTIAL and zeroes the send counter before
                // SendRaw copies it. The first packet then carries counter 0, which ends a reset
                // in ProcessPacket on the receiving side.
                if (aForceResendAll)
			    {
				    lContentsData.mLayoutKind = LayoutKind.SEQUENTIAL;
				    mJobData.mSendCounter = 0;
				    ClientWarningManager.get().addDataToLocalLog("Transmit job was reset. Full resend initiated and counter reset for job " + mJobData.mName + ".");
			    }

			    mOnSendDataFetchDelegate(ref lContentsData);
		    }

		    // Contents without data are not sent, and that does not count as a send error.
		    if ((null != lContentsData) && (null != lContentsData.mData))
		    {
			    SendRaw(lContentsData);
		    }

		    return GetTimeToNextSendAll();
	    }

	    public long SendRaw(ContentsData aContentsData)
	    {
		    // A null argument falls back to the stored contents. Missing contents, a missing send
		    // delegate and a failed send all return -10 from SendError.
		    if (null == aContentsData)
		    {
			    aContentsData = mSendData;
		    }

		    if (null == aContentsData)
		    {
			    return SendError();
		    }

	        if (mOnSendDataCallbackDelegate == null)
	        {
	            return SendError();
	        }

            long lStopTick = StopwatchMilliseconds();
		    long lTxError;
		    // The packet carries a copy of the counters taken before this send is counted. After a
		    // reset the first packet therefore carries send counter 0, and the receiver expects 1
		    // next.
		    lock(mJobData)
		    {
                DataPacket lDataPacket = new DataPacket();
                lDataPacket.mSenderId = HostNameInfo.GetBonjourAndAliveDataName();

                lDataPacket.mContentsData = aContentsData;

                lDataPacket.mJobData = new JobData(mJobData);
                // The static sequence number is shared across all instances and gives
                // PacketComparer its ordering key.
                lDataPacket.mJobData.mJobsTotalCounter = ++mAccumulatedSendCounter;
                lDataPacket.mJobData.mTimeOfLastSend = lStopTick;

                if (lDataPacket.mContentsData.mFormatterType == FormatterType.SPEEX)
                {
                    long speexSendDelta = lStopTick - lastSpeexSendTime;
                    if (logTxSendRawSpeexFrames)
                    {
                        ClientWarningManager.get().reportTrace("TX40 SendRaw " + speexSendDelta.ToString() + " sn " + lDataPacket.mContentsData.mSequenceEndNumber.ToString() + " " + lDataPacket.mContentsData.mSequenceNumber.ToString());
                    }
                    lastSpeexSendTime = lStopTick;
                }

                lTxError = mOnSendDataCallbackDelegate(lDataPacket);
            }
            // Zero or negative means failure. The counters are not advanced, so the next
            // successful packet carries the same send counter again.
            if (0 >= lTxError)
		    {
			    // Connection error or objected deleted.
			    return SendError();
		    }

		    mJobData.mSendCounter++;
		    mJobData.mSendTotalCounter++;
            mJobData.mTimeOfLastSend = lStopTick;

            if (mFirstSendTick == 0)
		    {
			    mFirstSendTick = lStopTick;
		    }

            return lTxError;
	    }

	    /// <summary>
	    /// Sends bytes with no DataPacket wrapper. No send counters are advanced, only the first
	    /// send time and the error counts.
	    /// </summary>
	    public long SendRaw(byte[] aContentsData)
	    {
		    if (null == aContentsData)
		    {
			    return SendError();
		    }

            if (mOnSendRawDataCallbackDelegate == null)
		    {
			    return SendError();
		    }

            long startTick = StopwatchMilliseconds();
            long txError = mOnSendRawDataCallbackDelegate(aContentsData);
            if (0 >= txError)
            {
                // Connection error or objected deleted.
                return SendError();
            }

            if (mFirstSendTick == 0)
            {
                mFirstSendTick = startTick;
            }
            return txError;
	    }

	    ////////////////////////////////////////////////////////////////////
	    // private methods                                                //
	    ////////////////////////////////////////////////////////////////////

	    private int IncReceiveStatistics(long aIncrease)
	    {
		    // Counts received packets in both the per-period and the total counters and stamps the
		    // receive time used by the frequency and interval getters.
		    mJobData.mReceiveTotalCounter += aIncrease;
		    mJobData.mReceiveCounter += aIncrease;

		    long stopTick = StopwatchMilliseconds();
		    mLastReceiveTick = stopTick;

		    if (mFirstReceiveTick == 0)
		    {
			    mFirstReceiveTick = stopTick;
		    }

		    return 0;
	    }

	    private void ProcessPacket(DataPacket aPacket)
	    {
		    // During a reset, packets with a counter above 0 are dropped. The first packet with no
		    // job data or a counter of 0 or less ends the reset and then sets the expected counter
		    // below.
		    if (mResetInProgress == true)
		    {
			    if ((aPacket.mJobData != null) && (aPacket.mJobData.mSendCounter > 0))
			    {
				    return;
			    }
			    mResetInProgress = false;
			    ClientWarningManager.get().addDataToLocalLog("Communication reset for job " + mJobData.mName + ".");
		    }
            else if ((null != aPacket.mContentsData) && aPacket.mContentsData.mOrderIsCritical && (null != aPacket.mJobData) && (aPacket.mJobData.mSendCounter > 0))
		    {
			    // No known expected counter, for example right after construction or after 20
			    // errors, puts the job into reset and drops this packet.
			    if (-1 == mExpectedReceivedCounter)
			    {
				    ResetCommunication(false);
				    return;
			    }

			    // An older counter is dropped without changing the expected counter, so the
			    // sequence continues from where it was.
			    if ((null != aPacket.mJobData) && (aPacket.mJobData.mSendCounter < mExpectedReceivedCounter))
			    {
				    // This packet must be a fallback. Just leave it be.
                    if (mAccumulatedDuplicateLogCounter < mMaxDuplicateLogEntries)
                    {
                        ClientWarningManager.get().addDataToLocalLog("Duplicate packet received for job " + mJobData.mName + ", packet counter: " + aPacket.mJobData.mSendCounter.ToString() + ".");
                        mAccumulatedDuplicateLogCounter++;
                    }
                    return;
                }
			    else if ((null != aPacket.mJobData) && (aPacket.mJobData.mSendCounter > mExpectedReceivedCounter))
			    {
				    // Which packets did we lose?
				    ClientWarningManager.get().addDataToLocalLog("Network packet lost for job " + mJobData.mName + "! Expected " + (mExpectedReceivedCounter).ToString() + ", received " + aPacket.mJobData.mSendCounter.ToString() + ", time since last receive: " + GetTimeSinceLastReceive().ToString() + ", average receive interval: " + GetAverageTimeBetweenReceives().ToString());
				    ReceiveError();
				    return;
			    }
		    }
		    // The expected counter follows the last accepted packet. Accepting counter 0 after a
		    // reset makes 1 the next expected value.
		    if (aPacket.mJobData != null)
		    {
			    mExpectedReceivedCounter = aPacket.mJobData.mSendCounter + 1;
		    }

		    IncReceiveStatistics(1);

            // Log outgoing delay time (The latency for the time taken to process the incoming packet) if required and within maximum number of log entries.
            if ((mAccumulatedLatencyLogCounter <= mMaxLatencyLogEntries) && (null != aPacket.mJobData) && (0 < aPacket.mJobData.mTimeOfLastSend) && (mJobData.mReceiveCounter > 5))
            {
                long lCurrentTime = StopwatchMilliseconds();
                long lDeltaTime = lCurrentTime - aPacket.mJobData.mTimeOfLastSend;

                if (lDeltaTime >= 0)
                {
                    long netTimeSpent = lDeltaTime - mTicksBetweenSendAndReceive;
                    if (netTimeSpent > mLargestProcessLatencySinceLastStatisticsLogEntry)
                    {
                        mLargestProcessLatencySinceLastStatisticsLogEntry = netTimeSpent;
                    }

                    if (netTimeSpent > mThresholdBeforeLoggingLatencyProcessTime)
                    {
                        if (mAccumulatedLatencyLogCounter < mMaxLatencyLogEntries)
                        {
                            ClientWarningManager.get().addDataToLocalLog("DTJPacketLatency@ProcessTime: " + GetUniqueId() + ", " + Thread.CurrentThread.ManagedThreadId.ToString() + ", " + aPacket.mJobData.mSendCounter.ToString() + ", " + GetNumberOfReceives().ToString() + ", " + netTimeSpent.ToString() + ", " + GetTimeSinceLastReceive().ToString() + ", " + (null != aPacket.mContentsData && null != aPacket.mContentsData.mData ? aPacket.mContentsData.mData.Length : 0).ToString() + ", " + mResetInProgress.ToString());
                        }
                        else if (mAccumulatedLatencyLogCounter == mMaxLatencyLogEntries)
                        {
                            ClientWarningManager.get().addDataToLocalLog("Maximum number of latency log reports as specified in app.config file reached (" + mMaxLatencyLogEntries.ToString() + "). Latency logging will now cease.");
                        }

                        mAccumulatedLatencyLogCounter++;
                    }
                }
            }

		    // Only AccessViolationException is caught. Any other exception propagates to the
		    // caller, and in ProcessBufferedData the packets still queued stay queued for the next
		    // call.
		    if (mOnProcessReceivedDataDelegate != null)
		    {
                // If this code crashes inside the try catch clause, then unexpected communication packages might get lost.
                try
                {
                    mOnProcessReceivedDataDelegate(aPacket);
                }
                catch (AccessViolationException aae)
                {
                    ClientWarningManager.get().reportException(aae, "Access violation in ProcessPacket!");
                }
            }
	    }

        private void ReceiveError()
        {
	        try
	        {
                // The counts logged are the values before this error is added.
                ClientWarningManager.get().addDataToLocalLog("Number of receive errors " + (mNumberOfReceiveErrors).ToString() + " total number of receive errors " + (mTotalNumberOfReceiveErrors).ToString());
		        mNumberOfReceiveErrors++;
		        mTotalNumberOfReceiveErrors++;
		        ResetCommunication(false);

		        // After 20 errors in the period the reset is abandoned and the expected counter
		        // forgotten. The next order-critical packet with a counter above 0 then starts a
		        // fresh reset through the -1 path.
		        if (mNumberOfReceiveErrors >= 20)
		        {
			        mResetInProgress = false;
			        mNumberOfReceiveErrors = 0;
                    mExpectedReceivedCounter = -1;
		        }
	        }
	        catch(Exception e)
	        {
                ClientWarningManager.get().reportException(e, "Exception in ReceiveError()");
	        }


	    }

	    /// <summary>
	    /// Every send failure returns the same -10, so callers cannot tell which check failed.
	    /// </summary>
	    private int SendError()
	    {
		    mNumberOfSendErrors++;
		    mTotalNumberOfSendErrors++;
		
		    return(-10);
	    }

        // Returns time in milliseconds, based on stopwatch tick frequency. The value will reset every time the machine restarts.
        // The return value is converted from ticks to milliseconds adapted to work with libs that do NOT use Stopwatch class members BUT GetTimestamp() ticks based on 'Frequency'.
        // Calculating: ThisTimeInMilliseconds = (StopwatchTimeStamp * 1000) / Frequency.
        // Since only 'ThisTimeInMilliseconds - SomeOtherTimeInMilliseconds' is relevant, the error caused by not rounding off but truncating when dividing by 1000 is neglectible.
        // A division is generally much more costly to perform than a multiplication, but that is in relation to multiplying two unknown variables. Division is much slower than multiplication only when the divisor, not the dividend, is unknown at compile time.
        private static long StopwatchMilliseconds()
        {
            // Divides the timestamp by ticks per millisecond. With a Frequency of 10,000,000 the
            // divisor is 10,000, so a timestamp of 25,000,000 becomes 2,500 ms.
            return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }
    }
}
