using System;
using System.Net;
using System.Collections.Generic;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.UpdateModel.Xml;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.Unmanaged;
using System.IO;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// Implements the <see cref="UpdateProvider"/> class to read updates 
    /// over the internet.
    /// </summary>
    sealed class InternetUpdateProvider : UpdateProvider
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="InternetUpdateProvider"/> class.
        /// </summary>
        /// <param name="request">The <see cref="UpdateRequest"/> object that 
        /// holds the input parameters for the update check.</param>
        public InternetUpdateProvider(UpdateRequest request) 
            : base(request)
        {
        }
        #endregion

        #region UpdateProvider Members

        /// <summary>
        /// Gets a list of updates available.
        /// </summary>
        /// <returns>
        /// A list of available updates.
        /// </returns>
        /// <exception cref="ErrorException">If a connection to the server 
        /// could not be made.</exception>
        internal override List<UpdateXmlDefinition> GetDefinitions()
        {
            // productName is null here, so download and signature errors below are rethrown
            // unchanged rather than turned into per-product errors.
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogEventId.GetUpdatesFromWeb));

            string xmlInput = GetFileContents(UpdateProvider.GetUpdateDefinitionsUrl(), null);

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogEventId.UpdateListReceieveSuccess));

            return UpdateDefinitionsXmlParser.GetUpdateDefinitions(xmlInput);
        }


        /// <summary>
        /// Gets a list of updates available in the given product name.
        /// </summary>
        /// <param name="url">The definition file url.</param>
        /// <param name="productName">Name of the product.</param>
        /// <returns>
        /// A list of available updates.
        /// </returns>
        /// <exception cref="ErrorException">If a connection to the server 
        /// could not be made.</exception>
        internal override List<ProductXmlDefinition> GetDefinitions(string url, string productName)
        {
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(
                LogEventId.GetUpdatesFromWebForSingleProduct));

            // The product name is passed so that connection and signature failures carry it in the
            // exception's Data.
            string xmlInput = GetFileContents(url, productName); // ie. product definition file content.

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogEventId.GetProductListSuccessFromWeb));

            return ProductDefinitionsXMLParser.GetProductDefinitions(xmlInput);
        }


        /// <summary>
        /// Gets the XML file contents for the given definition.
        /// </summary>
        /// <param name="xmlDefinition">The XML definition to be read.</param>
        /// <returns>
        /// The XML contents.
        /// </returns>
        /// <exception cref="ErrorException">If the file could not be 
        /// read.</exception>
        internal override string GetXmlFileContents(ProductXmlDefinition xmlDefinition)
        {

            return GetFileContents(xmlDefinition.Location, xmlDefinition.ProductName);
        }


        /// <summary>
        /// Processes the update depending on information stored in the 
        /// definition.
        /// </summary>
        /// <param name="update">The update to process.</param>
        /// <param name="xmlDefinition">The XML definition of the update.</param>
        internal override void ProcessUpdate(Update update, UpdateXmlDefinition xmlDefinition)
        {
            // Every update fetched from the web is marked for deletion after install.
            update.DeleteAfterInstall = true;

            if (update is ExecutableUpdate)
            {
                // Each executable update gets its own subfolder named after its hash code: hash
                // 12345 gives DownloadDirectory + "12345/", and a negative hash keeps its minus
                // sign. Other update types share the download directory itself.
                update.LocalDirectory = UpdateManagerConstants.DownloadDirectory + update.GetHashCode() + "/";
            }
            else
            {
                update.LocalDirectory = UpdateManagerConstants.DownloadDirectory;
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
            expiryDate = string.Empty;
            status = string.Empty;

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(
                LogEventId.GetUpdatesFromWebForSingleProduct));

            string xmlInput = GetFileContents(url, productName); // ie. product definition file content.

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogEventId.GetProductListSuccessFromWeb));

            return ProductDefinitionsXMLParser.GetDefinitonCodeInfo(xmlInput, defCode, out expiryDate, out status);
        }

        /// <summary>
        /// Gets Expiry date and status from def code 
        /// </summary>
        /// <param name="url">Url of the definition file</param>
        /// <param name="productName">Name of the product</param>
        /// <param name="defCodeInfoList">Def codes to search for</param>
        /// <returns>Def Code Information</returns>
        internal override List<DefCodeInfo> GetDefinitionCodesInfo(string url, string productName, 
                                                                   List<DefCodeInfo> defCodeInfoList)
        {
            string expiryDate = string.Empty;
            string status = string.Empty;

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(
                LogEventId.GetUpdatesFromWebForSingleProduct));

            string xmlInput = GetFileContents(url, productName); // ie. product definition file content.

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogEventId.GetProductListSuccessFromWeb));

            // Stops at the first entry whose def code is found. Only that entry is filled in,
            // including productName, and later entries are left as they were even if they would
            // match. The same list instance is returned, changed in place.
            foreach (DefCodeInfo d in defCodeInfoList)
            {
                // Preserve old values before the method call...        
                expiryDate = d.ExpiryDate;
                status = d.Status;

                if (ProductDefinitionsXMLParser.GetDefinitonCodeInfo(xmlInput, d.DefCode, 
                                                                     out expiryDate, out status))
                {
                    d.ProductName = productName;
                    d.ExpiryDate = expiryDate;
                    d.Status = status;
                    break;
                }
            }

            return defCodeInfoList;
        }


        #endregion

        #region Local Helper Methods

        /// <summary>
        /// Gets the file contents.
        /// </summary>
        /// <param name="uriString">The URI string.</param>
        /// <param name="productName">Name of the product.</param>
        /// <returns></returns>
        /// <exception cref="ErrorException">Gets the file contents</exception>
        string GetFileContents(string uriString, string productName)
        {
            // Downloads, decrypts and reads the file at uriString, then checks its XML signature
            // unless the file is the shared definitions file. Results are cached per exact
            // uriString in a static dictionary shared by all instances.
            string outputXml = null;
            string localPath = string.Empty;
            string proxyAddress = string.Empty;
            string proxyUsername = string.Empty;
            string proxyEncryptedPassword = string.Empty;

            int proxyPort = 0;
            bool useSystemDefaultProxy = false;

            #region Retrieve User Proxy Settings

            // System proxy defaults are used only in SystemDefaults mode; in ManualSettings the
            // explicit address below is used instead.
            switch (CommunicationProvider.ProxyMode)
            {
                case ProxyMode.NoProxy:
                    useSystemDefaultProxy = false;
                    break;
                case ProxyMode.SystemDefaults:
                    useSystemDefaultProxy = true;
                    break;
                case ProxyMode.ManualSettings:
                    useSystemDefaultProxy = false;
                    break;
            }

            if (CommunicationProvider.ProxyMode != ProxyMode.NoProxy)
            {
                proxyAddress = CommunicationProvider.Proxy.Address;
                proxyPort = CommunicationProvider.Proxy.Port;
                proxyUsername = CommunicationProvider.Proxy.Username;

                // With no user name, the user name is passed as an empty string and the password
                // stays empty.
                if (proxyUsername != null)
                {
                    // Encryption needed only if an username and password is set...
                    proxyEncryptedPassword = Cryption.Crypt(CommunicationProvider.Proxy.Password, 15);
                }
                else
                {
                    proxyUsername = String.Empty;
                }
            }
            #endregion


            // The cache key is the untrimmed string while the download uses the trimmed one, so
            // strings differing only in surrounding whitespace are fetched and stored separately.
            // Cached content still goes through the signature check below.
            if (this._request.UseCachedData && _urlCache.ContainsKey(uriString))
            {
                outputXml = _urlCache[uriString];
            }
            else
            {
                try
                {
                    // The native library is loaded once per process and its handle kept in a
                    // static. If LoadLibrary returns zero, the next call tries again.
                    if (_DLLHandle == IntPtr.Zero)
                        _DLLHandle = DllImports.LoadLibrary(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                            UpdateManagerConstants.CDDecryptDLLRelativePath));

                    WebException innerException = new WebException();

                    try
                    {
                        // If there is any communication error during FileDownload process, retry for maximum 3 times...
                        for (int tryCount = 1; tryCount <= UpdateManagerConstants.TransientErrorAttempts; tryCount++)
                        {
                            bool retry = false;
                            // Dll from ServerXML...
                            DllImports.FileDownload(uriString.Trim(), out localPath,
                                                        proxyAddress,
                                                        proxyPort,
                                                        proxyUsername,
                                                        proxyEncryptedPassword,
                                                        useSystemDefaultProxy);
                            // Only a missing local file triggers another attempt. An exception
                            // thrown by FileDownload itself ends the loop at once.
                            if (File.Exists(localPath))
                            {
                                // Dll for def file...
                                DllImports.FileDecrypt(localPath, out outputXml);
                                StreamReader reader = File.OpenText(localPath);
                                try
                                {
                                    outputXml = reader.ReadToEnd();
                                }
                                finally
                                {
                                    reader.Close();
                                    // The downloaded file is deleted even if reading it fails.
                                    File.Delete(localPath);
                                }
                            }
                            else
                            {
                                retry = true;
                                Logger.DefaultInstance.TryLog(null,
                                    LogMessages.GetLogMessage(LogEventId.TryCountForFileDownLoad) + tryCount);
                                if (tryCount == UpdateManagerConstants.TransientErrorAttempts)
                                {
                                    throw new WebErrorException(ModelErrors.ErrorCreatingWebResponse, innerException);
                                }
                            }
                            if (!retry)
                            {
                                break;
                            }
                        }
                    }
                    finally
                    {
                        // localPath is cleared on every exit, including exceptions.
                        localPath = string.Empty;
                    }
                }

                catch (ErrorException innerException)
                {
                    // Do not log messages for multiple-definitons scenario (during batch upgrades)...
                    if (productName == null || Strings.UpdateManagerName.Contains(productName))
                    {
                        // A null productName, or one contained in the updater's own name, rethrows
                        // unchanged. An empty productName also lands here, since any string
                        // contains the empty string.
                        throw;
                    }
                    else
                    {
                        // For other products, connection-type failures are logged and replaced by
                        // ProductServerNotFound, with the product name in Data. Any other error is
                        // rethrown as is.
                        if ((ModelErrors)innerException.ErrorNumber == ModelErrors.ErrorCreatingWebResponse || 
                            (ModelErrors)innerException.ErrorNumber == ModelErrors.WebsiteDownOrUnreachable || 
                            (ModelErrors)innerException.ErrorNumber == ModelErrors.FileNotFound)
                        {
                            Logger.DefaultInstance.Log(this,
                                LogMessages.GetLogMessage(LogEventId.WebserverConnectionFailed));
                            Logger.DefaultInstance.Log(this, innerException);

                            // Could not connect to server, raise user friendly exception...
                            ErrorException e = new ErrorException(ModelErrors.ProductServerNotFound);
                            e.Data[UpdateManagerConstants.ProductNameKey] = productName;
                            throw e;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
				// Reached only after a successful download, so failures are never cached and the
				// next call tries again.
				_urlCache[uriString] = outputXml;
            }

            string[] uriParts = null;
            string filename = null;

            uriParts = uriString.Split('/');
            // The file name is the text after the last '/', so a trailing slash gives an empty
            // name and a query string stays part of it. Only an exact match with
            // DefinitionsFileName skips the signature check.
            filename = uriParts[uriParts.Length - 1];
            if (filename != UpdateManagerConstants.DefinitionsFileName)
            {
                Logger.DefaultInstance.TryLog(null,
                    LogEventId.SignatureCheckForDefFileBegin1 + filename +
                        LogEventId.SignatureCheckForDefFileBegin2);

                // On signature failure, a null product name or the updater's own files raise
                // DefinitionXMLSignatureValidatonFailed. Other products raise
                // XMLSignatureValidationFailed with the product name in Data.
                if (!XmlSignatureValidator.VerifyXMLSignature(outputXml, productName))
                {
                    Logger.DefaultInstance.Log(this, LogMessages.GetLogMessage(LogEventId.SignatureVerificationFailed));

                    // Do not show signature failure message for multiple-definitons scenario (during batch upgrades)...
                    if (productName == null || Strings.UpdateManagerName.Contains(productName))
                    {
                        throw new ErrorException(ModelErrors.DefinitionXMLSignatureValidatonFailed);
                    }
                    else
                    {
                        ErrorException e = new ErrorException(ModelErrors.XMLSignatureValidationFailed);
                        e.Data[UpdateManagerConstants.ProductNameKey] = productName;
                        throw e;
                    }
                }
            }
            return outputXml;
        }
        #endregion

        #region Class Members

        /// <summary>
        /// Static, so cached content outlives this provider and is shared across requests; entries
        /// are never removed here.
        /// </summary>
        static Dictionary<string, string> _urlCache = new Dictionary<string, string>();
        static IntPtr _DLLHandle;

        #endregion
    }
}
