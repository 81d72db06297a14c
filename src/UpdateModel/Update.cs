/*
 * Holds the settings, file list and state of one update, and runs the per-update steps around an
 * install. OnInstalling extracts every zip-type file into LocalDirectory before installation, and
 * OnInstalled deletes the downloaded files afterwards once UpdateResult records success or an
 * invalid digital signature, so the caller must set UpdateResult between the two calls. Both steps
 * build file paths by appending FileName directly to LocalDirectory, so that directory must end
 * with a path separator. TargetProductUpdateApplies matches an installed version against a
 * comma-separated list of exact versions, ranges and wildcards. Equals and GetHashCode compare
 * updates by their settings and their files' sizes and hashes.
 */
using System;
using System.Collections.Generic;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.Errors;
using System.IO;



namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// Instance contains all the configuration parameters concerning a single update
    /// Parameters of class will always contain configuration data for update
    /// </summary>
    [Serializable()]
    public class Update
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the Update class.
        /// </summary>
        public Update()
        {
            // Defaults leave every string empty and every list empty rather than null, so Size,
            // OnInstalling and OnInstalled can iterate Files without null checks. UpdateResult is
            // not assigned here and keeps its enum default.
            Product = ProductTypes.ProductDummy;
            ProductId = string.Empty;
            UpdateId = string.Empty;
            TargetProductVersion = string.Empty;
            CurrentProductVersion = string.Empty;
            ProductSubVersion = string.Empty;
            Name = string.Empty;
            IsFreshInstallationSupported = false;
            IsPrerequisite = false;
            RestartRequired = false;
            Description = string.Empty;
            DownloadResult = DownloadResult.NotStarted;
            Type = UpdateType.DummyType;
            LocalDirectory = string.Empty;
            // Deletion after install is on by default, so OnInstalled removes downloaded files
            // unless a caller turns this off.
            DeleteAfterInstall = true;
            // Unzip writes into PrimaryFile.FileName when a zip is marked primary, so PrimaryFile
            // must be assigned before OnInstalling in that case.
            PrimaryFile = null;
            RelativeFilePath = string.Empty;
            Files = new List<FileInformation>();
            Prerequisites = new List<Update>();
            PrerequisitesId = new List<string>();
            PrerequisitesVersion = new List<string>();
            UpdateVersion = string.Empty;
            PushUpdate = false;
            PushInformation = null;
            UpdateLocation = UpdateLocation.Internet;
            IsOnNetworkDrive = false;
            IsInstallForAllUsers = true;
            IsOSCompatible = true;
            VersionToBeInstalled = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the Update class.
        /// </summary>
        /// <param name="template"></param>
        public Update(Update template)
        {
            // With a null template no property is assigned, so strings, lists and PrimaryFile stay
            // null instead of taking the defaults set by the parameterless constructor.
            if (template != null)
            {
                Product = template.Product;
                ProductId = template.ProductId;
                UpdateId = template.UpdateId;
                TargetProductVersion = template.TargetProductVersion;
                CurrentProductVersion = template.CurrentProductVersion;
                ProductSubVersion = template.ProductSubVersion;
                Name = template.Name;
                IsFreshInstallationSupported = template.IsFreshInstallationSupported;
                IsPrerequisite = template.IsPrerequisite;
                RestartRequired = template.RestartRequired;
                Description = template.Description;
                UpdateResult = template.UpdateResult;
                DownloadResult = template.DownloadResult;
                Type = template.Type;
                LocalDirectory = template.LocalDirectory;
                DeleteAfterInstall = template.DeleteAfterInstall;
                // PrimaryFile is the same object as the template's, so the file name change made
                // by Unzip on the copy is also seen through the template.
                PrimaryFile = template.PrimaryFile;
                RelativeFilePath = template.RelativeFilePath;
                // The four lists are new containers holding the template's elements, so adding or
                // removing entries on the copy leaves the template's lists unchanged, while the
                // FileInformation and Update elements themselves are shared.
                Files = new List<FileInformation>(template.Files);
                Prerequisites = new List<Update>(template.Prerequisites);
                PrerequisitesId = new List<string>(template.PrerequisitesId);
                PrerequisitesVersion = new List<string>(template.PrerequisitesVersion);
                UpdateVersion = template.UpdateVersion;
                PushUpdate = template.PushUpdate;
                UpdateLocation = template.UpdateLocation;
                IsOnNetworkDrive = template.IsOnNetworkDrive;
                IsInstallForAllUsers = template.IsInstallForAllUsers;
                IsOSCompatible = template.IsOSCompatible;
                VersionToBeInstalled = template.VersionToBeInstalled;

                // PushInformation, unlike PrimaryFile, gets its own instance through its copy
                // constructor, so it is not shared with the template.
                if (template.PushInformation != null)
                    PushInformation = new PushInformation(template.PushInformation);
                else
                    PushInformation = null;
            }
        }
        #endregion Constructors
        #region Properties
        /// <summary>
        /// Indicates if files should be deleted after installation
        /// </summary>
        public bool DeleteAfterInstall { get; set; }

        /// <summary>
        /// Update description (optional)
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Indicates if it is a Fresh Installation Update
        /// </summary>
        public bool IsFreshInstallationSupported { get; set; }
        
        /// <summary>
        /// Indicates if it is a prerequisite
        /// </summary>
        public bool IsPrerequisite { get; set; }

        /// <summary>
        /// Indicates if a restart should be done
        /// </summary>
        public bool RestartRequired { get; set; }

        /// <summary>
        /// Update name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Product ID of the product that we are apply an update to
        /// </summary>
        public string ProductId { get; set; }

        /// <summary>
        /// Update unique id
        /// </summary>
        public string UpdateId { get; set; }
        
        /// <summary>
        /// Update related product
        /// </summary>
        public ProductTypes Product { get; set; }

        /// <summary>
        /// Gives the symbols of result of install operation
        /// </summary>
        public UpdateResult UpdateResult { get; set; }

        /// <summary>
        /// Result of the download
        /// </summary>
        public DownloadResult DownloadResult { get; set; }

        /// <summary>
        /// Update type
        /// </summary>
        public UpdateType Type { get; set; }

        /// <summary>
        /// List of versions for which this Update applies.
        /// Separator is ',' and wildcard '*'
        /// </summary>
        public string TargetProductVersion { get; set; }

        /// <summary>
        /// version of the update currently installed
        /// </summary>
        public string CurrentProductVersion { get; set; }

        /// <summary>
        /// Sub version of the product
        /// </summary>
        public string ProductSubVersion { get; set; }

        /// <summary>
        /// Primary launch file for the installation.
        /// </summary>
        public FileInformation PrimaryFile { get; set; }

        /// <summary>
        /// Collection of files involved in an Update
        /// </summary>
        public List<FileInformation> Files { get; set; }

        /// <summary>
        /// Path relative to product where the update should be installed
        /// </summary>
        public string RelativeFilePath { get; set; }

        /// <summary>
        /// collection of update prerequisites
        /// </summary>
        public List<Update> Prerequisites { get; set; }

        /// <summary>
        /// Collection of Prerequisites IDs of a Specified Update
        /// </summary>
        public List<string> PrerequisitesId { get; set; }

        /// <summary>
        /// Collection of Prerequisites Version of a Specified Update
        /// </summary>
        public List<string> PrerequisitesVersion { get; set; }

        /// <summary>
        /// Version of the Update
        /// </summary>
        public string UpdateVersion { get; set; }

        /// <summary>
        /// Size of the update: number of bytes
        /// </summary>
        public long Size
        {
            get
            {
                // The total is recomputed from Files on every read; for example, files of 100 and
                // 250 bytes give 350, and an empty list gives 0.
                long tempSize = 0;
                foreach (FileInformation file in Files)
                {
                    tempSize += file.Size;
                }

                return tempSize;
            }
        }

        /// <summary>
        /// Local directory where the update should be downloaded
        /// </summary>
        public string LocalDirectory { get; set; }

        /// <summary>
        /// Determines whether push update
        /// </summary>
        public bool PushUpdate { get; set; }

        /// <summary>
        /// Push information present in push message
        /// </summary>
        public PushInformation PushInformation { get; set; }

        /// <summary>
        /// Update Location
        /// </summary>
        public UpdateLocation UpdateLocation { get; set; }

        /// <summary>
        /// IsOnNetworkDrive
        /// </summary>
        public bool IsOnNetworkDrive { get; set; }
        
        /// <summary>
        /// Checks if product is installed for all users or not for Desktop Products 
        /// </summary>
        public bool IsInstallForAllUsers { get; set; }

        ///<summary>
        ///Check if the OS is compatible for this update 
        ///</summary>
        public bool IsOSCompatible { get; set; }

        /// <summary>
        /// Version to be installed on Target machine
        /// </summary>
        public string VersionToBeInstalled { get; set; }

        #endregion Properties

        #region EventHandlers
        /// <summary>
        /// This event is called before installation to perform updates specific functions
        /// </summary>
        public virtual void OnInstalling()
        {
            // Only entries that are ZipFileInformation are extracted and other files are skipped.
            // Unzip throws on failure, which stops the loop, so later archives in the list are not
            // extracted.
            foreach (FileInformation file in Files)
            {
                ZipFileInformation zipFile = file as ZipFileInformation;

                if (zipFile != null)
                    Unzip(zipFile);
            }
        }

        /// <summary>
        /// This event is called after installation to perform updates specific 
        /// functions, but before results are publised
        /// </summary>
        public virtual void OnInstalled()
        {
            // We can delete our downloaded files now
            if (DeleteAfterInstall)
            {
                // Files are removed only after a Success or DigitalSignatureInvalid result. Any
                // other result leaves the downloads in place.
                if ((UpdateResult == UpdateResult.Success) || 
                    (UpdateResult.DigitalSignatureInvalid == UpdateResult))
                {
                    foreach (FileInformation file in Files)
                    {
                        // Files already missing from LocalDirectory are skipped silently.
                        if (File.Exists(LocalDirectory + file.FileName))
                        {
                            try
                            {
                                FileInfo info = new FileInfo(LocalDirectory + file.FileName);
                                // The read-only flag is cleared first because File.Delete refuses
                                // to remove a read-only file and throws
                                // UnauthorizedAccessException.
                                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    info.Attributes = info.Attributes & ~FileAttributes.ReadOnly;
                                }

                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogConstants.LogMessageRemovingDownloadedFile) + LocalDirectory + file.FileName);
                                File.Delete(LocalDirectory + file.FileName);
                                // Each deletion is followed by a 500 ms pause, so removing four
                                // files adds at least two seconds.
                                System.Threading.Thread.Sleep(500);
                            }
                            catch (Exception ex)
                            {
                                // The listed file-system and argument errors are logged and the
                                // loop moves on to the next file. Any other exception is rethrown
                                // with throw, which keeps its original stack trace.
                                if (ex is IOException || ex is ArgumentException || ex is DirectoryNotFoundException || ex is NotSupportedException || ex is UnauthorizedAccessException || ex is PathTooLongException)
                                {
                                    Logger.DefaultInstance.TryLog(this, ex);
                                }

                                else
                                {
                                    throw;
                                }
                            }

                        }
                    }
                }
            }
        }
        #endregion EventHandlers

        #region Methods
        /// <summary>
        /// Determines whether target product update applies to Installed product
        /// </summary>
        /// <param name="targetProductVersion">Target Product Version</param>
        /// <param name="installedProductVersion">Installed Product Version</param>
        /// <returns></returns>
        public bool TargetProductUpdateApplies(string targetProductVersion, string installedProductVersion)
        {
            // The result starts false and becomes true only when some entry of the comma-separated
            // list matches the installed version.
            bool appliesToTargetProduct = false;

            // An empty target list applies to every installed version. Otherwise any trimmed entry
            // equal to the installed string is a match; for example, target "1.0, 2.0" with
            // installed "2.0" returns true here.
            if ((targetProductVersion.Length == 0) || Array.Exists(targetProductVersion.Split(','), version => version.Trim() == installedProductVersion))
            {
                appliesToTargetProduct = true;
            }
            else
            {
                // When no exact match is found, each entry is tested again as a range (containing
                // '-') or a wildcard pattern (containing '*'). Entries of neither form add
                // nothing.
                string[] versions = targetProductVersion.Split(new char[] { ',' });

                foreach (string version in versions)
                {
                    // A range is written as lower-upper. Only the first two parts of the split are
                    // used as bounds.
                    if (version.Contains("-"))
                    {
                        string[] versionSplit = version.Split(new char[] { '-' });

                        string lowerversion = versionSplit[0];
                        string upperversion = versionSplit[1];

                        // In the lower bound '*' becomes 0 and in the upper bound it becomes 9;
                        // for example, "1.*-2.*" becomes 1.0 to 2.9.
                        lowerversion = lowerversion.Replace("*", "0");
                        upperversion = upperversion.Replace("*", "9");

                        try
                        {
                            // System.Version throws FormatException on non-numeric parts. That
                            // exception is caught and the entry counts as no match, so scanning
                            // continues with the next entry.
                            Version lowerVersion = new Version(lowerversion);
                            Version upperVersion = new Version(upperversion);
                            Version productVersion = new Version(installedProductVersion);

                            // Both bounds are inclusive; for example, installed 1.5 lies within
                            // 1.0-1.5. The first matching range ends the scan.
                            if (productVersion >= lowerVersion && productVersion <= upperVersion)
                            {
                                appliesToTargetProduct = true;
                                break;
                            }
                            else
                            {
                                appliesToTargetProduct = false;
                            }

                        }
                        catch (FormatException)
                        {
                            appliesToTargetProduct = false;
                        }
                    }

                    else if (version.Contains("*"))
                    {
                        // A wildcard entry is compared component by component. Every component
                        // before the first "*" must equal the installed component at the same
                        // position, and anything after it is ignored.
                        string[] targetVersions = version.Split(new char[] { '.' });
                        string[] currentVersions = installedProductVersion.Split(new char[] { '.' });

                        for (int count = 0; count < targetVersions.Length; count++)
                        {
                            // For example, "1.2.*" against installed "1.2.7" matches 1 and 2, then
                            // reaches "*" and returns true. "1.3.*" against "1.2.7" fails at the
                            // second component.
                            if (targetVersions[count] == "*")
                            {
                                appliesToTargetProduct = true;
                                break;
                            }
                            else if (count < currentVersions.Length && currentVersions[count] == targetVersions[count])
                            {
                                appliesToTargetProduct = true;
                            }
                            else
                            {
                                appliesToTargetProduct = false;
                                break;
                            }
                        }
                        // The first wildcard match ends the scan of remaining entries.
                        if (appliesToTargetProduct)
                            break;
                    }
                }
            }
            return appliesToTargetProduct;
        }

        /// <summary>
        /// Unzip process : unpacking action for zip file information file
        /// </summary>
        private void Unzip(ZipFileInformation zipInfo)
        {
            // Only a non-empty stored password is passed through Cryption.Crypt before it is
            // handed to the extractor.
            string decryptedPassword = string.Empty;

            if (!string.IsNullOrEmpty(zipInfo.ZipPassword))
            {
                decryptedPassword = Cryption.Crypt(zipInfo.ZipPassword, 15);
            }
            string zipPath = LocalDirectory + zipInfo.FileName;
            // Archives are extracted into the same LocalDirectory they were downloaded to, so
            // extracted files sit beside the downloads.
            string extractionDirectory = LocalDirectory;

            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogConstants.LogMessageUnzipProcessStart) + zipPath + LogMessages.GetLogMessage(LogConstants.LogMessageToken) + extractionDirectory);
            ZipUtils.UnZipReturnTypes result = ZipUtils.Unzip(zipPath, extractionDirectory, decryptedPassword);
            // Success is only logged. A long-path result throws ErrorException, and every other
            // result throws ExecutionNotCompleted. Either exception propagates out of OnInstalling
            // and aborts the remaining extractions.
            if (ZipUtils.UnZipReturnTypes.Success == result)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogConstants.LogMessageUnzipSuccessful));
            }
            else if (ZipUtils.UnZipReturnTypes.LongPath == result)
            {
                throw new ErrorException(UpdateManagerErrors.ErrorLongPathDuringInstall, result.ToString());
            }
            else
            {
                throw new ExecutionNotCompleted(LogConstants.LogMessageUnzipError);
            }

            // For the primary archive, the launch file becomes the named file inside the extracted
            // content rather than the archive itself.
            if (zipInfo.IsPrimary)
                PrimaryFile.FileName = zipInfo.ZipPrimaryFileName;
            return;
        }

        /// <summary>
        /// Overide Equals method
        /// </summary>
        /// <param name="obj"> object to be compared</param>
        /// <returns> bool</returns>
        public override bool Equals(object obj)
        {
            // Comparing an instance with itself returns true at once.
            if (obj == this)
            {
                return true;
            }

            // A null argument or any object that is not an Update returns false.
            if (!(obj is Update))
            {
                return false;
            }

            Update comparedUpdate = obj as Update;
            // Only these settings are compared. UpdateId, UpdateResult, DownloadResult,
            // IsPrerequisite, PrimaryFile, RelativeFilePath, UpdateVersion and the prerequisite
            // lists are not compared, so updates differing only in those count as equal.
            if (comparedUpdate.DeleteAfterInstall == DeleteAfterInstall &&
                comparedUpdate.Description == Description &&
                comparedUpdate.IsFreshInstallationSupported == IsFreshInstallationSupported &&
                comparedUpdate.RestartRequired == RestartRequired &&
                comparedUpdate.Name == Name &&
                comparedUpdate.Product == Product && comparedUpdate.ProductId == ProductId &&
                comparedUpdate.ProductSubVersion == ProductSubVersion &&
                comparedUpdate.TargetProductVersion == TargetProductVersion &&
                comparedUpdate.CurrentProductVersion == CurrentProductVersion &&
                comparedUpdate.Type == Type &&
                comparedUpdate.LocalDirectory == LocalDirectory &&
                comparedUpdate.PushUpdate == PushUpdate &&
                comparedUpdate.UpdateLocation == UpdateLocation &&
                comparedUpdate.IsOnNetworkDrive == IsOnNetworkDrive &&
                comparedUpdate.IsInstallForAllUsers == IsInstallForAllUsers &&
                comparedUpdate.IsOSCompatible == IsOSCompatible &&
                comparedUpdate.VersionToBeInstalled == VersionToBeInstalled)
            {

                // Push information matches when both sides are null, or when the other side's
                // instance equals this one's.
                if ((comparedUpdate.PushInformation == null && PushInformation == null) ||
                    (comparedUpdate.PushInformation != null && comparedUpdate.PushInformation.Equals(PushInformation)))
                {
                    bool filesStatus = true;

                    // Every file of this update must find some matching file in the other's list,
                    // but not the other way round. For example, if this has {A} and the other has
                    // {A, B}, the result is true; with the two swapped it is false.
                    foreach (FileInformation fileDetails in this.Files)
                    {
                        bool fileStatus = false;
                        foreach (FileInformation comparedFileDetails in comparedUpdate.Files)
                        {
                            // The hash to compare is picked from the other file in the order MD5,
                            // SHA1, then SHA2. Only that hash, plus Size and Location, decides the
                            // match, and a file with no hash never matches.
                            if (comparedFileDetails.MD5Hash != null)
                            {
                                if (fileDetails.MD5Hash == comparedFileDetails.MD5Hash &&
                                    fileDetails.Size == comparedFileDetails.Size &&
                                    fileDetails.Location == comparedFileDetails.Location)
                                {
                                    fileStatus = true;
                                }
                            }
                            else if (comparedFileDetails.SHA1Hash != null)
                            {
                                if (fileDetails.SHA1Hash == comparedFileDetails.SHA1Hash &&
                                                            fileDetails.Size == comparedFileDetails.Size &&
                                                            fileDetails.Location == comparedFileDetails.Location)
                                {
                                    fileStatus = true;
                                }
                            }
                            else if (comparedFileDetails.SHA2Hash != null)
                            {
                                if (fileDetails.SHA2Hash == comparedFileDetails.SHA2Hash &&
                                                            fileDetails.Size == comparedFileDetails.Size &&
                                                            fileDetails.Location == comparedFileDetails.Location)
                                {
                                    fileStatus = true;
                                }
                            }
                        }

                        // A file with no match fixes the result at false, but the outer loop still
                        // runs through the remaining files.
                        if (!fileStatus)
                        {
                            filesStatus = false;
                        }
                    }

                    return filesStatus;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Overide GetHashCode method
        /// </summary>
        /// <returns> Integer</returns>
        public override int GetHashCode()
        {
            // The hash starts from Description, with null counting as 0. Each file then adds its
            // size and its first non-null hash in the order MD5, SHA1, SHA2. Because the parts are
            // summed, file order does not change the result, and in the default unchecked context
            // overflow wraps around.
            int hashCode = Description == null ? 0 : Description.GetHashCode();
            foreach (FileInformation file in Files)
            {
                hashCode += file.Size.GetHashCode();

                if (file.MD5Hash != null)
                {
                    hashCode += file.MD5Hash.GetHashCode();
                }
                else if (file.SHA1Hash != null)
                {
                    hashCode += file.SHA1Hash.GetHashCode();
                }
                else if (file.SHA2Hash != null)
                    hashCode += file.SHA2Hash.GetHashCode();
            }
            return hashCode;
        }

        #endregion Methods
    }
}
