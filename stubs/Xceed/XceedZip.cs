// Stand-in for Xceed Zip for .NET (Xceed.Zip, Xceed.FileSystem, Xceed.Compression), which no
// registry here serves. It declares only the members that UpdateLib's ZipUtils calls and does the
// extraction for real by handing on to DotNetZip (Ionic.Zip), password and AES archives included.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Ionic.Zip;

namespace Xceed.Compression
{
    /// <summary>
    /// Creates the AES algorithm used for encrypted archives.
    /// </summary>
    public interface IAesAlgorithmManager
    {
        SymmetricAlgorithm CreateAesAlgorithm();
    }
}

namespace Xceed.FileSystem
{
    /// <summary>
    /// A file on disk.
    /// </summary>
    public class DiskFile
    {
        public DiskFile(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public bool Exists => File.Exists(FullName);
    }

    /// <summary>
    /// A folder on disk.
    /// </summary>
    public class DiskFolder
    {
        public DiskFolder(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
    }

    /// <summary>
    /// Events raised while files are copied; none are handled here.
    /// </summary>
    public class FileSystemEvents
    {
    }
}

namespace Xceed.Zip
{
    using Xceed.Compression;
    using Xceed.FileSystem;

    /// <summary>
    /// Holds the licence key of the library.
    /// </summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    /// <summary>
    /// A zip archive read from a disk file.
    /// </summary>
    public class ZipArchive
    {
        private readonly DiskFile zipFile;

        public ZipArchive(DiskFile zipFile)
        {
            if (string.IsNullOrEmpty(Licenser.LicenseKey))
            {
                throw new InvalidOperationException("The Xceed Zip licence key is not set.");
            }
            this.zipFile = zipFile;
        }

        public static IAesAlgorithmManager AesAlgorithmManager { get; set; }

        public string DefaultDecryptionPassword { get; set; }

        public string DefaultEncryptionPassword { get; set; }

        /// <summary>
        /// Extracts the archive's files whose names match the filter into the destination folder.
        /// </summary>
        public void CopyFilesTo(FileSystemEvents events, string filter, DiskFolder destinationFolder, bool recursive, bool replaceExistingFiles)
        {
            Regex nameFilter = new Regex("^" + Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            ExtractExistingFileAction action = replaceExistingFiles ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.DoNotOverwrite;
            using (ZipFile zip = ZipFile.Read(zipFile.FullName))
            {
                foreach (ZipEntry entry in zip)
                {
                    string name = entry.FileName.TrimEnd('/');
                    if ((!recursive && name.Contains("/")) || !nameFilter.IsMatch(Path.GetFileName(name)))
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(DefaultDecryptionPassword))
                    {
                        entry.Extract(destinationFolder.FullName, action);
                    }
                    else
                    {
                        entry.ExtractWithPassword(destinationFolder.FullName, action, DefaultDecryptionPassword);
                    }
                }
            }
        }
    }
}
