/*
 * Collects warnings, errors, exceptions and traces, turns each into an ExceptionData entry and
 * routes it to a logger, an optional writer callback, the server or client exception handler, and
 * UI events. Most report overloads funnel into the six-argument reportWarning, which picks a route
 * from mServer, mIsInitialized and the per-priority flags in warningBehaviours. exceptionReceived
 * is the local fallback that logs the entry and raises WarningEvent or HiddenWarningEvent.
 * initialize or InitializeVcaLogging should run first, since they set the shared culture and the
 * default behaviours. The static Get and getTranslated helpers turn an entry's "id:title" message
 * and "¤"-separated parameters into localized text from the ClientWarnings resources.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Globalization;
using Serilog.Debugging;
using Lleap.Common.Configs;
using Lleap.Common.Logger.Models;
using Lleap.Common.Configs.SharedConfigurations;
using System.Configuration;
using NetCommonLib;


namespace NetDataLib
{
    /// <summary>
    /// Used by clients to register warnings and that kind of stuff to the server
    /// Only give a callback if the warning should be sent based on the aPrio parameter in reportWarning
    /// </summary>
    public class ClientWarningManager
    {

        private static ClientWarningManager mInstance = null;
        public ClientWarningManager() {}

        /// <summary>
        /// The SIMPLAY simulation logger.
        /// </summary>
        private Lleap.Common.Logger.ILogger _logger = Lleap.Common.Logger.LoggerFactory.Logger(GetLoggerConfiguration());

        
        /// <summary>
        /// True after initialize(true). reportWarning then hands every entry to
        /// ExceptionHandlingServer and logs it locally, whatever the behaviour flags say.
        /// </summary>
        private bool mServer;
        /// <summary>
        /// Set only by initialize. While it is false, reportWarning logs locally and never contacts
        /// the exception client.
        /// </summary>
        private bool mIsInitialized;

        public Lleap.Common.Logger.ILogger Logger
        {
            get
            {
                return _logger;
            }
        }

        /// <summary>
        /// Creates the shared instance on first use. Client routing still depends on a later
        /// initialize call.
        /// </summary>
        public static ClientWarningManager @get()
        {
            if (mInstance == null)
            {
                mInstance = new ClientWarningManager();
            }
            return mInstance;
        }

        public string getLogPath()
        {
            return _logger.Config.CompleteLoggingFilePath;
        }

        public void initialize(bool aIsServer)
        {
            initialize(aIsServer, null, null);
        }

        /// <summary>
        /// Stores the callbacks and copies the calling thread's UI culture into the static culture
        /// used by every translation helper. Defaults are added only when the collection is empty,
        /// so a second call updates mServer and the callbacks but keeps the existing flags.
        /// </summary>
        public void initialize(bool aIsServer, Action<Exception> aExceptionCallback, Action<ExceptionData> aWriterCallback)
        {
            mIsInitialized = true;

            exceptionCallback = aExceptionCallback;
            writerCallback = aWriterCallback;

            culture = System.Threading.Thread.CurrentThread.CurrentUICulture;

            bool instructorMonitor = true;

            mServer = aIsServer;

            bool assert = false;

            if (!mServer)
            {
                // The setting must be exactly "true", so a missing key or "True" gives false. On
                // the server the flag is always false.
                instructorMonitor = ConfigurationManager.AppSettings["enableInstructorMonitor"] == "true";
            }
            else
            {
                instructorMonitor = false;
            }
                        
            // Set up default writing the each level
            if (warningBehaviours.Count == 0)
            {
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.CRITICAL.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.HIGH.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.MEDIUM.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.LOW.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.DEFAULT.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.INFO.ToString(), true, true, false);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.ASSERT.ToString(), assert, false, instructorMonitor && assert);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.ERROR.ToString(), true, true, instructorMonitor);                
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.TRACE.ToString(), assert, false, false);
            }
        }

        /// <summary>
        /// Installs the same default table with logTrace in place of the instructor-monitor
        /// setting. It sets neither the callbacks nor mIsInitialized, so unless initialize is also
        /// called, reportWarning keeps taking its local logging branch.
        /// </summary>
        public void InitializeVcaLogging(bool logTrace = true)
        {
            culture = System.Threading.Thread.CurrentThread.CurrentUICulture;

            bool instructorMonitor = true;

            mServer = false;

            bool assert = false;

            instructorMonitor = logTrace;

            // Set up default writing the each level
            if (warningBehaviours.Count == 0)
            {
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.CRITICAL.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.HIGH.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.MEDIUM.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.LOW.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.DEFAULT.ToString(), true, true, instructorMonitor);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.INFO.ToString(), true, true, false);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.ASSERT.ToString(), assert, false, instructorMonitor && assert);
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.ERROR.ToString(), true, true, instructorMonitor);               
                warningBehaviours.AddBehaviour(ExceptionData.prio_enum.TRACE.ToString(), assert, false, false);
            }
        }

        /// <summary>
        /// Copies AppSettings into a new collection, so adding Logger:LogLocation (the configured
        /// log folder) leaves the application's own settings unchanged. It runs during field
        /// initialization of every instance.
        /// </summary>
        private static Lleap.Common.Logger.Models.Configuration GetLoggerConfiguration()
        {
            // Get appsettings
            var appSettings = new System.Collections.Specialized.NameValueCollection(ConfigurationManager.AppSettings);

            // Get baseFolder
            var baseFolders = new ConfigStore(null).Build<IBaseFolders>();

            // Add in all log values only relevant for SIMPLAY
            appSettings["Logger:LogLocation"] = baseFolders.LogFolder;

            // create or get the logger configuration
            return new Lleap.Common.Logger.Models.Configuration(appSettings);
        }

        /// <summary>
        /// LOW maps to Warn. MEDIUM, HIGH, CRITICAL and ERROR map to Error. Every other priority
        /// maps to Info. A logger failure is written to Serilog's SelfLog and not rethrown, so
        /// reporting does not fail because of logging.
        /// </summary>
        private void SendToLogger(string format, object[] args, ExceptionData.prio_enum prio)
        {
            try
            {
                switch (prio)
                {
                    case ExceptionData.prio_enum.LOW:
                        _logger.Warn(format, args, null);
                        break;

                    case ExceptionData.prio_enum.MEDIUM:
                    case ExceptionData.prio_enum.HIGH:
                    case ExceptionData.prio_enum.CRITICAL:
                    case ExceptionData.prio_enum.ERROR:
                        _logger.Error(format, args, null);
                        break;

                    case ExceptionData.prio_enum.DEFAULT:
                    case ExceptionData.prio_enum.INFO:
                    case ExceptionData.prio_enum.ASSERT:
                    case ExceptionData.prio_enum.TRACE:
                        _logger.Info(format, args, null);
                        break;

                    default:
                        _logger.Info(format, args, null);
                        break;
                }
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine(string.Format("Failed to write to log. Original Message: {0}, Args: {1}. Logger Error: {2}", format, args, ex.Message));
            }
        }

        /// <summary>
        /// Flags are looked up by priority name (prio_enum.ToString()) through SendWarning,
        /// LogWarning and ShowWarning.
        /// </summary>
        public WarningBehaviourCollection warningBehaviours = new WarningBehaviourCollection();

        System.Collections.ArrayList mExceptionList = new System.Collections.ArrayList();
             

        /// <summary>
        /// Event args to warning
        /// </summary>
        public class WarningEventArgs : EventArgs
        {
            public string When;
            public string Title;
            public string Text;
            public string Source;
            public string Target;
            public string Stack;
            public ExceptionData.prio_enum Prio;

            /// <summary>
            /// Warning event args constructor supply all needed info
            /// </summary>
            /// <param name="aTime">Time string</param>
            /// <param name="aTitle">Warning Title string</param>
            /// <param name="aText">Warning text string</param>
            /// <param name="aPrio">Warning priority</param>
            public WarningEventArgs(String aTime, String aTitle, String aText, ExceptionData.prio_enum aPrio)
            {
                When = aTime;
                Title = aTitle;
                Text = aText;                
                Prio = aPrio;
            }
        }


        public delegate void WarrningEventHandler(object sender, WarningEventArgs e);
        public delegate void WarrningsClearHandler(object sender);

        // Define static event, here event is being used as a static class method
        public event WarrningEventHandler WarningEvent;
        /// <summary>
        /// Raised by exceptionReceived in place of WarningEvent when ShowWarning is false for the
        /// entry's priority.
        /// </summary>
        public event WarrningEventHandler HiddenWarningEvent;

        public event WarrningsClearHandler ClearWarningsEvent;

        public event Action<string> ClearPopupWarningEvent;

        public void ClearWarnings()
        {
            if (ClearWarningsEvent != null)
                ClearWarningsEvent(this);
        }

        /// <summary>
        /// The needle is passed unchanged to subscribers. Without a subscriber nothing happens.
        /// </summary>
        public void ClearPopupWarning(string needle)
        {
            if (ClearPopupWarningEvent != null)
                ClearPopupWarningEvent(needle);
        }

        /// <summary>
        /// Function to write an error to the screen
        /// </summary>
        /// <param name="aData"></param>
        /// <returns></returns>
        public Int64 exceptionReceived(ExceptionData aData)
        {
            // Only USER_GIVEN entries are handled; any other type returns -1 untouched. The SYSTEM
            // entries queued by reportThreadedWarning are reissued as USER_GIVEN by reportWarning
            // before they arrive here.
            if (aData.mType != ExceptionData.type_enum.USER_GIVEN)
                return -1;

            // Logging and display are decided separately. An entry can be logged and shown, logged
            // and passed to HiddenWarningEvent, or only passed to HiddenWarningEvent.
            if (warningBehaviours.LogWarning(aData.mPriority.ToString()))
            {
                // The logged line joins the target site, the "id:title" message, the parameters
                // and the stack trace with " : ".
                SendToLogger(aData.mTargetSite + " : " + aData.mMessage + " : " + aData.mParameters + " : " + aData.mStackTrace, null, aData.mPriority);

                // Send as callback.
                if (writerCallback != null)
                {
                    writerCallback(aData);
                }
                          
            }
            if (warningBehaviours.ShowWarning(aData.mPriority.ToString()))
            {                
                if (WarningEvent != null)
                {
                    // Title and text are resolved from the resources through the id before ':' in
                    // mMessage, in the shared culture.
                    WarningEventArgs lArgs = new ClientWarningManager.WarningEventArgs(GetWhenString(aData),GetTitleString(aData),GetWarningString(aData),aData.mPriority);
                    lArgs.Source = GetSourceString(aData);
                    lArgs.Target = GetTargetString(aData);
                    lArgs.Stack = GetStackString(aData);
                    WarningEvent(this, lArgs);
                }
            }
            else
            {
                if (HiddenWarningEvent != null)
                {
                    WarningEventArgs lArgs = new ClientWarningManager.WarningEventArgs(GetWhenString(aData), GetTitleString(aData), GetWarningString(aData), aData.mPriority);
                    lArgs.Source = GetSourceString(aData);
                    lArgs.Target = GetTargetString(aData);
                    lArgs.Stack = GetStackString(aData);
                    HiddenWarningEvent(this, lArgs);
                }
            }

           
            // 0 only means the entry was processed, whatever the flags decided.
            return 0;
        }

        /// <summary>
        /// Error report with limited information
        /// </summary>
        /// <param name="aWarningId"></param>
        /// <param name="aMsg"></param>
        public void reportError(warning_enum aWarningId, string aMsg)
        {
            // Passes MEDIUM directly, so the id-based priority mapping of the five-argument
            // reportWarning is skipped.
            reportWarning(aWarningId, msgPrefix + aMsg, "", "", "", ExceptionData.prio_enum.MEDIUM);
        }

        /// <summary>
        /// Error report with limited information
        /// </summary>
        /// <param name="aMsg"></param>
        public void reportError(string aMsg)
        {
            reportWarning(warning_enum.WARNING_ERROR, msgPrefix + aMsg, "", "", "", ExceptionData.prio_enum.MEDIUM);
        }

        /// <summary>
        /// Trace message to screen console
        /// </summary>
        /// <param name="aMsg"></param>
        public void reportTrace(string aMsg)
        {
            reportWarning(warning_enum.WARNING_TRACE, msgPrefix + aMsg, "", "", "", ExceptionData.prio_enum.TRACE);
        }

        /// <summary>
        /// Send an assert if the condition is false.
        /// </summary>
        /// <param name="assertCondition"></param>
        /// <param name="aMsg"></param>
        public void reportAssert( bool assertCondition, string aMsg )
        {
            // Nothing is reported when the condition holds.
            if (!assertCondition)
                reportWarning(warning_enum.WARNING_ASSERT, msgPrefix + aMsg, "", "", "", ExceptionData.prio_enum.ASSERT);
        }

        /// <summary>
        /// Exception report with limited information
        /// </summary>
        /// <param name="aExceptionMsg"></param>
        public void reportException(string aExceptionMsg)
        {
            reportException(new Exception(aExceptionMsg));
        }

        /// <summary>
        /// Exception report with limited information
        /// </summary>
        /// <param name="aException"></param>
        public void reportException(Exception aException)
        {
            reportException(aException, "");
        }


        /// <summary>
        /// Exception report with limited information
        /// </summary>
        /// <param name="aException"></param>
        /// <param name="aMsg"></param>
        public void reportException(Exception aException, string aMsg)
        {
            reportException(aException, warning_enum.WARNING_EXCEPTION, aMsg);                        
        }

        /// <summary>
        /// Exception report with information 
        /// </summary>
        /// <param name="aException"></param>
        /// <param name="aWarningId"></param>
        /// <param name="aMsg"></param>
        public void reportException(Exception aException, warning_enum aWarningId, string aMsg)
        {
            // The final text becomes "%msg= <aMsg> (<exception message>)" with ERROR priority. A
            // missing TargetSite or StackTrace becomes an empty string, and reportWarning then
            // replaces an empty stack with the current one.
            if (aMsg == null || "" == aMsg)
                aMsg = "<Empty exception text>";

            reportWarning(aWarningId, msgPrefix + aMsg + " (" + aException.Message + ")", aException.TargetSite != null ? aException.TargetSite.ToString() : "", aException.StackTrace != null ? aException.StackTrace :"" , "", ExceptionData.prio_enum.ERROR);           

            // Log Exception directly where it occurs (for debugging purpose).
            // Local ONLY (no net write possible any more)
            if (exceptionCallback != null)
                exceptionCallback(aException);
        }

        /// <summary>
        /// Report warning with limited information
        /// </summary>
        /// <param name="aWarningId"></param>
        /// <param name="aParameters"></param>
        public void reportWarning(warning_enum aWarningId, string aParameters)
        {
            // Target site, stack trace and destination are left empty, so the stored stack becomes
            // the reporting call's own stack.
            reportWarning(aWarningId, aParameters, "", "", "");
        }

        /// <summary>
        /// Reports a warning.
        /// </summary>
        /// <param name="aWarningId"></param>
        /// <param name="aParameters"></param>
        public void reportWarning(warning_enum aWarningId, string aParameters, string aTargetSite, string aStackTrace, string aDestination)
        {

            // Any id not listed keeps MEDIUM. For example, WARNING_SOUND_FORMAT_ERROR becomes LOW,
            // which SendToLogger writes at Warn level, while WARNING_CANNOT_COPY_VIDEO becomes
            // HIGH and is logged at Error level.
            ExceptionData.prio_enum lPriority = ExceptionData.prio_enum.MEDIUM;

            // Medium
            switch (aWarningId)
            {
                case warning_enum.WARNING_CONNECTION_TO_SIMVIEW_LOST:
                case warning_enum.WARNING_CONNECTION_TO_SIMVIEW_RESTORED:
                    lPriority = ExceptionData.prio_enum.INFO;
                    break;

                // These warnings are informative.
                case warning_enum.WARNING_RECORDING_LIMIT_REACHED:
                case warning_enum.WARNING_SIMULATION_TIME_LIMIT_REACHED:
                    lPriority = ExceptionData.prio_enum.INFO;
                    break;

                case warning_enum.WARNING_CANNOT_COPY_FILE:
                case warning_enum.WARNING_CANNOT_DESERIALIZE_DATA:
                case warning_enum.WARNING_CANNOT_COPY_LOG_FILE:
                case warning_enum.WARNING_JOIN_AVI_ERROR:
                case warning_enum.WARNING_JOIN_WMV_ERROR:
                case warning_enum.WARNING_JOIN_AVS_ERROR:
                case warning_enum.WARNING_CANNOT_COPY_VIDEO:
                    lPriority = ExceptionData.prio_enum.HIGH;
                    break;

                case warning_enum.WARNING_SOUND_FORMAT_ERROR:
                    lPriority = ExceptionData.prio_enum.LOW;
                    break;

                case warning_enum.WARNING_NOTE:
                    lPriority = ExceptionData.prio_enum.INFO;
                    break;

            }
                        
            reportWarning(aWarningId, aParameters, aTargetSite, aStackTrace, aDestination, lPriority);
        }

        /// <summary>
        /// Queues the report on the thread pool and returns at once. The warning id travels as its
        /// enum name in mMessage, with type SYSTEM, so the name must parse back with Enum.Parse in
        /// doReportThreadedWarning.
        /// </summary>
        public void reportThreadedWarning(warning_enum aWarningId, string aParameters, string aTargetSite, string aStackTrace, string aDestination, ExceptionData.prio_enum aPrio)
        {
            // Never call Exception handling client directly on owners gui thread.
            System.Threading.ThreadPool.QueueUserWorkItem(
                    new System.Threading.WaitCallback(doReportThreadedWarning), new ExceptionData(aWarningId.ToString(), _logger.Config.ApplicationName, aStackTrace, aTargetSite, aPrio, aParameters, ExceptionData.type_enum.SYSTEM, aDestination)
                );
        }

        /// <summary>
        /// Rebuilds the original arguments from the carrier entry and calls the six-argument
        /// reportWarning on the pool thread. Data that is not an ExceptionData is ignored.
        /// </summary>
        protected void doReportThreadedWarning(Object data)
        {
            ExceptionData lException = (data as ExceptionData);

            if (lException != null)
            {
                reportWarning((warning_enum)Enum.Parse(typeof(warning_enum), lException.mMessage), lException.mParameters, lException.mTargetSite, lException.mStackTrace, lException.mDestination, lException.mPriority);
            }
        }

        /// <summary>
        /// Reports a warning with additinal information about target site and stack trace.
        /// </summary>
        /// <param name="aWarningId"></param>
        /// <param name="aParameters"></param>
        public void reportWarning(warning_enum aWarningId, string aParameters, string aTargetSite, string aStackTrace, string aDestination, ExceptionData.prio_enum aPrio)
        {


            // Only the Trace output drops the "%msg= " prefix. aParameters keeps it, so
            // getParameterMap can still find the "%msg" key.
            string lWarningParams = aParameters;

            if (lWarningParams.StartsWith(msgPrefix))
                lWarningParams = lWarningParams.Substring(msgPrefix.Length);
            System.Diagnostics.Trace.WriteLine(lWarningParams);

            string lTitle = "";

            int lWarningID = (int)aWarningId;

            // Resource keys use the id zero-padded to six digits. For example, WARNING_ERROR (4)
            // looks up MSG_000004_TITLE and WARNING_NOTE (100123) looks up MSG_100123_TITLE. This
            // lookup passes no culture, so the thread's current UI culture applies.
            lTitle = resourceManager.GetString("MSG_" + String.Format("{0:D6}", lWarningID) + "_TITLE");

            //Build unique id to specify errors uniquely for the diff with the automated screenshot comparison.
            string uniqueId = string.Format("{0}:{1}", lWarningID, lTitle);
            
            // The replacement stack includes the frames of this reporting code itself. A null
            // stack is not handled here.
            if (aStackTrace.Length == 0)
                aStackTrace = Environment.StackTrace;

            // The entry's message is uniqueId, such as "4:<title>" for WARNING_ERROR, or "4:" when
            // the title resource is missing. The translation helpers parse the number before ':'
            // back out.
            ExceptionData lData = new ExceptionData(uniqueId, _logger.Config.ApplicationName, aStackTrace, aTargetSite, aPrio, aParameters, ExceptionData.type_enum.USER_GIVEN, aDestination);

            // Servers and uninitialized instances bypass warningBehaviours entirely. A server
            // first hands the entry to ExceptionHandlingServer and ignores any failure there; in
            // both cases the entry is then logged and given to writerCallback. No UI event is
            // raised on this branch.
            if (mServer || !mIsInitialized)
            {
                if ( mServer )
                {
                    try
                    {
                        NetDataLib.Server.ExceptionHandlingServer.sGet().SetException(lData);
                    }
                    catch (System.Exception) { }
                }

                SendToLogger(uniqueId + " : " + aParameters, null, aPrio);
          
                // Send as callback.
                if (writerCallback != null)
                {
                    writerCallback(lData);
                }

            }
            else if (warningBehaviours.SendWarning(lData.mPriority.ToString()))
            {
                // An initialized client forwards entries whose priority allows sending. If the
                // client is disconnected, returns a negative result or throws, exceptionReceived
                // handles the entry locally instead.
                try
                {
                    if (NetDataLib.Client.ExceptionHandlingClient.sGet().IsConnected())
                    {
                        // Save msg
                        long lResult = NetDataLib.Client.ExceptionHandlingClient.sGet().SetException(lData);
                        // If communication gets back to quick, show on our own
                        if (lResult < 0)
                        {
                            exceptionReceived(lData);
                        }
                    }
                    else
                    {
                        // Communication is down, show it on our own...
                        exceptionReceived(lData);
                    }
                }
                catch (Exception)
                {
                    exceptionReceived(lData);
                }
            }
            else if (warningBehaviours.LogWarning(lData.mPriority.ToString()))
            {
                // Entries that are not sent but are marked for logging are still processed
                // locally, where ShowWarning picks WarningEvent or HiddenWarningEvent. Entries
                // matching neither flag only reach the Trace output.
                exceptionReceived(lData);
            }
        }

        /// <summary>
        /// Use for adding to local log, but not sending to instructor. Writing only. Sometimes used client side, but only 
        /// written local never send to instructor monitor.
        /// </summary>
        /// <param name="aMsg"></param>
        public void addDataToLocalLog(string aMsg)
        {
            addDataToLocalLog(aMsg, ExceptionData.prio_enum.TRACE);
        }

        /// <summary>
        /// Use for adding to local log, but not sending to instructor. Writing only. Sometimes used client side, but only 
        /// written local never send to instructor monitor.
        /// </summary>
        /// <param name="aMsg"></param>
        public void addDataToLocalLog(string aMsg, ExceptionData.prio_enum prio)
        {
            // Get Title
            string lTitle = String.Empty;
            // Local-only entries always use the WARNING_TRACE id (3), so the title key is
            // MSG_000003_TITLE whatever prio is passed. The logger gets the bare message, while
            // the callback entry's parameters carry the "%msg= " prefix. Nothing is sent or shown.
            int lWarningID = (int)warning_enum.WARNING_TRACE;
            lTitle = resourceManager.GetString("MSG_" + String.Format("{0:D6}", lWarningID) + "_TITLE");

            // Build unique id
            string uniqueId = string.Format("{0}:{1}", lWarningID, lTitle);

            // Build Exception data message.
            ExceptionData lData = new ExceptionData(uniqueId, _logger.Config.ApplicationName, string.Empty, string.Empty, prio, msgPrefix + aMsg, ExceptionData.type_enum.USER_GIVEN, string.Empty);

            SendToLogger(uniqueId + " : " + aMsg, null, prio);

            // Send as callback.
            if (writerCallback != null)
            {
                writerCallback(lData);
            }
        }



        /// <summary>
        /// utility parse function
        /// </summary>
        /// <param name="aParameters"></param>
        /// <returns></returns>
        static public SortedList<string, string> getParameterMap(string aParameters)
        {
            // Splits on mDivider and keeps each segment with '=' after its first character,
            // cutting at the first '='. For "%msg= disk full¤%file=a.txt" the map holds "%file" to
            // "a.txt" and "%msg" to " disk full", with the prefix's space kept. Segments without
            // '=', or starting with it, are dropped. A repeated key makes SortedList.Add throw.
            SortedList<string, string> lMap = new SortedList<string, string>();

            string[] lParameters = aParameters.Split(mDivider);
            foreach (string lPar in lParameters)
            {
                int lPos = lPar.IndexOf('=');
                if (lPos > 0)
                {
                    lMap.Add(lPar.Substring(0, lPos), lPar.Substring(lPos + 1));
                }
            }

            return lMap;
        }

        public static string GetTitleString(ExceptionData aData)
        {
            return getTranslatedTitle(aData.mMessage);
        }

        public static string GetWhenString(ExceptionData aData)
        {
            // Date and time both use the current culture's short formats, converted to local time.
            return aData.mDateTime.ToLocalTime().ToShortDateString() + " " + aData.mDateTime.ToLocalTime().ToShortTimeString();
        }

        public static string GetPrioString(ExceptionData aData)
        {
            return getTranslatedPrio(aData.mPriority);
        }

        public static string GetWarningString(ExceptionData aData)
        {

            return getTranslatedWarning(aData.mMessage, aData.mParameters).Replace("\n", Environment.NewLine);
        }

        public static string GetSourceString(ExceptionData aData)
        {
            return aData.mSource;
        }

        public static string GetTargetString(ExceptionData aData)
        {
            return aData.mTargetSite.Replace("\n", Environment.NewLine);
        }

        public static string GetStackString( ExceptionData aData )
        {
            return aData.mStackTrace.Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Puts each parameter on its own line and strips every '%'. For example, "%msg= x¤%file=a"
        /// becomes "msg= x" and "file=a" on separate lines.
        /// </summary>
        public static string GetParameterString(ExceptionData aData)
        {
            // remove msg prefix
            return aData.mParameters.Replace(DividerString, Environment.NewLine).Replace("%", "");
        }

        /// <summary>
        /// utility function
        /// </summary>
        /// <param name="prio"></param>
        /// <returns></returns>
        public static string getTranslatedPrio(ExceptionData.prio_enum prio)
        {
            // The priority names themselves, such as "ERROR", are the resource keys. Until
            // initialize or InitializeVcaLogging runs, culture is null and ResourceManager falls
            // back to the current UI culture.
            return resourceManager.GetString(prio.ToString(), culture);
        }

        /// <summary>
        /// utility function
        /// </summary>
        /// <param name="aMsg"></param>
        /// <param name="aParameters"></param>
        /// <returns></returns>
        public static string getTranslatedWarning(string aMsg, string aParameters)
        {
            int lID = 0;
            try
            {
                // Takes the number before the first ':' of the "id:title" message. A missing ':'
                // or a non-numeric prefix throws, is caught, and leaves lID at 0.
                lID = int.Parse(aMsg.Substring(0, aMsg.IndexOf(':')));
            
            }
            catch (Exception )
            {

            }


            string lMsg = resourceManager.GetString("MSG_" + String.Format("{0:D6}", lID) + "_TEXT", culture);

            // With no text resource, a message such as "4:Title" yields "Message ID: 4".
            if( lMsg == null || lMsg.Length == 0 )
                return "Message ID: " + lID;

            SortedList<string, string> lParameters = ClientWarningManager.getParameterMap(aParameters);

            // Each key is replaced literally in SortedList order. With the template "Cannot copy
            // %file" and the parameter "%file=a.txt" the result is "Cannot copy a.txt". A key that
            // is a prefix of another key sorts first and is substituted first.
            for (int lI = 0; lI < lParameters.Count; lI++)
            {
                string lKey = lParameters.Keys[lI];
                string lValue = lParameters.Values[lI];

                lMsg = lMsg.Replace(lKey, lValue);
            }

            return lMsg;
        }

        /// <summary>
        /// utility function
        /// </summary>
        /// <param name="aMsg"></param>
        /// <returns></returns>
        public static string getTranslatedTitle(string aMsg)
        {
            int lID = 0;
            try
            {
                // Same id parsing as getTranslatedWarning, falling back to 0, which looks up
                // MSG_000000_TITLE.
                lID = int.Parse(aMsg.Substring(0, aMsg.IndexOf(':')));
            }
            catch (Exception)
            {

            }

            return resourceManager.GetString("MSG_" + String.Format("{0:D6}", lID) + "_TITLE", culture);
        }

        /// <summary>
        /// utility function
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string getTranslatedTitle(int id)
        {
            return resourceManager.GetString("MSG_" + String.Format("{0:D6}", id) + "_TITLE", culture);
        }

        /// <summary>
        /// utility function
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string getTranslatedText(int id)
        {
            return resourceManager.GetString("MSG_" + String.Format("{0:D6}", id) + "_TEXT", culture);
        }

        /// <summary>
        /// utility function
        /// </summary>
        /// <param name="aMsg"></param>
        /// <param name="aParameters"></param>
        /// <returns></returns>
        public static string getTranslatedTechnical(string aMsg, string aParameters, string aSource, string aTargetSite, string aStackTrace)
        {
            int lID = 0;
            try
            {
                lID = int.Parse(aMsg.Substring(0, aMsg.IndexOf(':')));

            }
            catch (Exception)
            {

            }

            // Builds Source, TargetSite, Message and StackTrace sections separated by blank lines,
            // skipping an empty Source, TargetSite or StackTrace. Message is always present.
            string lMsg = "";
            if (aSource.Length > 0)
                lMsg = lMsg + "Source:" + Environment.NewLine + aSource;

            if (aTargetSite.Length > 0)
            {
                if (lMsg.Length > 0 )
                    lMsg = lMsg + Environment.NewLine + Environment.NewLine;

                lMsg = lMsg + "TargetSite:" + Environment.NewLine + aTargetSite + Environment.NewLine + Environment.NewLine;
            }
            
            if( lMsg.Length > 0 )
                lMsg = lMsg + Environment.NewLine + Environment.NewLine;            

            lMsg = lMsg + "Message:" + Environment.NewLine + getTranslatedWarning(aMsg, aParameters);

            if (aStackTrace.Length > 0)
            {
                if (lMsg.Length > 0)
                    lMsg = lMsg + Environment.NewLine + Environment.NewLine;

                lMsg = lMsg + "StackTrace:" + Environment.NewLine + aStackTrace;
            }

            // This substitution runs over the whole text, so parameter keys inside the source,
            // target site or stack trace are replaced as well.
            SortedList<string, string> lParameters = ClientWarningManager.getParameterMap(aParameters);

            for (int lI = 0; lI < lParameters.Count; lI++)
            {
                string lKey = lParameters.Keys[lI];
                string lValue = lParameters.Values[lI];

                lMsg = lMsg.Replace(lKey, lValue);
            }

            // remove msgPrefix
            lMsg = lMsg.Replace("%msg", "");

            return lMsg;
        }



        /// <summary>
        /// Reads the NetDataLib.ClientWarnings resources embedded in this assembly. Keys are
        /// MSG_nnnnnn_TITLE, MSG_nnnnnn_TEXT and the priority names.
        /// </summary>
        private static ResourceManager resourceManager = new System.Resources.ResourceManager("NetDataLib.ClientWarnings", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Shared by all instances, so the last initialize or InitializeVcaLogging call decides the
        /// language of every translation.
        /// </summary>
        private static CultureInfo culture;
        private Action<ExceptionData> writerCallback;
        private Action<Exception> exceptionCallback;
        
        /// <summary>
        /// Must stay the same character as DividerString, because getParameterMap splits on the
        /// char and GetParameterString replaces the string.
        /// </summary>
        public static char mDivider = '¤';
        public static string DividerString = "¤";
        /// <summary>
        /// Combined with getParameterMap, this prefix forms the "%msg" key. reportWarning strips it
        /// by its length (6) for Trace output only.
        /// </summary>
        private const String msgPrefix = "%msg= "; // the include the space

        /// <summary>
        /// Numeric values form the six-digit resource keys and the first part of uniqueId, and
        /// member names are parsed back by doReportThreadedWarning. Changing a value changes which
        /// resources are used, and renaming a member changes what parses back.
        /// </summary>
        public enum warning_enum
        {
            WARNING_NONE = 0,
            WARNING_EXCEPTION = 1,
            WARNING_ASSERT = 2,
            WARNING_TRACE = 3,
            WARNING_ERROR = 4,

            WARNING_CANNOT_COPY_FILE = 100,

            WARNING_FILE_NOT_FOUND_LOCALIZED = 117,

            WARNING_CANNOT_DESERIALIZE_DATA = 1200,
            WARNING_3GSIMSUBNET = 1201,

            // No values for start scenario error
            WARNING_START_SCENARIO_ERROR = 10119,
            WARNING_START_SCENARIO_HANDLER_TOO_NEW_ERROR = 10120,
            WARNING_START_SCENARIO_HANDLER_TOO_OLD_ERROR = 10121,

            /// Save restore of trainee attempt
            WARNING_SAVE_RESTORE_ERROR = 12000,

            WARNING_CONNECTION_TO_PATIENT_MONITOR_LOST = 15000,
            WARNING_CONNECTION_TO_PATIENT_MONITOR_RESTORED = 15001,

            WARNING_START_HANDLER_ERROR = 21518,
            WARNING_HANDLER_IS_NOT_NEW_USER_CONVENTION = 21519,
            WARNING_HANDLER_SHOULD_NOT_BE_NEW_USER_CONVENTION = 21520,
            WARNING_BATTERY_CHARGING_DELAYED = 22000,
            WARNING_CONNECTION_TO_LINKBOX_LOST = 22001,
            WARNING_CONNECTION_TO_LINKBOX_RESTORED = 22002,

            WARNING_CANNOT_CONNECT_TO_SDK = 30000,
            WARNING_CONNECTION_TO_SDK_LOST = 30001,
            WARNING_CONNECTION_TO_SDK_RESTORED = 30002,

            // Event/parameter reading and writing ("magic numbers")
            // SimView Client timeout
            WARNING_PARAMETER_CONNECTION_FAILED = 50000,
            WARNING_PARAMETER_NOT_A_DOC = 50001,
            WARNING_CONNECTION_TO_SIMULATION_ENGINE_LOST = 50002,
            WARNING_CONNECTION_TO_LINKBOX_MANIKIN_LOST = 50003,
            WARNING_CONNECTION_TO_CTG_LOST = 50004,
            WARNING_CONNECTION_TO_SIMULATION_ENGINE_RESTORED = 50005,
            WARNING_CONNECTION_TO_LINKBOX_MANIKIN_RESTORED = 50006,
            WARNING_CONNECTION_TO_CTG_RESTORED = 50007,

            // SPO2 Probe
            WARNING_SPO2_PROBE_OPEN_FAILED = 62500,
            WARNING_SPO2_PROBE_ACTIVATE_FAILED = 62501,
            WARNING_SPO2_PROBE_MEASURE_FAILED = 62502,

            // Recording on AVS Client
            WARNING_CANNOT_COPY_LOG_FILE = 100103,
            WARNING_CANNOT_CONNECT_TO_AVS = 100104,
            WARNING_CANNOT_RENAME_ON_AVS = 100105,
            WARNING_CANNOT_RECORD_ON_AVS = 100106,
            WARNING_RECORDING_LIMIT_REACHED = 100107,
            WARNING_JOIN_AVI_ERROR = 100108,
            WARNING_JOIN_WMV_ERROR = 100109,
            WARNING_JOIN_AVS_ERROR = 100110,
            WARNING_CANNOT_COPY_VIDEO = 100111,
            WARNING_ZIP_FILENAME_INIT_ERROR = 100112,
            WARNING_MEDIALIB_INIT_ERROR = 100113,
            WARNING_CANNOT_CREATE_REGKEY = 100114,

            WARNING_SOUND_FORMAT_ERROR = 100115,
            WARNING_SIMULATION_TIME_LIMIT_REACHED = 100116,

            // Media
            WARNING_MEDIA_ENCODER_ERROR = 100120,

            // Recording
            WARNING_CANNOT_CONNECT_TO_USB_CAMERA = 100121,

            // For CSpotting
            WARNING_SCREEN_CAPTURE_ERROR = 100122,

            // Remote assistance/student notification of something
            WARNING_NOTE = 100123,

            // Moved from SimViewEngine/AVS Client Warning Manager
            // SimView Client timeout
            WARNING_CONNECTION_TO_SIMVIEW_LOST = 100124,
            // IC client cannot connect to SessionViewer
            WARNING_CANNOT_CONNECT_TO_SESSIONVIEWER = 100125,
            // IC can't record on SessionViewer
            WARNING_CANNOT_RECORD_ON_SESSIONVIEWER = 100126,
            // SimView Client timeout
            WARNING_CONNECTION_TO_SIMVIEW_RESTORED = 100127,

            // FROM CESCENARIOEXCECUTERERROR
            WARNING_EXCECUTER_NONE = 120000,
            WARNING_EXCECUTER_UNKNOWN_EVENT = 120001,
            WARNING_EXCECUTER_UNKNOWN_PARAM = 120002,
            WARNING_EXCECUTER_UNKNOWN_USER_DEF_VARIABLE = 120003,
            WARNING_EXCECUTER_INVALID_ATTRIBUTE_COMBINATION = 120004,
            WARNING_EXCECUTER_PARSING_FAILED = 120005,
            WARNING_EXCECUTER_PARSING_FAILED_WITH_IGNORED_UNKNOWNS = 120006,
            WARNING_EXCECUTER_OTHER = 120007,

        };
        
    }
}
