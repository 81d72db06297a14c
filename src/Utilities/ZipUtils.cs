/*
 * Extracts files from a password-protected zip archive into a folder using the Xceed zip library,
 * and reports the outcome as an UnZipReturnTypes value. Unzip first sets the library's license key
 * from a stored constant. It then installs AesManagedManager as the library's AES provider, opens
 * the archive, and copies its contents to the destination folder.
 */
using System;
using Xceed.FileSystem;
using Xceed.Zip;

namespace Torlalor.UpdateManager.Utilities
{
    public static class ZipUtils
    {
        public enum UnZipReturnTypes
        {
            Success,
            UnauthorizedAccess,
            QuickZip,
            LongPath,
            Default
        }

        public static ZipUtils.UnZipReturnTypes Unzip(string zipFilePath, string extractPath, string password)
        {
            // Default is returned both when no license key is configured and when any step throws,
            // so only a completed copy yields Success.
            ZipUtils.UnZipReturnTypes returnValue = ZipUtils.UnZipReturnTypes.Default;

            try
            {
                if (string.IsNullOrEmpty(UpdateManagerConstants.XceedZipLicenseKey) == false)
                {
                    // Decrypt the specified encrypted string using the Crypt class.
                    Licenser.LicenseKey = Cryption.Crypt(UpdateManagerConstants.XceedZipLicenseKey, 13);
                    DiskFile zippedPackage = new DiskFile(zipFilePath);

                    if (zippedPackage.Exists == false)
                    {
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(135));
                    }

                    AesManagedManager aesManager = new AesManagedManager();
                    // This is a static property, so the manager applies to every ZipArchive
                    // created after this point, not only this one.
                    ZipArchive.AesAlgorithmManager = aesManager;
                    ZipArchive archive = new ZipArchive(zippedPackage);
                    archive.DefaultDecryptionPassword = password;
                    archive.DefaultEncryptionPassword = password;
                    DiskFolder destinationFolder = new DiskFolder(extractPath);
                    archive.CopyFilesTo(new FileSystemEvents(), "*", destinationFolder, true, true);
                    returnValue = ZipUtils.UnZipReturnTypes.Success;
                }
            }
            catch (Exception exception)
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(136));
                Logger.DefaultInstance.TryLog(null, exception);
                returnValue = ZipUtils.UnZipReturnTypes.Default;
            }

            return returnValue;
        }
    }


    /// <summary>
    /// Hands Xceed a new AesCryptoServiceProvider on each request, so AES entries are handled by
    /// the .NET cryptography provider.
    /// </summary>
    public class AesManagedManager : Xceed.Compression.IAesAlgorithmManager
    {
        public System.Security.Cryptography.SymmetricAlgorithm CreateAesAlgorithm()
        {
            return new System.Security.Cryptography.AesCryptoServiceProvider();
        }
    }
}
