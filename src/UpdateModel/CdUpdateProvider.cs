using System;
using System.Collections.Generic;
using System.IO;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.Unmanaged;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// Implements the <see cref="UpdateProvider"/> class to read updates from 
    /// the cd.
    /// </summary>
    sealed class CdUpdateProvider : UpdateProvider
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CdUpdateProvider"/> class.
        /// </summary>
        /// <param name="request">The <see cref="UpdateRequest"/> object that 
        /// holds the input parameters for the update check.</param>
        public CdUpdateProvider(UpdateRequest request) 
            : base(request)
        {
            _drivePath = null;
        }
        #endregion

        #region UpdateProvider Members

        /// <summary>
        /// Gets a list of updates available.
        /// </summary>
        /// <returns>
        /// A list of available updates.
        /// </returns>
        /// <exception cref="ErrorException">If no CD holding the definitions 
        /// could be found.</exception>
        internal override List<UpdateXmlDefinition> GetDefinitions()
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(
                LogEventId.GetUpdatesFromCD));

            bool foundCd = false;
            string outputXml = null;
            DriveInfo[] drives = DriveInfo.GetDrives();

            string definitionsFilePath = string.Empty;
            foreach (DriveInfo drive in drives)
            {
                if (DriveType.CDRom == drive.DriveType)
                {
                    definitionsFilePath = drive.Name + UpdateManagerConstants.DefaultMasterFileDir + CDDefinitionFilePath;
                    // A drive with no disc reports IsReady as false and is skipped.
                    if (drive.IsReady && File.Exists(definitionsFilePath))
                    {
                        foundCd = true;
                        // Holds the drive root, for example "D:\", so later calls read product
                        // files from the same disc. Because of the break, the first ready CD-ROM
                        // drive holding the file wins.
                        _drivePath = drive.Name;
                        break;
                    }
                }
            }

            if (foundCd)
            {
                // A null product name makes a signature failure raise the definitions error rather
                // than a per-product error.
                outputXml = DecryptDedDefFile(definitionsFilePath, null);

                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogEventId.UpdateListReceieveSuccess));

                return UpdateDefinitionsXmlParser.GetUpdateDefinitions(outputXml);
            }
            else
            {
                throw new ErrorException(ModelErrors.CDIsNotFound);
            }
        }

        /// <summary>
        /// Gets a list of updates available in the given product name.
        /// </summary>
        /// <param name="url">The definition file url.</param>
        /// <param name="productName">Name of the product.</param>
        /// <returns>
        /// A list of available updates.
        /// </returns>
        /// <exception cref="ErrorException">If the product file could not 
        /// be found.</exception>
        internal override List<ProductXmlDefinition> GetDefinitions(string url, string productName)
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(
                LogEventId.GetUpdatesFromCDForSingleProduct));

            string outputXml = string.Empty;

            if (_drivePath == null)
            {
                // GetDefinitions() must be called before this method...
                throw new InvalidOperationException("Drive Path is not initialized");
            }
            // The url is relative to the master directory on the drive found by GetDefinitions().
            string xmlFilePath = string.Concat(_drivePath, UpdateManagerConstants.DefaultMasterFileDir, url);
            if (File.Exists(xmlFilePath))
            {
                outputXml = DecryptDedDefFile(xmlFilePath, productName);

                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogEventId.GetProductListSuccessFromCD));

                return ProductDefinitionsXMLParser.GetProductDefinitions(outputXml);
            }
            else
            {
                ErrorException e = new ErrorException(ModelErrors.ProductFileNotFound);
                // The product name is attached so callers can tell which product's file is
                // missing.
                e.Data[UpdateManagerConstants.ProductNameKey] = productName;
                throw e;
            }
        }

        /// <summary>
        /// Gets the XML file contents for the given definition.
        /// </summary>
        /// <param name="xmlDefinition">The XML definition to be read.</param>
        /// <returns>
        /// The XML contents.
        /// </returns>
        /// <exception cref="ErrorException">If the file could not be read.</exception>
        internal override string GetXmlFileContents(ProductXmlDefinition xmlDefinition)
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(
                LogEventId.GetProductXmlFileContentsFromCD));

            string outputXml = string.Empty;
            
            if (_drivePath == null)
            {
                // GetDefinitions() must be called before this method...
                throw new InvalidOperationException("Drive Path is not initialized");
            }

            string xmlFilePath = string.Concat(_drivePath, UpdateManagerConstants.DefaultMasterFileDir,
                xmlDefinition.Location);
            if (File.Exists(xmlFilePath))
            {
                outputXml = DecryptDedDefFile(xmlFilePath, xmlDefinition.ProductName);

                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(
                    LogEventId.ProductXmlfilecontentsFetchedFromCD));

                return outputXml;
            }
            else
            {
                ErrorException e = new ErrorException(ModelErrors.ProductFileNotFound);
                e.Data[UpdateManagerConstants.ProductNameKey] = xmlDefinition.ProductName;
                throw e;
            }
        }

        /// <summary>
        /// Processes the update depending on information stored in the 
        /// definition.
        /// </summary>
        /// <param name="update">The update to process.</param>
        /// <param name="xmlDefinition">The XML definition of the update.</param>
        internal override void ProcessUpdate(Update update, UpdateXmlDefinition xmlDefinition)
        {
            // The files are used in place on the disc, so nothing is deleted after install.
            update.DeleteAfterInstall = false;

            if (update.PrimaryFile != null)
            {
                // For example, a Location of "upd/x/setup.exe" is cut after its last '/' or '\' to
                // "upd/x/". With no separator, LastIndexOfAny returns -1 and Remove(0) leaves an
                // empty string, so the directory is the master directory itself.
                update.LocalDirectory = _drivePath + UpdateManagerConstants.DefaultMasterFileDir + 
                    update.PrimaryFile.Location.Remove(
                    update.PrimaryFile.Location.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            }
            foreach (FileInformation file in update.Files)
            {
                // This prefixes the drive root and master directory to each location. Calling it
                // twice on the same update would prefix them twice.
                file.Location = _drivePath + UpdateManagerConstants.DefaultMasterFileDir + file.Location;
            }
        }

        /// <summary>
        /// Gets Def Code Info from the given file path
        /// </summary>
        /// <param name="url">File path of the definition file</param>
        /// <param name="productName">Name of the product</param>
        /// <param name="defCode">DefCode to search for</param>
        /// <param name="expiryDate">Expiry date value from the def code</param>
        /// <param name="status">Status from the def code</param>
        /// <returns>true if matching defCode is found, false otherwise</returns>
        internal override bool GetDefinitonCodeInfo(string url, string productName, string defCode, 
            out string expiryDate, out string status)
        {
            url = string.Empty;
            productName = string.Empty;
            defCode = string.Empty;
            // Reading from a disc supplies no definition-code data, so the out values are always
            // empty and the result is always false.
            expiryDate = string.Empty;
            status = string.Empty;

            return false;
        }

        /// <summary>
        /// Gets Expiry date and status from def code 
        /// </summary>
        /// <param name="url">Url of the definition file</param>
        /// <param name="productName">Name of the product</param>
        /// <param name="defCodeInfo">Def codes to search for</param>
        /// <returns>Def Code Information</returns>
        internal override List<DefCodeInfo> GetDefinitionCodesInfo(string url, string productName, 
                                                                   List<DefCodeInfo> defCodeInfo)
        {
            // Always returns null, whatever was passed in.
            defCodeInfo = null;

            url = string.Empty;
            productName = string.Empty;

            return defCodeInfo;
        }

        #endregion

        #region Local Methods

        /// <summary>
        /// Decrypts the ded xml file passed using Decrypt Functionality in CD Decrypt.dll
        /// </summary>
        /// <param name="inputFilePath">Path of the file to decrypt.</param>
        /// <param name="productname">Name of the product.</param>
        /// <returns>The decrypted XML.</returns>
        string DecryptDedDefFile(string inputFilePath, string productname = null)
        {
            string outputXml = string.Empty;

            // The returned handle is not checked. If loading fails, the handle stays zero and the
            // next call tries again.
            if (_DLLHandle == IntPtr.Zero)
                _DLLHandle = DllImports.LoadLibrary(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                                                  UpdateManagerConstants.CDDecryptDLLRelativePath));

            // If the decrypted file is already exist in Settings folder, delete it to avoid sharing violation exceptions...
            if (System.IO.File.Exists(Path.Combine(
                                        UpdateManagerConstants.SettingsFolder,
                                        Path.GetFileName(inputFilePath))))
                System.IO.File.Delete(Path.Combine(
                                        UpdateManagerConstants.SettingsFolder,
                                        Path.GetFileName(inputFilePath)));

            // copy the DED File into another location (Settings folder)
            // because if we try to decrypt the DED file on the CD, crypt will fail.
            if (File.Exists(inputFilePath))
            {
                // Decryption works only on the copy in the Settings folder. If the input file is
                // missing, no copy is made, because any older copy was deleted above.
                byte[] b = System.IO.File.ReadAllBytes(inputFilePath);
                System.IO.File.WriteAllBytes(Path.Combine(
                                                UpdateManagerConstants.SettingsFolder,
                                                Path.GetFileName(inputFilePath)), b);
            }
            // A return of 0 is treated as success. The decrypted text is then read back from the
            // copy itself, replacing whatever was returned through outputXml.
            if (DllImports.FileDecrypt(Path.Combine(
                                            UpdateManagerConstants.SettingsFolder,
                                            Path.GetFileName(inputFilePath)), out outputXml) == 0)
            {
                StreamReader reader = File.OpenText(Path.Combine(
                                                        UpdateManagerConstants.SettingsFolder,
                                                        Path.GetFileName(inputFilePath)));

                try
                {
                    outputXml = reader.ReadToEnd();
                }
                finally
                {
                    reader.Close();

                    // The copy is removed even when reading fails, so no decrypted file is left in
                    // the Settings folder.
                    File.Delete(Path.Combine(
                                        UpdateManagerConstants.SettingsFolder,
                                        Path.GetFileName(inputFilePath)));
                }

                // Check whether the XML signature is valid (declined updates do not have...)
                // Needed only for ded and def files as we include signature for only these two file...

                if (!inputFilePath.EndsWith(UpdateManagerConstants.ProductDefinitionsFileName) &&
                        !inputFilePath.EndsWith(UpdateManagerConstants.DefinitionsFileName) &&
                        !XmlSignatureValidator.VerifyXMLSignature(outputXml, productname))
                {
                    // Reached only when the path ends in neither definitions file name and
                    // signature verification fails. Files ending in either name skip verification.
                    Logger.DefaultInstance.Log(this, 
                        LogMessages.GetLogMessage(LogEventId.SignatureVerificationFailed));

                    // This is a substring test on the update manager's name. A match, or no
                    // product name, is reported as a definitions failure. Any other product gets
                    // its own error, with its name stored in Data.
                    if (productname == null ||                       
                        Strings.UpdateManagerName.Contains(productname))
                    {
                        throw new ErrorException(ModelErrors.DefinitionXMLSignatureValidatonFailed);                      
                    }
                    else
                    {
                        ErrorException e = new ErrorException(ModelErrors.XMLSignatureValidationFailed);
                        e.Data[UpdateManagerConstants.ProductNameKey] = productname;
                        throw e;
                    }
                }
            }
            else
            {
                throw new ErrorException(ModelErrors.ErrorWhileDecryptingXMLFile);
            }
            return outputXml;
        }

        #endregion

        #region Class Members

        /// <summary>
        /// Shared by all instances. It stays zero until the first decryption loads the library, and
        /// is never freed.
        /// </summary>
        static IntPtr _DLLHandle;
        readonly static string CDDefinitionFilePath;
        /// <summary>
        /// Null until GetDefinitions() finds a disc. The other members that build paths on the disc
        /// throw InvalidOperationException while it is null.
        /// </summary>
        string _drivePath;

        static CdUpdateProvider()
        {
            // Computed once per process from the base class's definitions file name.
            CDDefinitionFilePath = UpdateManagerConstants.DefaultMasterFileDir + 
                UpdateProvider.DefinitionsFileName;
        }

        #endregion
    }
}
