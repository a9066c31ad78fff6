using System.Linq;
using Lleap.Common.Configs;
using SharedConfigurations = Lleap.Common.Configs.SharedConfigurations;

namespace NetDataLib
{
    /// <summary>
    /// A C# to C++ wrapper for the ConfigStore class to be able to access it from managed code (at a later stage this is possible to implement from a managed library).
    /// </summary>
    public static class ConfigStoreCppRelay
    {
        /// <summary>
        /// Built once, on first use of the class. If Build throws, every later call fails with a
        /// TypeInitializationException.
        /// </summary>
        private static SharedConfigurations.IBaseFolders folders = new ConfigStore().Build<SharedConfigurations.IBaseFolders>();
        public static string GetLogFolder()
        {
            return folders.LogFolder;
        }
        public static string GetDataFolder()
        {
            return folders.DataFolder;
        }
        public static string GetConfigFolder()
        {
            return folders.ConfigFolder;
        }
    }
}
