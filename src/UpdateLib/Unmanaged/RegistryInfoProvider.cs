/*
 * Reads one string value from the Windows registry through direct Advapi32 calls. GetRegKeyValue
 * forwards to GetRegKey64, which opens the key with query access combined with the
 * RegAccessRights.WOW64_64Key flag. It then reads either the named value or the key's first
 * enumerated value into a 1024-character buffer, and closes the handle in a finally block. The
 * static constructor fills the two hive fields that callers pass as the first argument.
 */
namespace Torlalor.UpdateManager.UpdateLib.Unmanaged
{
    using System.Runtime.InteropServices;
    using System.Text;

    internal class RegistryInfoProvider
    {
        /// <summary>
        /// Query-only access right, OR-ed with the access-rights flag when the key is opened.
        /// </summary>
        private const int KEY_QUERY_VALUE = 1;
        public static nuint HKEY_LOCAL_MACHINE;
        public static nuint HKEY_CURRENT_USER;

        [DllImport("Advapi32.dll")]
        private static extern uint RegOpenKeyEx(nuint hKey, string lpSubKey, uint ulOptions, int samDesired, out nuint phkResult);

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(nuint hKey);

        [DllImport("Advapi32.dll")]
        public static extern int RegEnumValue(nuint hKey, int index, System.Text.StringBuilder lpValueName, ref uint lpcchValueName, int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        [DllImport("Advapi32.dll")]
        public static extern int RegQueryValueEx(nuint hKey, string lpValueName, int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        public static string GetRegKeyValue(nuint inHive, string inKeyName, string inPropertyName)
        {
            return GetRegKey64(inHive, inKeyName, RegAccessRights.WOW64_64Key, inPropertyName);
        }

        private static string GetRegKey64(nuint hive, string keyName, RegAccessRights accessRights, string propertyName)
        {
            // Stays 0 when the open fails, so the finally block only closes a handle that was
            // actually opened.
            nuint keyHandle = 0;
            uint valueType = 0x0;
            uint dataSize = 1024;
            uint nameSize = 1024;
            int bufferCapacity = 1024;
            string result = string.Empty;
            try
            {
                uint openResult = RegOpenKeyEx(hive, keyName, 0, (KEY_QUERY_VALUE | (int)accessRights), out keyHandle);
                if (openResult != 0)
                {
                    // A nonzero status means the key could not be opened, and callers get null
                    // rather than an empty string.
                    result = null;
                }
                else
                {
                    var buffer = new StringBuilder(bufferCapacity);
                    if (!string.IsNullOrEmpty(propertyName))
                    {
                        RegQueryValueEx(keyHandle, propertyName, 0, ref valueType, buffer, ref dataSize);
                    }
                    else
                    {
                        // With no property name, index 0 reads the key's first value, and its name
                        // goes into a throwaway buffer.
                        RegEnumValue(keyHandle, 0, new StringBuilder((int)nameSize), ref nameSize, 0, ref valueType, buffer, ref dataSize);
                    }
                    // If nothing was written, the buffer is still empty and an empty string is
                    // returned.
                    result = buffer.ToString();
                }
            }
            finally
            {
                if (keyHandle != 0)
                {
                    RegCloseKey(keyHandle);
                }
            }
            return result;
        }

        static RegistryInfoProvider()
        {
            // Predefined root-key handle values of the Win32 registry API.
            HKEY_LOCAL_MACHINE = new System.UIntPtr(0x80000002);
            HKEY_CURRENT_USER = new System.UIntPtr(0x80000001);
        }
    }
}
