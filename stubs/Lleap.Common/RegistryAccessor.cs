// Stand-in for RegistryAccessor of the maker's common library Lleap.Common, which can't be had
// here. It opens the machine's own registry.
using Microsoft.Win32;

namespace Lleap.Common.Abstractions
{
    public static class RegistryAccessor
    {
        /// <summary>
        /// A new HKEY_LOCAL_MACHINE key on each call, so the caller may dispose it.
        /// </summary>
        public static RegistryKey LocalMachine
        {
            get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default); }
        }
    }
}
