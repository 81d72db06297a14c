/*
 * Reads update and product definition files from a local or network folder and turns relative
 * payload locations into full paths. Each read goes through GetUnEncryptedDefinitionFileContents,
 * which copies the file into the settings folder and passes the copy to the native FileDecrypt
 * call. It then reads the copy back, checks its XML signature unless the file is the manifest, and
 * stores the text in a static per-path cache. The public overrides first look for a file under
 * UpdatesPath, then under UpdatesPath with the sub-manifest suffix, and hand the text to the XML
 * parsers. ProcessUpdate rewrites relative file locations, and derived providers build on that
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.Unmanaged;
using static Torlalor.UpdateManager.UpdateManagerConstants;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Torlalor.UpdateManager.Localization;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// A Custom path provider base class for the shared methods
    /// </summary>
    abstract class CustomPathUpdateProvider : UpdateProvider
    {
        /// <summary>
        /// Keyed by the exact file path string, and static, so every provider instance in the
        /// process shares it. It is written after each successful read but only read back when the
        /// request sets UseCachedData.
        /// </summary>
        static Dictionary<string, string> fileCache = new Dictionary<string, string>();
        /// <summary>
        /// Handle to the native utility library, loaded on the first uncached read and then kept
        /// for the rest of the process.
        /// </summary>
        static IntPtr _DLLHandle;

        public CustomPathUpdateProvider(UpdateRequest request) : base(request)
        {
        }


        /// <summary>
        /// Get update definitions from a custom path
        /// </summary>
        /// <returns>The update definitions</returns>
        internal override List<UpdateXmlDefinition> GetDefinitions()
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.DefinitionRequest));
            DirectoryInfo dirPath = new DirectoryInfo(_request.UpdatesPath);
            if (!dirPath.Exists)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.CustomSourceInaccessible));
                throw new ErrorException(ModelErrors.CustomSourceInaccessible);
            }
            // Two candidate paths: the definitions file in the root, and the same file under the
            // root with the sub-manifest suffix appended directly to the folder text. The root
            // file wins when both exist.
            string defPath = Path.Combine(_request.UpdatesPath, DefinitionsFileName);
            string subManifestDefPath = Path.Combine(_request.UpdatesPath + StringIndex.SubManifest, DefinitionsFileName);

            if (File.Exists(defPath))
            {
                string rawFileContents = GetUnEncryptedDefinitionFileContents(defPath);

                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.GetDeffinitions));
                return UpdateDefinitionsXmlParser.GetUpdateDefinitions(rawFileContents);
            }
            else if (File.Exists(subManifestDefPath))
            {
                string rawFileContents = GetUnEncryptedDefinitionFileContents(subManifestDefPath); 
                
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.GetDeffinitions));
                return UpdateDefinitionsXmlParser.GetUpdateDefinitions(rawFileContents);
            }
            else
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.ManifestMissingFile));
                throw new ErrorException(ModelErrors.DefinitionsNotFoundOnCustomSource);
            }
        }

        /// <summary>
        /// Get product update definitions from a custom path
        /// </summary>
        /// <param name="url">url of the product definitions file</param>
        /// <param name="productName">Product name</param>
        /// <returns>The product update definitions</returns>
        internal override List<ProductXmlDefinition> GetDefinitions(string url, string productName)
        {
            // Unlike the parameterless overload, a missing root folder is thrown here without a
            // log entry first.
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.ProductDefinitionRequest));
            DirectoryInfo dirPath = new DirectoryInfo(_request.UpdatesPath);
            if (!dirPath.Exists)
            {
                throw new ErrorException(ModelErrors.CustomSourceInaccessible);
            }
            string defFilePath = Path.Combine(_request.UpdatesPath, url);
            string subManifestDefFilePath = Path.Combine(_request.UpdatesPath + StringIndex.SubManifest, url);
            string rawFileContents;
            if (File.Exists(defFilePath))
            {
                rawFileContents = GetUnEncryptedDefinitionFileContents(defFilePath, productName);
                
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.GetProductDeffinitions));
                return ProductDefinitionsXMLParser.GetProductDefinitions(rawFileContents);
            }
            else if (File.Exists(subManifestDefFilePath))
            {
                rawFileContents = GetUnEncryptedDefinitionFileContents(subManifestDefFilePath, productName);
                
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(StringIndex.GetProductDeffinitions));
                return ProductDefinitionsXMLParser.GetProductDefinitions(rawFileContents);
            }
            // Reached only when neither candidate exists; the product name rides in the exception
            // data so callers can report which product failed.
            var exception = new ErrorException(ModelErrors.ProductFileNotFound);
            exception.Data[ProductNameKey] = productName;
            throw exception;
        }

        /// <summary>
        /// Gets the contents of a file given a ProductXmlDefinition file
        /// </summary>
        /// <param name="xmlDefinition">Product definition info</param>
        /// <returns>Raw string of file contents of the file information</returns>
        internal override string GetXmlFileContents(ProductXmlDefinition xmlDefinition)
        {
            string rawFileContents;

            // Absolute locations are used as given; any other location is resolved against
            // UpdatesPath.
            bool absolutePath = IsAbsolutePath(xmlDefinition.Location);

            if (absolutePath)
            {
                rawFileContents = GetUnEncryptedDefinitionFileContents(xmlDefinition.Location, xmlDefinition.ProductName);
            }
            else
            {
                rawFileContents = GetUnEncryptedDefinitionFileContents(Path.Combine(_request.UpdatesPath, xmlDefinition.Location), xmlDefinition.ProductName);
            }

            return rawFileContents;
        }

        /// <summary>
        /// Process update object based on its parent update definition file information
        /// </summary>
        /// <param name="update">Update</param>
        /// <param name="xmlDefinition">UpdateXMLDefinition</param>
        internal override void ProcessUpdate(Update update, UpdateXmlDefinition xmlDefinition)
        {
            const char backSlash = '\\';
            const char forwardSlash = '/';

            // Only relative locations are rewritten, in place on each FileInformation. For
            // example, a definition at C:\defs\sub\prod.xml and a file at pkg\a.exe give
            // C:\defs\sub\pkg\a.exe.
            foreach (var file in update.Files)
            {
                if (!IsAbsolutePath(file.Location))
                {
                    // Use manifest location if Def files is in the sub folder
                    if (xmlDefinition.Location.LastIndexOfAny(new[] { backSlash, forwardSlash }) != -1)
                    {
                        // Cuts the definition location at its last slash of either kind, keeping
                        // the folder part.
                        var parentFilePath = xmlDefinition.Location.Remove(xmlDefinition.Location.LastIndexOfAny(new[] { backSlash, forwardSlash }));

                        if (IsAbsolutePath(parentFilePath))
                        {
                            file.Location = parentFilePath + "\\" + file.Location;
                        }
                        else
                        {
                            // A relative parent folder such as sub from sub/prod.xml is not used;
                            // the file is placed directly under UpdatesPath.
                            file.Location = _request.UpdatesPath + "\\" + file.Location;
                        }

                    }
                    else
                    {
                        file.Location = _request.UpdatesPath + "\\" + file.Location;
                    }
                }
            }
        }

        /// <summary>
        /// Never reports code information for a path source: the out values are set to empty and
        /// false is returned.
        /// </summary>
        internal override bool GetDefinitonCodeInfo(string url, string productName, string defCode, out string expiryDate, out string status)
        {
            url = string.Empty;
            productName = string.Empty;
            defCode = string.Empty;
            expiryDate = string.Empty;
            status = string.Empty;
            return false;
        }

        /// <summary>
        /// Always returns null for a path source.
        /// </summary>
        internal override List<DefCodeInfo> GetDefinitionCodesInfo(string url, string productName, List<DefCodeInfo> defCodeInfo)
        {
            url = string.Empty;
            productName = string.Empty;
            defCodeInfo = null;
            return defCodeInfo;
        }

        /// <summary>
        /// Returns cached text without touching the disk when allowed; otherwise a missing file
        /// raises ProductFileNotFound tagged with the product name, which may be null.
        /// </summary>
        private string GetUnEncryptedDefinitionFileContents(string filePath, string productName = null)
        {
            if (_request.UseCachedData && fileCache.ContainsKey(filePath))
            {
                return fileCache[filePath];
            }

            if (!File.Exists(filePath))
            {
                var exception = new ErrorException(ModelErrors.ProductFileNotFound);
                exception.Data[ProductNameKey] = productName;
                throw exception;
            }

            string plainText = string.Empty;
            // The library comes from the 32-bit Program Files folder and is loaded before the
            // first FileDecrypt call.
            if (_DLLHandle == IntPtr.Zero)
                _DLLHandle = DllImports.LoadLibrary(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringIndex.SltUtilPath));
            //Copying file into Settings Folder need to decrypt the files
            File.Copy(filePath, Path.Combine(UpdateManagerConstants.SettingsFolder, Path.GetFileName(filePath)), true);
            //Decrypt the copied file in the working directory
            if (DllImports.FileDecrypt(Path.Combine(SettingsFolder, Path.GetFileName(filePath)), out plainText) == 0)
            {
                // A result of zero from FileDecrypt means success; the text is then read back from
                // the copy, and that read overwrites whatever FileDecrypt put in plainText.
                StreamReader reader = File.OpenText(Path.Combine(SettingsFolder, Path.GetFileName(filePath)));
                try
                {
                    plainText = reader.ReadToEnd();
                }
                finally
                {
                    // The finally block closes the reader and deletes the copy even if reading
                    // throws, so no decrypted copy stays in the settings folder.
                    reader.Close();
                    File.Delete(Path.Combine(UpdateManagerConstants.SettingsFolder, Path.GetFileName(filePath)));
                }
                string[] pathParts = null;
                string fileName = null;

                // The name is the text after the last forward slash; a path that uses only
                // backslashes yields the whole path, which then differs from the manifest name.
                pathParts = filePath.Split('/');
                fileName =  pathParts[pathParts.Length - 1];
                if ((fileName != StringIndex.ManifestFileName))
                {
                    //Signature not validated for the utility manifest as it is placed on a public folder and is not signed.
                    var t = XmlSignatureValidator.VerifyXMLSignature(plainText, productName);
                    // A failed check is logged and always throws, so unverified text is never
                    // cached or returned.
                    if (!t)
                    {
                        Logger.DefaultInstance.Log(this, LogMessages.GetLogMessage(StringIndex.XMLSignatureValiatonFailed));

                        // A null product name, or one found inside the update manager's own name,
                        // is reported as a definitions failure. Any other product gets the
                        // product-specific error with its name attached.
                        if (productName == null || Strings.UpdateManagerName.Contains(productName))
                        {
                            throw new ErrorException(ModelErrors.DefinitionXMLSignatureValidatonFailed);
                        }
                        else
                        {
                            var exceptionToThrow = new ErrorException(ModelErrors.XMLSignatureValidationFailed);
                            exceptionToThrow.Data[ProductNameKey] = productName;
                            throw exceptionToThrow;
                        }
                    }
                }
                // The cache is filled only after decryption and, where it applies, signature
                // checks have passed.
                fileCache[filePath] = plainText;
            }
            else
            {
                // Any nonzero FileDecrypt result ends the read with this error and leaves the
                // cache unchanged.
                var exception = new ErrorException(ModelErrors.ErrorWhileDecryptingXMLFile);
                exception.Data[ProductNameKey] = productName;
                throw exception;
            }
            return (plainText);
        }

        /// <summary>
        /// Check if given path is absolute
        /// </summary>
        /// <param name="path">If paths starts with "\\" or paths starts with "C:\" then consider it as absolute path and return true</param>
        /// <returns>Return true if path is absolute</returns>
        protected bool IsAbsolutePath(string path)
        {
            bool absolutePath;
            // A path starting with the StringIndex.BackSlashx2 prefix is treated as absolute. A
            // null path throws from StartsWith.
            if (path.StartsWith(StringIndex.BackSlashx2))
            {
                // A letter followed by a colon is also absolute, so both D:\x and the bare D:
                // count; updates\x does not.
                absolutePath = true;
            }
            else if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            {
                absolutePath = true;
            }
            else
            {
                absolutePath = false;
            }

            return absolutePath;
        }
    }
}
