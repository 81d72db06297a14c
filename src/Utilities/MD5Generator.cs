/*
 * Returns the string that the native displayMD5 export produces for a file name, behind a shared
 * instance that is created on first use or can be set internally.
 */
using System.Runtime.InteropServices;

namespace Torlalor.UpdateManager.Utilities
{
    public class MD5Generator : IMD5Generator
    {
        private static IMD5Generator instance;
        #region Interop Methods

        [DllImport("UpdateDownload.dll", CharSet = CharSet.Unicode, EntryPoint = "displayMD5", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr displayMD5(string SZ_NAME);

        #endregion // Interop Methods

        /// <summary>
        /// The first read creates an instance unless the internal setter has already supplied one;
        /// later reads return that same object.
        /// </summary>
        public static IMD5Generator DefaultInstance {
            get 
            { 
                if (instance == null)
                {
                    instance = new MD5Generator();
                }
                return instance; 
            }
            internal set { instance = value; }
        }
        public string GenerateMD5Hash(string fileName)
        {
            System.IntPtr ptrReturnString = displayMD5(fileName);
            // The file name goes out as UTF-16 because of CharSet.Unicode, but the returned
            // pointer is read back as a null-terminated ANSI string.
            return Marshal.PtrToStringAnsi(ptrReturnString);
        }
    }
}
