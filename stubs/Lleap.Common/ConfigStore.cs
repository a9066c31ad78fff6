// Stand-in for ConfigStore of the maker's common library Lleap.Common, which can't be had here.
// It builds only the shared base folders that NetDataLib asks for.
using System;
using System.IO;
using Lleap.Common.Configs.SharedConfigurations;

namespace Lleap.Common.Configs
{
    /// <summary>
    /// Gives the configurations that are built from one base folder.
    /// </summary>
    public class ConfigStore
    {
        private readonly string mBaseFolder;

        /// <summary>
        /// A null base folder takes a folder under the user's local application data.
        /// </summary>
        public ConfigStore(string aBaseFolder = null)
        {
            mBaseFolder = aBaseFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lleap");
        }

        /// <summary>
        /// Builds the configuration T; only IBaseFolders is known.
        /// </summary>
        public T Build<T>()
        {
            if (typeof(T) != typeof(IBaseFolders))
            {
                throw new NotSupportedException("No configuration " + typeof(T).FullName);
            }
            return (T)(object)new BaseFolders(mBaseFolder);
        }

        private class BaseFolders : IBaseFolders
        {
            public BaseFolders(string aBaseFolder)
            {
                LogFolder = Path.Combine(aBaseFolder, "Logs");
                DataFolder = Path.Combine(aBaseFolder, "Data");
                ConfigFolder = Path.Combine(aBaseFolder, "Config");
            }

            public string LogFolder { get; }
            public string DataFolder { get; }
            public string ConfigFolder { get; }
        }
    }
}

namespace Lleap.Common.Configs.SharedConfigurations
{
    /// <summary>
    /// The folders that the applications share.
    /// </summary>
    public interface IBaseFolders
    {
        string LogFolder { get; }
        string DataFolder { get; }
        string ConfigFolder { get; }
    }
}
