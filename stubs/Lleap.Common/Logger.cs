// Stand-in for the logger of the maker's common library Lleap.Common, which can't be had here.
// It hands each entry on to Serilog, written to a file by Serilog.Sinks.File.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using Serilog;

namespace Lleap.Common.Logger.Models
{
    /// <summary>
    /// Where and under which name an application logs.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Reads the log folder from the setting "Logger:LogLocation".
        /// </summary>
        public Configuration(NameValueCollection aAppSettings)
        {
            Assembly tEntry = Assembly.GetEntryAssembly();
            ApplicationName = tEntry != null ? tEntry.GetName().Name : System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            CompleteLoggingFilePath = Path.Combine(aAppSettings["Logger:LogLocation"], ApplicationName + ".log");
        }

        public string ApplicationName { get; }

        public string CompleteLoggingFilePath { get; }
    }
}

namespace Lleap.Common.Logger
{
    public interface ILogger
    {
        Models.Configuration Config { get; }

        void Info(string aFormat, object[] aArgs, Exception aException);

        void Warn(string aFormat, object[] aArgs, Exception aException);

        void Error(string aFormat, object[] aArgs, Exception aException);
    }

    public static class LoggerFactory
    {
        /// <summary>
        /// A logger that writes to the configuration's CompleteLoggingFilePath.
        /// </summary>
        public static ILogger Logger(Models.Configuration aConfiguration)
        {
            return new SerilogLogger(aConfiguration);
        }

        private class SerilogLogger : ILogger
        {
            private readonly Serilog.ILogger mLogger;

            public SerilogLogger(Models.Configuration aConfiguration)
            {
                Config = aConfiguration;
                mLogger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.File(aConfiguration.CompleteLoggingFilePath, shared: true).CreateLogger();
            }

            public Models.Configuration Config { get; }

            public void Info(string aFormat, object[] aArgs, Exception aException)
            {
                mLogger.Information(aException, aFormat, aArgs);
            }

            public void Warn(string aFormat, object[] aArgs, Exception aException)
            {
                mLogger.Warning(aException, aFormat, aArgs);
            }

            public void Error(string aFormat, object[] aArgs, Exception aException)
            {
                mLogger.Error(aException, aFormat, aArgs);
            }
        }
    }
}
