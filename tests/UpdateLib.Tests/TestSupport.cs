using System;
using System.IO;
using System.Linq;
using System.Text;
using Torlalor.UpdateManager;
using Torlalor.UpdateManager.Utilities;
using Xunit;

// The library keeps process-wide state (logger, product list, caches): run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateLib.Tests
{
    /// <summary>
    /// Test files: temporary folders and files coded the way the library reads them.
    /// </summary>
    internal static class TestFiles
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "UpdateLibTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes a file coded byte-wise with XOR 13, as FileDecrypt reads it.
        /// </summary>
        public static void WriteCoded(string path, string text)
        {
            File.WriteAllBytes(path, Encoding.UTF8.GetBytes(text).Select(b => (byte)(b ^ 13)).ToArray());
        }
    }

    /// <summary>
    /// Opens the logger as the Update Manager programs do, which creates the settings folder,
    /// and removes what the tests left there.
    /// </summary>
    public sealed class SettingsFolderFixture : IDisposable
    {
        private readonly bool existed = Directory.Exists(UpdateManagerConstants.SettingsFolder);

        public SettingsFolderFixture()
        {
            Logger.DefaultInstance.OpenLogger("UpdateLibTests");
        }

        public void Dispose()
        {
            Logger.DefaultInstance.CloseLogger();
            if (!existed)
            {
                Directory.Delete(UpdateManagerConstants.SettingsFolder, true);
            }
        }
    }
}
