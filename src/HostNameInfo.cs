using System;
using System.Configuration;
using System.Net;

namespace NetDataLib
{
    /// <summary>
    /// The names this node goes by, and numeric app settings.
    /// </summary>
    public static class HostNameInfo
    {
        /// <summary>
        /// This machine's host name.
        /// </summary>
        public static string GetActualComputerName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// The name this node announces itself by: the computer name.
        /// </summary>
        public static string GetBonjourAndAliveDataName()
        {
            return GetActualComputerName();
        }

        /// <summary>
        /// The app setting aKey as a long; a missing or non-numeric setting gives aDefault.
        /// </summary>
        public static long GetAppSettingOrDefaultLong(string aKey, long aDefault)
        {
            long tValue;
            return long.TryParse(ConfigurationManager.AppSettings[aKey], out tValue) ? tValue : aDefault;
        }
    }
}
