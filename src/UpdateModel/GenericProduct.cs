/*
 * Models one installed product: finds where and which version of it is on this machine, and
 * filters incoming updates down to those that apply to it. GetExecutablePath finds the install
 * location from a special folder or from HKLM registry keys. IsInstalled and GetInstalledVersion
 * build on that path, and UpdateApplies and BuildUpdateList build on both. Running, Lock and
 * Unlock create named mutexes from the run identifiers under one lock object. Resolving the path
 * also sets the all-users flag that BuildUpdateList later copies onto MSI updates.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using Torlalor.UpdateManager.UpdateLib.Unmanaged;
using Torlalor.UpdateManager.Utilities;
using Torlalor.UpdateManager.Errors;
using Microsoft.Win32;
using System.Security.Principal;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// Product backed by a product XML definition. It keeps per-instance lock state and the
    /// resolved install mode alongside its static configuration.
    /// </summary>
    [Serializable()]
    internal sealed class GenericProduct : Product
    {
        #region Member Variables
        /// <summary>
        /// Monitor object that serialises Lock, Unlock and lockProduct, so m_bIsLocked and
        /// m_mutexes are only changed while it is held.
        /// </summary>
        private Object m_lock = new Object();
        /// <summary>
        /// True only between a Lock call that opened every named mutex as new and the matching
        /// Unlock. While it is set, Running reports false without touching any mutex.
        /// </summary>
        private bool m_bIsLocked = false;
        /// <summary>
        /// Handles opened by Lock or lockProduct. CloseMutex closes them but leaves them in the
        /// list, so callers clear it afterwards.
        /// </summary>
        private List<Mutex> m_mutexes = new List<Mutex>();

        // Generic Product Properties
        private bool m_bInstallForAllUsers = true;
        /// <summary>
        /// HKLM subkey paths tried in order by the registry lookup in GetExecutablePath.
        /// </summary>
        private List<string> m_strProductLocation;
        /// <summary>
        /// Relative path with two uses. It is combined with a special folder to form the executable
        /// path, and it is placed between the executable's directory and the file name of a file
        /// update that has no relative path of its own.
        /// </summary>
        private string prodRelFilePath;
        /// <summary>
        /// Name of the registry value that holds the install location, read under each product
        /// location and each extension subkey.
        /// </summary>
        private string prodRegInfoName;
        /// <summary>
        /// Executable file name appended to a directory found through a registry extension key, and
        /// used to check that the directory really holds the product.
        /// </summary>
        private string m_execName;
        private string m_displayName;
        /// <summary>
        /// Names of the system-wide mutexes whose existence signals that the product is running.
        /// </summary>
        private List<string> m_progRunIDs;
        /// <summary>
        /// Selects how GetExecutablePath finds the product: special folder, registry, or neither,
        /// in which case the path stays null.
        /// </summary>
        private CheckType m_type;
        private SpecialFolders m_envVar;
        /// <summary>
        /// Extension subkeys tried under a product location when its own value is missing. Each one
        /// is tried first as an all-users key and then as a per-user key.
        /// </summary>
        private List<String> m_regKeys;
        private bool m_showHistory;



        #endregion

        #region Constructors

        /// <summary>
        /// Sets the same defaults the field initialisers give: empty strings and lists, no
        /// detection type, and all-users installation.
        /// </summary>
        public GenericProduct() : base()
        {
            // Init defaults.
            this.m_lock = new Object();
            this.m_bIsLocked = false;
            this.m_mutexes = new List<Mutex>();

            m_bInstallForAllUsers = true;
            this.m_strProductLocation = new List<string>();
            this.prodRelFilePath = string.Empty;
            this.prodRegInfoName = string.Empty;
            this.m_execName = string.Empty;
            this.m_displayName = string.Empty;
            this.m_progRunIDs = new List<string>();
            this.m_type = CheckType.None;
            this.m_envVar = SpecialFolders.None;
            this.m_regKeys = new List<string>();
            this.m_showHistory = false;
        }

        /// <summary>
        /// Field initialisers still supply the lock object, the mutex list, the unlocked state and
        /// the all-users default, since this constructor does not assign them.
        /// </summary>
        public GenericProduct(ProductXmlDefinition template) : base()
        {
            // Reads every detection setting from the installed-version registry section of the
            // definition.
            this.m_strProductLocation = template.InstalledVerInformation.productRegInfo.productRegistryPath;
            this.prodRelFilePath = template.InstalledVerInformation.productRegInfo.RelativeFilePath;
            this.prodRegInfoName = template.InstalledVerInformation.productRegInfo.ProductPathKeyName;
            this.m_execName = template.InstalledVerInformation.productRegInfo.ExecutableName;
            this.m_displayName = template.ProductName;
            this.m_progRunIDs = template.InstalledVerInformation.ProgramRunningIdentifier;

            this.m_type = template.InstalledVerInformation.productRegInfo.ProductVersionDetection;
            this.m_envVar = template.InstalledVerInformation.productRegInfo.EnvironmentVariable;
            this.m_regKeys = template.InstalledVerInformation.productRegInfo.RegistryExtension;
            this.m_showHistory = template.ShowHistory;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        public GenericProduct(GenericProduct template) : base()
        {
            // The copy uses the same lock object and the same mutex list as the template, so
            // handles opened through one are closed through either. The locked flag is a bool, so
            // it is copied as a snapshot and is not shared.
            this.m_lock = template.m_lock;
            this.m_bIsLocked = template.m_bIsLocked;
            this.m_mutexes = template.m_mutexes;

            // Copy properties
            this.m_bInstallForAllUsers = template.m_bInstallForAllUsers;
            // The lists are assigned by reference, so the copy and the template see the same
            // location, identifier and extension entries.
            this.m_strProductLocation = template.m_strProductLocation;
            this.prodRelFilePath = template.prodRelFilePath;
            this.prodRegInfoName = template.prodRegInfoName;
            this.m_execName = template.m_execName;
            this.m_displayName = template.m_displayName;
            this.m_progRunIDs = template.m_progRunIDs;
            this.m_type = template.m_type;
            this.m_envVar = template.m_envVar;
            this.m_regKeys = template.m_regKeys;
            this.m_showHistory = template.m_showHistory;
        }

        #endregion

        /// <summary>
        /// Returns the configured file name only; the resolved full path comes from
        /// GetExecutablePath.
        /// </summary>
        public string getExecutableName()
        {
            return this.m_execName;
        }

        #region Overrides

        public override ProductTypes ProductType
        {
            get { return ProductTypes.GenericProduct; }
        }

        public override string DisplayName
        {
            get { return this.m_displayName; }
            set { this.m_displayName = value; }
        }

        /// <summary>
        /// Reading this property creates and then closes the named mutexes. It is true when another
        /// holder already owns one of them, and false when this instance holds the lock itself or
        /// when no identifiers are configured.
        /// </summary>
        public override bool Running
        {
            get { return lockProduct(); }
        }

        /// <summary>
        /// Build an update list for this product from the updates. Only return updates that apply to this product.
        /// This means a combination of checking:
        /// * Product Version
        /// * File sizes
        /// </summary>
        /// <param name="updates">UpdateType Collection</param>
        public override System.Collections.Generic.IEnumerable<Update> BuildUpdateList(System.Collections.Generic.IEnumerable<Update> updates, UpdateLocation updateLocation)
        {
            // Filters the updates through UpdateApplies, then turns each kept update into its
            // type-specific form. Each kept entry is added once, in input order.
            List<Update> updatesToApply = new List<Update>();
            Update newUpdate = null;

            foreach (Update pUpdate in updates)
            {
                // UpdateApplies reads the install path, which also refreshes m_bInstallForAllUsers
                // before the MSI case below copies it.
                if (UpdateApplies(pUpdate))
                {
                    switch (pUpdate.Type)
                    {
                        case UpdateType.FileUpdateType:
                            FileUpdate pFileUpdate = pUpdate as FileUpdate;
                            if (pFileUpdate != null)
                            {
                                newUpdate = pFileUpdate;
                                // Strings are joined with no separator added. For example, an
                                // executable at C:\App\app.exe, a relative path of \bin\ and a
                                // file named x.dll give C:\App\bin\x.dll, so the relative path
                                // must bring its own backslashes.
                                if (!String.IsNullOrEmpty(newUpdate.RelativeFilePath))
                                {
                                    pFileUpdate.DestinationFilename = Path.GetDirectoryName(GetExecutablePath()) + newUpdate.RelativeFilePath +
                                                                      newUpdate.PrimaryFile.FileName;
                                }
                                else
                                {
                                    // Uses the product-wide relative path when the update has
                                    // none, joined in the same way as in the branch above.
                                    pFileUpdate.DestinationFilename = Path.GetDirectoryName(GetExecutablePath()) + this.prodRelFilePath +
                                                                      newUpdate.PrimaryFile.FileName;
                                }
                            }

                            break;

                        case UpdateType.InstallScriptFeaturePackUpdate:
                        case UpdateType.InstallScriptServicePackUpdate:
                        case UpdateType.InstallScriptUpdate:
                            InstallScriptUpdate pScriptUpdate = pUpdate as InstallScriptUpdate;
                            // An update of a script type that is not yet an InstallScriptUpdate is
                            // wrapped through its ExecutableUpdate form, so later code gets the
                            // script-specific members.
                            if (null == pScriptUpdate)
                            {
                                pScriptUpdate = new InstallScriptUpdate(pUpdate as ExecutableUpdate);
                                newUpdate = pScriptUpdate;
                            }
                            else
                            {
                                newUpdate = pScriptUpdate;
                            }

                            // The setup log is placed in the download directory under a fixed
                            // name.
                            pScriptUpdate.SetupLogFilename = UpdateManagerConstants.DownloadDirectory + UpdateManagerConstants.ProductSetupLogFilename;
                            CommandLineProcesser.Process(pScriptUpdate);
                            break;

                        case UpdateType.MsiBasedFeaturePackUpdate:
                        case UpdateType.MsiBasedServicePackUpdate:
                        case UpdateType.MsiBasedUpdate:
                            // A new MsiUpdate is always built from the ExecutableUpdate form, even
                            // when the input already has the MSI type.
                            MsiUpdate pMSIUpdate = new MsiUpdate(pUpdate as ExecutableUpdate);
                            newUpdate = pMSIUpdate;

                            // This would determine if the MSI update should be installed for all users or not.
                            newUpdate.IsInstallForAllUsers = m_bInstallForAllUsers;
                            CommandLineProcesser.Process(pMSIUpdate);
                            break;
                    }
                    updatesToApply.Add(newUpdate);
                }               
            }

            return updatesToApply;
        }

        /// <summary>
        /// This function checks if the update is applicable to this product at its present state. This includes product version and the file versions
        /// </summary>
        /// <param name="update">UpdateType Object</param>
        /// <returns>Boolean value indicating if the update is applicable</returns>
        public override bool UpdateApplies(Update update)
        {
            bool applicable = false;

            // The installed version is read before the null check, so a null update still triggers
            // the path and version lookup. A product that is not installed yields 0.0.0.0.
            Version userProdInstalledVer = new Version(GetInstalledVersion());
            if (null == update)
            {
                applicable = false;
                return applicable;
            }

            // A file update is needed when the target file is missing, when its size differs, or
            // when its first available hash differs. TargetProductVersion, if set, then decides
            // the result outright.
            if (update is FileUpdate)
            {
                string targetFilePath = string.Empty;
                if (!String.IsNullOrEmpty(update.RelativeFilePath))
                {
                    // Builds the same destination path that BuildUpdateList assigns, so the file
                    // that is checked is the file that gets written.
                    targetFilePath = Path.GetDirectoryName(GetExecutablePath()) + update.RelativeFilePath +
                                                            update.PrimaryFile.FileName;
                }
                else
                {
                    targetFilePath = Path.GetDirectoryName(GetExecutablePath()) + this.prodRelFilePath + 
                                                            update.PrimaryFile.FileName;
                }

                FileInfo installedFile = new FileInfo(targetFilePath);
                if (installedFile.Exists)
                {
                    // A size mismatch marks the file as outdated without hashing it. Hashing runs
                    // only when the sizes match.
                    if (installedFile.Length == update.PrimaryFile.Size)
                    {
                        // Only the first hash present is compared, in the order MD5, SHA1, SHA2.
                        // The comparison is an exact string match, so letter case must match too.
                        if (update.PrimaryFile.MD5Hash != null)
                        {
                            string installedMd5Sum = MD5Generator.DefaultInstance.GenerateMD5Hash(targetFilePath);
                            if (installedMd5Sum != update.PrimaryFile.MD5Hash)
                            {
                                applicable = true;
                            }
                        }
                        else if (update.PrimaryFile.SHA1Hash != null)
                        {
                            string installedSha1Sum = SHA1Generator.DefaultInstance.GenerateSHA1Hash(targetFilePath);
                            if (installedSha1Sum != update.PrimaryFile.SHA1Hash)
                            {
                                applicable = true;
                            }
                        }
                        else if (update.PrimaryFile.SHA2Hash != null)
                        {
                            string installedSha2Sum = SHA2Generator.DefaultInstance.GenerateSHA2Hash(targetFilePath);
                            if (installedSha2Sum != update.PrimaryFile.SHA2Hash)
                            {
                                applicable = true;
                            }
                        }
                        else
                        {
                            // With no hash to compare, a file of matching size is still treated as
                            // needing the update.
                            applicable = true;
                        }
                    }
                    else
                    {
                        applicable = true;
                    }
                }
                else
                {
                    applicable = true;
                }

                // When a target product version is set, its check replaces the file-based result
                // in both directions. A changed file can therefore be skipped, and an identical
                // one can be applied.
                if (!String.IsNullOrEmpty(update.TargetProductVersion))
                {
                    if (update.TargetProductUpdateApplies(update.TargetProductVersion,
                                                          userProdInstalledVer.ToString()))
                    {
                        applicable = true;
                    }
                    else
                    {
                        applicable = false;
                    }
                }
            }
            else
            {
                // Check if the Installed version is lesser than the applicable version list.
                try
                {
                    if (!String.IsNullOrEmpty(update.CurrentProductVersion))
                    {
                        Version installedProductVersion = new Version(update.CurrentProductVersion);
                        if (installedProductVersion > userProdInstalledVer)
                        {
                            applicable = true;
                        }
                    }
                    else if (!String.IsNullOrEmpty(update.TargetProductVersion))
                    {
                        if (update.TargetProductUpdateApplies(update.TargetProductVersion,
                                                              userProdInstalledVer.ToString()))
                        {
                            applicable = true;
                        }
                        else
                        {
                            applicable = false;
                        }
                    }
                }
                catch (FileNotFoundException fnfex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.TargetInstalledLocationNotFound) + fnfex);
                    Logger.DefaultInstance.TryLog(this, fnfex);
                    throw new ErrorException(ModelErrors.ErrorReadingVersion, fnfex);
                }
                catch (ArgumentException aex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.TargetInstalledLocationVersionQueryError) + aex);
                    throw new ErrorException(ModelErrors.ErrorReadingVersion, aex);
                }
                catch (SecurityException sxc)
                {
                    Logger.DefaultInstance.TryLog(this,LogMessages.GetLogMessage(MessageResource.TargetInstalledLocationVersionSecurityEx) + sxc);
                    throw new ErrorException(ModelErrors.ErrorReadingVersion, sxc);
                }
                catch (IOException ioex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.TargetInstalledLocationVersionIOEx) + ioex);
                    throw new ErrorException(ModelErrors.ErrorReadingVersion, ioex);
                }
            }
            return applicable;
        }

        /// <summary>
        /// Checks if a product is installed or not
        /// </summary>
        /// <returns>Boolean value indicating if the product is installed</returns>
        public override bool IsInstalled()
        {
            bool applicable = false;
            try
            {
                // A null or empty path means not installed.
                string installedLoc = GetExecutablePath();

                if (!String.IsNullOrEmpty(installedLoc))
                {
                    // A path that contains "ETS" counts as installed only if that file exists. Any
                    // other non-empty path counts as installed without a file check.
                    if (File.Exists(installedLoc))
                    {
                        applicable = true;
                    }
                    else if (!installedLoc.Contains("ETS"))
                    {
                        applicable = true;
                    }
                }
            }
            catch (ArgumentException aex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.ProductInstalledLocationNotFound) + aex);
                throw new ErrorException(ModelErrors.ErrorReadingVersion, aex);
            }
            catch (SecurityException sxc)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.ProductInstalledLocinsufficentSecurityPermissions) + sxc);
                throw new ErrorException(ModelErrors.ErrorReadingVersion, sxc);
            }
            catch (IOException ioex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.ProductInstalledLocIOEx) + ioex);
                throw new ErrorException(ModelErrors.ErrorReadingVersion, ioex);
            }

            return applicable;
        }

        /// <summary>
        /// Returns a list of possible languages that this product supports (i.e. EN for English, DE for German and FR for French).
        /// </summary>
        public override System.Collections.Generic.ICollection<string> GetApplicableLanguages()
        {
            // Returns a fixed-size array. It satisfies ICollection<string>, but Add and Remove on
            // it throw NotSupportedException.
            return new[] { "EN" };
        }

        public override bool Lock()
        {
            // Calling Lock again while already locked returns true without opening more handles.
            lock (this.m_lock)
            {
                if(m_bIsLocked)
                {
                    return true;
                }

                bool retVal = false;
                try
                {
                    Mutex checkMutex = null;
                    // Creates each named mutex and stops at the first one that already existed.
                    // Every handle opened, including that last one, goes into m_mutexes so it can
                    // be closed.
                    foreach (string progRunID in m_progRunIDs)
                    {
                        // The out value is true only when this call created the mutex. Initial
                        // ownership applies only in that case.
                        checkMutex = new Mutex(true, progRunID, out retVal);
                        m_mutexes.Add(checkMutex);

                        if (false == retVal)
                        {
                            break;
                        }
                    }
                }
                catch (UnauthorizedAccessException uax)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.MutexCreationUnauthorisedAccessEx));
                    Logger.DefaultInstance.TryLog(this, uax);
                    throw new ErrorException(ModelErrors.ErrorCreatingMutex, uax);
                }
                catch (IOException ioex)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.MutexCreationIOEx));
                    Logger.DefaultInstance.TryLog(this, ioex);
                    throw new ErrorException(ModelErrors.ErrorCreatingMutex, ioex);
                }
                catch (ApplicationException ae)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.MutexCreationApplicationEx));
                    Logger.DefaultInstance.TryLog(this, ae);
                    throw new ErrorException(ModelErrors.ErrorCreatingMutex, ae);
                }

                // With an empty identifier list the loop never runs, retVal stays false, and Lock
                // reports failure. After any failure, every handle opened so far is closed and the
                // instance is left unlocked.
                if (false == retVal)
                {
                    CloseMutex();
                    m_mutexes.Clear();
                    m_bIsLocked = false;
                    return false;
                }

                // The handles stay open until Unlock, so other processes that open the same names
                // see them as taken.
                m_bIsLocked = true;
                return m_bIsLocked;
            }
        }

        public override void Unlock()
        {
            lock (this.m_lock)
            {
                // Unlock does nothing unless a successful Lock is in effect, so calling it again
                // is harmless.
                if (m_bIsLocked)
                {
                    CloseMutex();
                    m_mutexes.Clear();
                    m_bIsLocked = false;
                }
            }
        }

        public override bool IsShowHistoryEnabled()
        {
            return this.m_showHistory;
        }
        #endregion

        #region Private/Internal Members
        /// <summary>
        /// Probes the named mutexes without keeping them. It returns true when any of them already
        /// existed elsewhere. The finally block closes every handle opened here, whatever the
        /// outcome.
        /// </summary>
        private bool lockProduct()
        {
            lock (this.m_lock)
            {
                if (m_bIsLocked)
                {
                    // We hold the mutex already.
                    return false;
                }

                try
                {
                    bool ownsProductMutexes = false;
                    try
                    {
                        Mutex checkMutex = null;
                        if (this.m_mutexes != null)
                        {
                            // Clears handles left over from an earlier probe, which were already
                            // closed but not removed.
                            this.m_mutexes.Clear();
                        }
                        
                        // With no identifiers configured there is nothing to probe, so the product
                        // is treated as not running.
                        if (this.m_progRunIDs != null && this.m_progRunIDs.Count > 0)
                        {
                            foreach (string progRunID in m_progRunIDs)
                            {
                                // The loop stops at the first name that already exists. That is
                                // enough to report the product as running.
                                checkMutex = new Mutex(true, progRunID, out ownsProductMutexes);
                                this.m_mutexes.Add(checkMutex);

                                if (false == ownsProductMutexes)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            ownsProductMutexes = true;
                        }
                    }
                    catch (UnauthorizedAccessException uax)
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.MutexCreationUnauthorisedAccessEx));
                        Logger.DefaultInstance.TryLog(this, uax);
                        throw new ErrorException(ModelErrors.ErrorCreatingMutex, uax);
                    }
                    catch (IOException ioex)
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.MutexCreationIOEx));
                        Logger.DefaultInstance.TryLog(this, ioex);
                        throw new ErrorException(ModelErrors.ErrorCreatingMutex, ioex);
                    }
                    catch (ApplicationException ae)
                    {
                        Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.MutexCreationApplicationEx));
                        Logger.DefaultInstance.TryLog(this, ae);
                        throw new ErrorException(ModelErrors.ErrorCreatingMutex, ae);
                    }
                    
                    if (false == ownsProductMutexes)
                    {
                        // We do not hold the mutex. There is probably some other app running.
                        m_bIsLocked = false;
                        return true;
                    }

                    // We hold the mutex exclusively. There are no other apps running(?)
                    // It is closed below, so the product is not locked.
                    m_bIsLocked = false;
                    return false;
                }
                finally
                {
                    // Closing here means a successful probe leaves no handle behind, so the probe
                    // never blocks the product from starting.
                    CloseMutex();
                }
            }
        }

        /// <summary>
        /// Closes every handle in the list but does not clear it. Lock, Unlock and lockProduct
        /// clear or refill the list themselves.
        /// </summary>
        public void CloseMutex()
        {
            if (null != this.m_mutexes)
            {
                foreach (Mutex mutex in this.m_mutexes)
                {
                    mutex.Close();
                }
            }
        }

        /// <summary>
        /// Each call runs the full path lookup twice, once inside IsInstalled and once here, and
        /// each lookup can update m_bInstallForAllUsers.
        /// </summary>
        public override string GetInstalledVersion()
        {
            string installedVersion = null;
            try
            {
                if (IsInstalled())
                {
                    string installedLoc;
                    installedLoc = GetExecutablePath();

                    // Only a path containing "ETS" has its version read from the file's version
                    // resource. Any other located string is returned unchanged as the version.
                    if (installedLoc.Contains("ETS"))
                    {
                        FileVersionInfo productVersionInfo = FileVersionInfo.GetVersionInfo(installedLoc);
                        if (productVersionInfo.ProductVersion.Contains("(Revision:"))
                        {
                            installedVersion = productVersionInfo.ProductVersion.Substring(0, productVersionInfo.ProductVersion.IndexOf(' '));
                        }
                        else
                        {
                            installedVersion = productVersionInfo.ProductVersion;
                        }
                    }
                    else
                    {
                        installedVersion = installedLoc;
                    }
                }
                else
                {
                    installedVersion = "0.0.0.0";
                }

            }
            catch (FileNotFoundException fnfex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.ProductInstalledLocationNotFound));
                Logger.DefaultInstance.TryLog(this, fnfex);
                throw fnfex;
            }
            catch (ArgumentException aex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.ProductInstalledLocationVersionQueryError));
                Logger.DefaultInstance.TryLog(this, aex);
                throw aex;
            }
            catch (SecurityException sxc)
            {
                throw sxc;
            }
            catch (IOException ioex)
            {
                throw ioex;
            }

            return installedVersion;
        }

        /// <summary>
        /// Resolves the product location according to m_type. A special-folder check combines a
        /// known folder with the relative path. A registry check reads HKLM locations and their
        /// extension subkeys. Any other type leaves the result null.
        /// </summary>
        private String GetExecutablePath()
        {
            bool useEngBrainsVersion = false;
            String installLoc, installedPath;
            try
            {
                installLoc = null;
                // Default InstalledPath location.
                installedPath = String.Empty;

                if (CheckType.EnvironmentVariableCheck == this.m_type)
                {

                    // A SpecialFolders value with no case here leaves installedPath empty, so
                    // Path.Combine returns the relative path alone.
                    switch (this.m_envVar)
                    {
                        case SpecialFolders.CommonApplicationData:
                            installedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                            break;

                        case SpecialFolders.ApplicationData:
                            installedPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            break;

                        case SpecialFolders.CommonProgramFiles:
                            installedPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                            break;

                        case SpecialFolders.ProgramFiles:
                            installedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                            break;

                        case SpecialFolders.System:
                            installedPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
                            break;
                    }
                   
                    // For example, Program Files combined with Vendor\App\app.exe gives the full
                    // executable path. If prodRelFilePath is rooted, Path.Combine returns it
                    // unchanged and the folder is dropped.
                    installLoc = Path.Combine(installedPath, this.prodRelFilePath);
                }
                else if (CheckType.KeyValueCheck == this.m_type)
                {
                    // Locations are tried in order. A value containing "ETS" ends the search at
                    // once. Any other value found is kept only until a later location overwrites
                    // it, so the last location read decides the result.
                    foreach (string strProductLocation in this.m_strProductLocation)
                    {
                        // A missing subkey returns null and is skipped. The using block disposes
                        // each key that opened, including on break.
                        using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(strProductLocation))
                        {
                            if (regKey != null)
                            {
                                installLoc = regKey.GetValue(this.prodRegInfoName, null) as string;

                                if (null != installLoc)
                                {
                                    if (installLoc.Contains("ETS"))
                                    {
                                        // Setting the flag here stops the search. The final join
                                        // below does not apply because the value contains "ETS",
                                        // so it is returned as read.
                                        useEngBrainsVersion = true;
                                        break;
                                    }
                                }
                                // If !null, the Location returned by the Registry key would have the product executable Path, So we don't need to join with the  Executable Name
                                else
                                {
                                    // With no value at the location itself, each extension subkey
                                    // is tried, first directly under the location and then under
                                    // the current user's SID.
                                    if (null != this.m_regKeys)
                                    {
                                        foreach (string regKeyExt in this.m_regKeys)
                                        {
                                            installLoc =
                                                RegistryInfoProvider.GetRegKeyValue(RegistryInfoProvider.HKEY_LOCAL_MACHINE,
                                                                                    strProductLocation + @"\" + regKeyExt,
                                                                                    this.prodRegInfoName);

                                            //If the Path is found in the registry and is valid
                                            if (null != installLoc && Directory.Exists(installLoc)
                                                && File.Exists(Path.Combine(installLoc, this.m_execName)))
                                            {
                                                // AllUsers
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocValidUsingAllUsersRegKey));
                                                // Found under the shared key, so MSI updates built
                                                // later are marked as all-users installs.
                                                m_bInstallForAllUsers = true;
                                                useEngBrainsVersion = true;
                                                break;
                                            }

                                            // Check for CURRENT USER
                                            SecurityIdentifier secIdentifier = null;
                                            WindowsIdentity currentWindowsIdentity = WindowsIdentity.GetCurrent();
                                            string currentUser = currentWindowsIdentity.Name;

                                            try
                                            {
                                                NTAccount ntAccount = new NTAccount(currentUser);
                                                secIdentifier = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                                            }
                                            catch (Exception e)
                                            {
                                                // A failed translation is logged here and the code
                                                // goes on.
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocSessionSecurityIdentifierQueryError) + e);
                                            }
                                            finally
                                            {
                                                // The identity details are logged whether or not the
                                                // SID translation succeeded.
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocCurrentUserName) + currentUser);
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocCurrentUserAuthenticated) + currentWindowsIdentity.IsAuthenticated);
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocCurrentUserAuthenticatedByMeans) + currentWindowsIdentity.AuthenticationType);
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocCurrentUserOwner) + currentWindowsIdentity.Owner);
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocCurrentUserOfApplication) + currentWindowsIdentity.User);
                                            }

                                            // Get the SID
                                            string sessionUserSID = secIdentifier.ToString();

                                            // Location, SID and extension are joined with no
                                            // separator added, so the stored location and
                                            // extension strings must supply the backslashes.
                                            installLoc =
                                                RegistryInfoProvider.GetRegKeyValue(RegistryInfoProvider.HKEY_LOCAL_MACHINE,
                                                                                    strProductLocation + sessionUserSID + regKeyExt,
                                                                                    this.prodRegInfoName);

                                            //If the Path is found in the registry and is valid
                                            if (null != installLoc && Directory.Exists(installLoc)
                                                && File.Exists(Path.Combine(installLoc, this.m_execName)))
                                            {
                                                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocValidUsingCurrentUserRegKey));
                                                // Found under the per-user key, so later MSI updates
                                                // are marked as not for all users.
                                                m_bInstallForAllUsers = false;
                                                useEngBrainsVersion = true;
                                                break;
                                            }
                                        }
                                        // Stops trying further product locations once an extension
                                        // lookup has found the product.
                                        if (useEngBrainsVersion)
                                        {
                                            break;
                                        }
                                    }
                                }


                            }
                        }
                    }

                    // Use EngBrains only if Both Eng Brains and Product Exec path were found successfully.
                    if (!String.IsNullOrEmpty(installLoc) && !installLoc.Contains("ETS") && !installLoc.Contains("0.0.0.0") && useEngBrainsVersion)
                    {
                        installLoc = Path.Combine(installLoc, this.m_execName);
                    }
                }
            }
            catch (ArgumentException aex)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocInstallLocationNotFound));
                Logger.DefaultInstance.TryLog(this, aex);
                throw aex;
            }
            catch (SecurityException sxc)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocInstallLocationSourceSecurityEx));
                Logger.DefaultInstance.TryLog(this, sxc);
                throw sxc;
            }
            catch (Exception e)
            {
                Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(MessageResource.M_StrProdLocProductInstalledLocationEv));
                Logger.DefaultInstance.TryLog(this, e);
                throw e;
            }
            return installLoc;
        }
        #endregion
    }
}
