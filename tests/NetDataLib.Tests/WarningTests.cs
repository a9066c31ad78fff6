/*
 * Checks the reporting path for warnings and exceptions: ClientWarningManager turns each report
 * into WarningEventArgs for subscribers, ExceptionData for a writer delegate and text in a log
 * file, while ExceptionHandlingClient's connection state and send delegate decide whether a report
 * leaves or is shown. Most facts use the shared singletons, so Client re-initializes the manager
 * with this instance's collectors each time and sets the network state, and each handler added is
 * removed in a finally block. Other facts cover the server role, hidden and clear events, threaded
 * reports, translation helpers, Log, config folders and the own id string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using NetCommonLib;
using NetDataLib.Client;
using NetDataLib.Server;
using Xunit;

namespace NetDataLib.Tests
{
    public class WarningTests
    {
        private readonly List<ExceptionData> mWritten = new List<ExceptionData>();
        private readonly List<Exception> mExceptions = new List<Exception>();
        private readonly List<ClientWarningManager.WarningEventArgs> mShown = new List<ClientWarningManager.WarningEventArgs>();

        internal static string ReadLog()
        {
            // Opened with FileShare.ReadWrite and Delete, so the read can succeed while another
            // handle has the file open for writing.
            using (var tStream = new FileStream(ClientWarningManager.get().getLogPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var tReader = new StreamReader(tStream))
            {
                return tReader.ReadToEnd();
            }
        }

        /// <summary>
        /// The singleton as a client, its writes and shown warnings collected by this test.
        /// </summary>
        private ClientWarningManager Client(bool aConnected)
        {
            ClientWarningManager tManager = ClientWarningManager.get();
            // false selects the client role; the server fact passes true. Exceptions and written
            // records go to this instance's lists.
            tManager.initialize(false, mExceptions.Add, mWritten.Add);
            if (aConnected)
            {
                // Connected, reports go to the client's send delegate; disconnected, they are
                // shown through WarningEvent.
                ExceptionHandlingClient.sGet().ReportNetworkConnected();
            }
            else
            {
                ExceptionHandlingClient.sGet().ReportNetworkException();
            }
            return tManager;
        }

        private void OnWarning(object aSender, ClientWarningManager.WarningEventArgs aArgs)
        {
            mShown.Add(aArgs);
        }

        [Fact]
        public void DisconnectedClientShowsLogsAndWritesReport()
        {
            ClientWarningManager tManager = Client(false);
            tManager.WarningEvent += OnWarning;
            try
            {
                string tText = "Disk full " + Guid.NewGuid();
                // Expected: one event titled "Error" with MEDIUM priority, whose text keeps the
                // space after "%msg=", and one written record with message "4:Error" and the same
                // parameter string.
                tManager.reportError(tText);

                Assert.Single(mShown);
                Assert.Equal("Error", mShown[0].Title);
                Assert.Equal(" " + tText, mShown[0].Text);
                Assert.Equal(ExceptionData.prio_enum.MEDIUM, mShown[0].Prio);
                Assert.Single(mWritten);
                Assert.Equal("4:Error", mWritten[0].mMessage);
                Assert.Equal("%msg= " + tText, mWritten[0].mParameters);
                Assert.Contains(tText, ReadLog());

                // On a client, neither a trace nor an assert that holds produces an event or a
                // write.
                tManager.reportTrace("trace");
                tManager.reportAssert(true, "holds");
                Assert.Single(mShown);
                Assert.Single(mWritten);

                // An exception is shown with ERROR priority, its message in parentheses, and the
                // exception object goes to the exception collector.
                tManager.reportException(new InvalidOperationException("Boom"));
                Assert.Equal(2, mShown.Count);
                Assert.Equal(ExceptionData.prio_enum.ERROR, mShown[1].Prio);
                Assert.Contains("(Boom)", mShown[1].Text);
                Assert.Equal("Boom", Assert.Single(mExceptions).Message);
            }
            finally
            {
                tManager.WarningEvent -= OnWarning;
            }
        }

        [Fact]
        public void UninitializedAndServerReportsAreLoggedWithoutEvents()
        {
            // A manager that was never initialized still logs to the file but raises no event.
            var tUninitialized = new ClientWarningManager();
            tUninitialized.WarningEvent += OnWarning;
            string tText = "before initialize " + Guid.NewGuid();
            tUninitialized.reportError(tText);
            Assert.Empty(mShown);
            Assert.Contains(tText, ReadLog());

            var tHandled = new List<ExceptionData>();
            // This handler is added to the server singleton and receives the server-role reports
            // below.
            ExceptionHandlingServer.sGet().AddExceptionHandler(aData => { tHandled.Add(aData); return 0; });
            var tServer = new ClientWarningManager();
            // In the server role no WarningEvent is raised; everything but the holding assert is
            // written.
            tServer.initialize(true, null, mWritten.Add);
            tServer.WarningEvent += OnWarning;
            tServer.reportError("on server");
            tServer.reportWarning(ClientWarningManager.warning_enum.WARNING_NOTE, "%msg= named", "", "", "node2");
            tServer.reportAssert(true, "holds");
            tServer.reportAssert(false, "fails");
            tServer.reportTrace("trace");

            Assert.Empty(mShown);
            // The warning passed "node2" is written but not handed to the server handler, and the
            // failing assert is written with ASSERT priority.
            Assert.Equal(new[] { "%msg= on server", "%msg= named", "%msg= fails", "%msg= trace" }, mWritten.ConvertAll(aData => aData.mParameters));
            Assert.Equal(ExceptionData.prio_enum.ASSERT, mWritten[2].mPriority);
            Assert.Equal(new[] { "%msg= on server", "%msg= fails", "%msg= trace" }, tHandled.ConvertAll(aData => aData.mParameters));
        }

        [Fact]
        public void ConnectedClientSendsFlaggedReportsAndShowsThemWhenSendingFails()
        {
            ClientWarningManager tManager = Client(true);
            tManager.WarningEvent += OnWarning;
            var tSent = new List<ExceptionData>();
            try
            {
                // While connected, a report goes through the send delegate, which answers 1, and
                // is not shown.
                ExceptionHandlingClient.sGet().Initialize(aData => { tSent.Add(aData); return 1; });
                tManager.reportError("sent");
                Assert.Equal("%msg= sent", Assert.Single(tSent).mParameters);
                Assert.Empty(mShown);

                // When sending answers -1 or throws, the report is shown instead, giving the two
                // events " refused" and " thrown".
                ExceptionHandlingClient.sGet().Initialize(aData => -1);
                tManager.reportError("refused");
                ExceptionHandlingClient.sGet().Initialize(aData => { throw new InvalidOperationException(); });
                tManager.reportError("thrown");
                Assert.Equal(new[] { " refused", " thrown" }, mShown.ConvertAll(aArgs => aArgs.Text));
            }
            finally
            {
                tManager.WarningEvent -= OnWarning;
                // Clearing the delegate keeps later facts on the shared client from sending
                // through it.
                ExceptionHandlingClient.sGet().Initialize(null);
            }
        }

        [Fact]
        public void HiddenAndClearEventsAreRaised()
        {
            ClientWarningManager tManager = Client(false);
            var tHidden = new List<ClientWarningManager.WarningEventArgs>();
            ClientWarningManager.WarrningEventHandler tOnHidden = (aSender, aArgs) => tHidden.Add(aArgs);
            var tCleared = new List<string>();
            ClientWarningManager.WarrningsClearHandler tOnClear = aSender => tCleared.Add("all");
            Action<string> tOnPopup = aNeedle => tCleared.Add(aNeedle);
            tManager.WarningEvent += OnWarning;
            tManager.HiddenWarningEvent += tOnHidden;
            tManager.ClearWarningsEvent += tOnClear;
            tManager.ClearPopupWarningEvent += tOnPopup;
            try
            {
                // A USER_GIVEN TRACE record passed to exceptionReceived raises HiddenWarningEvent,
                // not WarningEvent, and returns 0.
                var tTrace = new ExceptionData("3:Trace", "test", "stack", "target", ExceptionData.prio_enum.TRACE, "%msg= hidden", ExceptionData.type_enum.USER_GIVEN, "");
                Assert.Equal(0, tManager.exceptionReceived(tTrace));
                Assert.Empty(mShown);
                Assert.Equal(" hidden", Assert.Single(tHidden).Text);

                tTrace.mType = ExceptionData.type_enum.SYSTEM;
                // The same record marked SYSTEM is refused with -1.
                Assert.Equal(-1, tManager.exceptionReceived(tTrace));

                // ClearWarnings raises ClearWarningsEvent, and ClearPopupWarning passes its string
                // to ClearPopupWarningEvent; the list shows both, in call order.
                tManager.ClearWarnings();
                tManager.ClearPopupWarning("needle");
                Assert.Equal(new[] { "all", "needle" }, tCleared);
            }
            finally
            {
                tManager.WarningEvent -= OnWarning;
                tManager.HiddenWarningEvent -= tOnHidden;
                tManager.ClearWarningsEvent -= tOnClear;
                tManager.ClearPopupWarningEvent -= tOnPopup;
            }
        }

        [Fact]
        public void ThreadedWarningIsReportedLaterOnPoolThread()
        {
            ClientWarningManager tManager = Client(false);
            var tDone = new ManualResetEvent(false);
            bool tOnPool = false;
            ClientWarningManager.WarrningEventHandler tHandler = (aSender, aArgs) =>
            {
                mShown.Add(aArgs);
                tOnPool = Thread.CurrentThread.IsThreadPoolThread;
                tDone.Set();
            };
            tManager.WarningEvent += tHandler;
            try
            {
                // reportThreadedWarning raises the event later on a thread-pool thread, so the
                // fact waits up to 10 seconds for it. "%msg" in "Cannot copy file: %msg" becomes "
                // a.txt", which leaves two spaces.
                tManager.reportThreadedWarning(ClientWarningManager.warning_enum.WARNING_CANNOT_COPY_FILE, "%msg= a.txt", "", "", "", ExceptionData.prio_enum.HIGH);

                Assert.True(tDone.WaitOne(10000));
                Assert.True(tOnPool);
                Assert.Equal("Cannot copy file", mShown[0].Title);
                Assert.Equal("Cannot copy file:  a.txt", mShown[0].Text);
                Assert.Equal(ExceptionData.prio_enum.HIGH, mShown[0].Prio);
            }
            finally
            {
                tManager.WarningEvent -= tHandler;
            }
        }

        [Fact]
        public void ExceptionHandlingRoutesToHandlersAndNetwork()
        {
            var tHandled = new List<ExceptionData>();
            // A fresh client is used so its handlers and connection state stay local to this fact.
            var tClient = new ExceptionHandlingClient();
            tClient.AddExceptionHandler(aData => { tHandled.Add(aData); return 0; });
            var tData = new ExceptionData("4:Error", "test", "", "", ExceptionData.prio_enum.ERROR, "", ExceptionData.type_enum.USER_GIVEN, "");

            // SetException passes the data to the handler and returns 0; with a send delegate that
            // throws it returns -2, and the handler still runs, making two calls.
            Assert.Equal(0, tClient.SetException(tData));
            tClient.Initialize(aData => { throw new InvalidOperationException(); });
            Assert.Equal(-2, tClient.SetException(tData));
            Assert.Equal(2, tHandled.Count);
            tData.mDestination = "node2";
            // With a destination set, ReportReceivedException returns 0 without calling the
            // handler; with none it returns -1.
            Assert.Equal(0, tClient.ReportReceivedException(tData));
            Assert.Equal(2, tHandled.Count);
            tData.mDestination = null;
            Assert.Equal(-1, tClient.ReportReceivedException(tData));

            // A new client starts out connected.
            Assert.True(tClient.IsConnected());
            tClient.ReportNetworkException();
            Assert.False(tClient.IsConnected());
            tClient.ReportNetworkConnected();
            Assert.True(tClient.IsConnected());
        }

        [Fact]
        public void TranslationHelpersUseTheResources()
        {
            // The number before the colon picks the resource: 100 gives "Cannot copy file"
            // whatever follows the colon, and an unknown 999 falls back to "Message ID: 999".
            Assert.Equal("Cannot copy file", ClientWarningManager.getTranslatedTitle(100));
            Assert.Equal("Cannot copy file: %msg", ClientWarningManager.getTranslatedText(100));
            Assert.Equal("Cannot copy file", ClientWarningManager.getTranslatedTitle("100:whatever"));
            // Only %msg occurs in the template, so %file=b is not used.
            Assert.Equal("Cannot copy file:  a.txt", ClientWarningManager.getTranslatedWarning("100:", "%msg= a.txt¤%file=b"));
            Assert.Equal("Message ID: 999", ClientWarningManager.getTranslatedWarning("999:", ""));
            Assert.Equal("Critical", ClientWarningManager.getTranslatedPrio(ExceptionData.prio_enum.CRITICAL));
            Assert.Equal("Trace", ClientWarningManager.getTranslatedPrio(ExceptionData.prio_enum.TRACE));

            string tNl = Environment.NewLine;
            // Each section is a header and its value, each followed by a line break, and sections
            // are separated by blank lines; "%msg= full" becomes " full".
            Assert.Equal("Source:" + tNl + "src" + tNl + tNl + "TargetSite:" + tNl + "site" + tNl + tNl + tNl + tNl + "Message:" + tNl + " full" + tNl + tNl + "StackTrace:" + tNl + "stack",
                ClientWarningManager.getTranslatedTechnical("4:", "%msg= full", "src", "site", "stack"));

            // Pairs are split on "¤" and then at the first "=". "junk" has no "=" and "=x" has an
            // empty key, so both are dropped; "a=b" keeps its inner "=", and keys come back
            // sorted.
            SortedList<string, string> tMap = ClientWarningManager.getParameterMap("%msg= Disk full¤%file=a=b¤junk¤=x");
            Assert.Equal(new[] { "%file", "%msg" }, tMap.Keys);
            Assert.Equal(new[] { "a=b", " Disk full" }, tMap.Values);

            // For this record, 1200 translates to "Cannot deserialize data".
            var tData = new ExceptionData("1200:", "source", "at a\nat b", "site\nline", ExceptionData.prio_enum.HIGH, "%msg= x¤%y=z", ExceptionData.type_enum.USER_GIVEN, "");
            Assert.Equal("Cannot deserialize data", ClientWarningManager.GetTitleString(tData));
            Assert.Equal("Cannot deserialize data:  x", ClientWarningManager.GetWarningString(tData));
            Assert.Equal("High", ClientWarningManager.GetPrioString(tData));
            Assert.Equal("source", ClientWarningManager.GetSourceString(tData));
            // Target and stack text have "\n" replaced by Environment.NewLine.
            Assert.Equal("site" + tNl + "line", ClientWarningManager.GetTargetString(tData));
            Assert.Equal("at a" + tNl + "at b", ClientWarningManager.GetStackString(tData));
            // The parameter string drops each "%" and puts each pair on its own line.
            Assert.Equal("msg= x" + tNl + "y=z", ClientWarningManager.GetParameterString(tData));
            Assert.Equal(tData.mDateTime.ToShortDateString() + " " + tData.mDateTime.ToShortTimeString(), ClientWarningManager.GetWhenString(tData));
        }

        [Fact]
        public void LogWritesStartupLinesWithElapsedTime()
        {
            Client(false);
            // Log writes through the writer that Client installed, so each call adds one record to
            // mWritten as well as a line to the file.
            Log.Info("first");
            Thread.Sleep(50);
            string tId = Guid.NewGuid().ToString();
            Log.Warning("second {0}", tId);
            Log.Error(new InvalidOperationException("Boom"), "third " + tId);

            List<string> tLines = mWritten.ConvertAll(aData => aData.mParameters);
            Assert.Equal(3, tLines.Count);
            // Splitting "%msg= Startup.Log [123 Info] first" on space and "[" gives "%msg=",
            // "Startup.Log", "", "123", so index 3 is the elapsed count.
            long tFirst = long.Parse(tLines[0].Split(' ', '[')[3]);
            long tSecond = long.Parse(tLines[1].Split(' ', '[')[3]);
            // After the 50 ms sleep, the second count must be at least 40 higher, which leaves
            // room for timer jitter.
            Assert.True(tSecond >= tFirst + 40, tLines[0] + " / " + tLines[1]);
            Assert.StartsWith("%msg= Startup.Log [", tLines[0]);
            Assert.EndsWith(" Info] first", tLines[0]);
            // A logged exception includes its type name and message.
            Assert.Contains(" Error] System.InvalidOperationException: Boom", tLines[2]);
            string tLog = ReadLog();
            Assert.Contains("Warning] second " + tId, tLog);
            Assert.Contains("third " + tId, tLog);
        }

        [Fact]
        public void ConfigFoldersAndOwnId()
        {
            // ConfigStoreCppRelay must return the same three folders as an IBaseFolders built from
            // ConfigStore.
            IBaseFolders tFolders = new ConfigStore().Build<IBaseFolders>();
            Assert.Equal(tFolders.LogFolder, ConfigStoreCppRelay.GetLogFolder());
            Assert.Equal(tFolders.DataFolder, ConfigStoreCppRelay.GetDataFolder());
            Assert.Equal(tFolders.ConfigFolder, ConfigStoreCppRelay.GetConfigFolder());

            // GetOwnId joins four fields with U+2702: app domain name, host name and process id
            // come first, and the fourth is not checked.
            string[] tParts = ClientInfo.GetOwnId().Split('\u2702');
            Assert.Equal(4, tParts.Length);
            Assert.Equal(AppDomain.CurrentDomain.FriendlyName, tParts[0]);
            Assert.Equal(System.Net.Dns.GetHostName(), tParts[1]);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), tParts[2]);
        }
    }
}
