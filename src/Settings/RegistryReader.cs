/*
 * Reads typed values from HKEY_LOCAL_MACHINE and returns null when the subkey or value is missing
 * or when the value has another type.
 */
using Microsoft.Win32;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    public static class RegistryReader
    {
        public static string ReadStringKey(string path, string keyName)
        {
            if (!(ReadKey(path, keyName) is string value))
            {
                return null;
            }

            return value;
        }

        public static string[] ReadStringArrayKey(string path, string keyName)
        {
            if (!(ReadKey(path, keyName) is string[] value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Only values that come back as a boxed int match, so a 64-bit value returns null.
        /// </summary>
        public static int? ReadNumberKey(string path, string keyName)
        {
            if (!(ReadKey(path, keyName) is int value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Always opens the 64-bit registry view, whatever the process bitness, and opens the
        /// subkey read-only; a missing subkey yields null instead of an exception.
        /// </summary>
        private static object ReadKey(string path, string keyName)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var openSubKey = key.OpenSubKey(path, false))
            {
                return openSubKey?.GetValue(keyName);
            }
        }
    }
}
