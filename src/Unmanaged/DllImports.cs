using System;
using System.Runtime.InteropServices;

namespace Torlalor.UpdateManager.Unmanaged
{
    /// <summary>
    /// Native functions of Windows and of the Update Manager's decryption DLL.
    /// </summary>
    internal static class DllImports
    {
        /// <summary>
        /// The Update Manager's download and decryption DLL.
        /// </summary>
        private const string DecryptDll = "CDDecrypt.dll";

        /// <summary>
        /// Loads the given DLL into the process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Tells whether the computer is connected to the internet.
        /// </summary>
        [DllImport("wininet.dll")]
        internal static extern bool InternetGetConnectedState(out int description, int reservedValue);

        /// <summary>
        /// Downloads the given URL into a new local file whose path is returned.
        /// </summary>
        [DllImport(DecryptDll)]
        internal static extern int FileDownload(string url, out string localPath, string proxyAddress, int proxyPort,
            string proxyUsername, string proxyEncryptedPassword, bool useSystemDefaultProxy);

        /// <summary>
        /// Decrypts the given file in place; returns 0 on success.
        /// </summary>
        [DllImport(DecryptDll)]
        internal static extern int FileDecrypt(string filePath, out string plainText);
    }
}
