/*
 * Adapts the generic update model to the INSITE product. It reads the install folder and language
 * from the registry and the version from Version.xml, turns a server or local update list into the
 * eligible set, and uses named mutexes to keep the product and other updater instances from
 * running during an update. BuildUpdateList first pulls marketing-name entries into a lookup and
 * moves metadata file updates into three sorted group parents. It then tests each remaining update
 * against the installed version and passes the survivors to CreateEligibleUpdate, which sets
 * destination paths, wraps executables as InstallScript or MSI updates, and drops group children
 * whose files are already in place. Three static mutexes with static reference counts are shared
 * by all instances and are touched only under one static lock: Lock acquires them, Unlock and
 * Cleanup release them, and Running probes them briefly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.Localization;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// This class is the implementation specific model for the INSITE Product
    /// </summary>
    internal sealed class INSITEProduct : Product
    {
        /// <summary>
        /// The executable of the INSITE product.
        /// </summary>
        internal static readonly string INSITEDllName = "INSITE.exe";

        /// <summary>
        /// Each mutex field is non-null only while this process holds the handle it created; all
        /// instances in the process share these fields.
        /// </summary>
        private static Mutex globalMutex = null;
        private static Mutex lockMutex = null;
        private static Mutex updateMutex = null;
        /// <summary>
        /// Reference counts for the three mutexes. The Has methods increment them when they
        /// succeed, and the Release methods decrement them and close the mutex only when the count
        /// reaches zero.
        /// </summary>
        private static int globalCount = 0;
        private static int lockCount = 0;
        private static int updateCount = 0;
        /// <summary>
        /// Guards every use of the static mutex fields and counts: Running, Lock, Unlock and
        /// Cleanup all take it before touching them.
        /// </summary>
        private static object thisLock = new object();
        /// <summary>
        /// Read back by IsShowHistoryEnabled; the parameterless constructor leaves it false.
        /// </summary>
        private bool historyEnabled = false;

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public INSITEProduct()
        {
            // nothing
        }

        /// <summary>
        /// Constructor that takes a bool used to specify if known issues should be enabled
        /// </summary>
        /// <param name="showHistory">shows known issues link if true</param>
        public INSITEProduct(bool showHistory)
        {
            // Stores the caller's choice unchanged; nothing else in this class writes the field.
            historyEnabled = showHistory;
        }

        #endregion

        #region Product Overrides
        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public override ProductTypes ProductType
        {
            get { return ProductTypes.INSITE; }
        }

        /// <summary>
        /// gets or sets the product name
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return Strings.INSITEName;
            }
            // Assignments are discarded, so the getter always returns the localized INSITE name.
            set
            {
                // the display name is fixed for this product
            }
        }

        /// <summary>
        /// Build the updates list
        /// </summary>
        /// <param name="updates">collection of updates</param>
        /// <param name="updateLocation">Server or Local</param>
        /// <returns>modified list of updates</returns>
        public override IEnumerable<Update> BuildUpdateList(IEnumerable<Update> updates, UpdateLocation updateLocation)
        {
            // Works on a copy because the two helper calls below remove entries from it and append
            // group parents to it, which must not change the caller's sequence.
            List<Update> list = new List<Update>(updates);
            // Runs before grouping, so marketing-name entries are taken out of the list and never
            // reach the eligibility loop; their descriptions are used only to set RTF descriptions
            // in CreateEligibleUpdate.
            Dictionary<string, string> marketingNames = BuildMarketingNamesList(list);
            // Moves every MetadataFileUpdate out of the list and appends up to three non-empty
            // group parents, so the loop below sees those files only inside groups.
            BuildDescriptiveGroupsForFiles(list);

            // Read once for the whole loop. It throws ErrorException when Version.xml can't be
            // read or yields no version, so in that case no list is returned.
            ProductVersion version = GetInstalledVersionDetails();
            List<Update> newList = new List<Update>();
            foreach (Update u in list)
            {
                // Starts false and only the branches below set it true, so an update for another
                // product is always dropped.
                bool enabled = false;
                if (ProductTypes.INSITE == u.Product)
                {
                    // Rules updates skip the version check here; whether they are still needed is
                    // decided at the end of CreateEligibleUpdate by looking for the unpacked name
                    // in FIRSTFolder.
                    if (UpdateType.INSITERulesType == u.Type)
                    {
                        enabled = true;
                    }
                    else if (u.Type == UpdateType.FileUpdateType)
                    {
                        // A file update is kept only when the file on disk differs from the update
                        // or the version check inside that helper passes; the destination is then
                        // built the same way the helper built the path it examined.
                        if (HasFileUpdateFileBeenPatched(u))
                        {
                            enabled = true;
                            FileUpdate fu = u as FileUpdate;
                            if (fu != null)
                            {
                                if (!string.IsNullOrEmpty(fu.RelativeFilePath))
                                {
                                    // Path.GetDirectoryName drops the last segment of the registry
                                    // folder, so for a folder of C:\A\INSITE, a relative path Data
                                    // and a file x.dll the destination is C:\A\Data\x.dll; a
                                    // registry value ending in a backslash keeps its own folder
                                    // instead.
                                    fu.DestinationFilename = Path.GetDirectoryName(GetInstalledFolder()) + @"\" + fu.RelativeFilePath + @"\" + fu.PrimaryFile.FileName;
                                }
                                else
                                {
                                    fu.DestinationFilename = Path.GetDirectoryName(GetInstalledFolder()) + @"\" + fu.PrimaryFile.FileName;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Every other INSITE update must first pass the target-version test
                        // against the installed version string.
                        if (u.TargetProductUpdateApplies(u.TargetProductVersion, version.Version))
                        {
                            // FIS and MSI feature packs need no subversion match. Other types need
                            // an empty ProductSubVersion or exact string equality with the
                            // installed one, which is "0" when Version.xml has none, so "2"
                            // matches "2" but not "02".
                            if (UpdateType.FISType == u.Type || UpdateType.MsiBasedFeaturePackUpdate == u.Type)
                            {
                                enabled = true;
                            }
                            else if (u.ProductSubVersion.Length == 0 || u.ProductSubVersion == version.SubVersion)
                            {
                                enabled = true;
                            }
                            else
                            {
                                enabled = false;
                            }
                        }
                        else
                        {
                            enabled = false;
                        }
                    }
                }
                else
                {
                    enabled = false;
                }

                // CreateEligibleUpdate returns null when a group ends up with no children, when a
                // file name fails the path check, or when a rules file is already present; such
                // updates are left out.
                if (enabled == true)
                {
                    // If we make it this far then we have an update to add
                    Update eligibleUpdate = CreateEligibleUpdate(u, updateLocation, marketingNames);
                    if (eligibleUpdate != null)
                    {
                        newList.Add(eligibleUpdate);
                    }
                }
            }
            // The returned list holds the original objects or new wrappers around them;
            // CreateEligibleUpdate also changes the originals in place, such as DownloadResult and
            // destination names.
            return newList;
        }

        /// <summary>
        /// Returns whether or not an update applies to this product
        /// </summary>
        /// <param name="update">update to check</param>
        /// <returns>true if applies, false if not</returns>
        public override bool UpdateApplies(Update update)
        {
            // Matches the decision in BuildUpdateList, except that there is no FileUpdateType
            // branch and rules updates are judged here by whether their file already exists.
            bool retVal;

            if (ProductTypes.INSITE == update.Product)
            {
                if (update.Type == UpdateType.INSITERulesType)
                {
                    // Only the file-name part is used, so any folder in the update's file name is
                    // ignored for this check; the name keeps its extension.
                    string destFilename = Path.GetFileName(update.PrimaryFile.FileName);
                    // An existing file of that name means the rules are already in place, so the
                    // update does not apply.
                    if (File.Exists(Path.Combine(UpdateManagerConstants.FIRSTFolder, destFilename)))
                    {
                        retVal = false;
                    }
                    else
                    {
                        retVal = true;
                    }
                }
                else
                {
                    // First check to see if INSITE is even installed
                    ProductVersion version = GetInstalledVersionDetails();

                    if (update.TargetProductUpdateApplies(update.TargetProductVersion, version.Version))
                    {
                        if (UpdateType.FISType == update.Type || UpdateType.MsiBasedFeaturePackUpdate == update.Type)
                        {
                            retVal = true;
                        }
                        else if (update.ProductSubVersion.Length == 0 || update.ProductSubVersion == version.SubVersion)
                        {
                            retVal = true;
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                    else
                    {
                        retVal = false;
                    }
                }
            }
            else
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Are the raw INSITE files on disk different than the updates?
        /// </summary>
        /// <returns></returns>
        private bool HasFileUpdateFileBeenPatched(Update u)
        {
            // True means the update is still wanted. A missing file, a size mismatch, a hash
            // mismatch, or no hash at all count as changed, and the target-version check at the
            // end can override that result.
            bool retVal = false;
            // Rejects updates whose folder or file name could point outside the install tree,
            // before any path is built from them.
            if (!IsContainedRelativePath(u.RelativeFilePath) || !IsContainedRelativePath(u.PrimaryFile.FileName))
            {
                return false;
            }
            // Read before the file comparison and used only by the final version check; it can
            // throw ErrorException.
            ProductVersion version = GetInstalledVersionDetails();
            string filenamepath = string.Empty;

            // Same path rule as in BuildUpdateList: the parent of the registry folder, then the
            // optional relative folder, then the file name.
            if (!string.IsNullOrEmpty(u.RelativeFilePath))
            {
                filenamepath = Path.GetDirectoryName(GetInstalledFolder()) + @"\" + u.RelativeFilePath + @"\" + u.PrimaryFile.FileName;
            }
            else
            {
                filenamepath = Path.GetDirectoryName(GetInstalledFolder()) + @"\" + u.PrimaryFile.FileName;
            }

            FileInfo checkFile = new FileInfo(filenamepath);
            if (checkFile.Exists)
            {
                // Size is compared first so that no hash is computed for files that are plainly
                // different.
                if (checkFile.Length == u.PrimaryFile.Size)
                {
                    // Only the first hash present is used, checked in the order MD5, SHA1, SHA2;
                    // the strings are compared exactly, so hex text in a different letter case
                    // counts as a mismatch.
                    if (u.PrimaryFile.MD5Hash != null)
                    {
                        string md5hash = MD5Generator.DefaultInstance.GenerateMD5Hash(filenamepath);
                        if (md5hash != u.PrimaryFile.MD5Hash)
                        {
                            retVal = true;
                        }
                    }
                    else if (u.PrimaryFile.SHA1Hash != null)
                    {
                        string sha1hash = SHA1Generator.DefaultInstance.GenerateSHA1Hash(filenamepath);
                        if (sha1hash != u.PrimaryFile.SHA1Hash)
                        {
                            retVal = true;
                        }
                    }
                    else if (u.PrimaryFile.SHA2Hash != null)
                    {
                        string sha2hash = SHA2Generator.DefaultInstance.GenerateSHA2Hash(filenamepath);
                        if (sha2hash != u.PrimaryFile.SHA2Hash)
                        {
                            retVal = true;
                        }
                    }
                    else
                    {
                        // With no hash to compare, a file of matching size is still treated as
                        // changed.
                        retVal = true;
                    }
                }
                else
                {
                    retVal = true;
                }
            }
            else
            {
                retVal = true;
            }

            // When a target version is given, its result replaces the file comparison entirely: a
            // changed file on the wrong version gives false, and an identical file on a matching
            // version gives true.
            if (!string.IsNullOrEmpty(u.TargetProductVersion))
            {
                if (u.TargetProductUpdateApplies(u.TargetProductVersion, version.Version))
                {
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Checks that a relative path from an update stays below the folder it is appended to
        /// </summary>
        /// <param name="relativePath">relative path or file name</param>
        /// <returns>true if the path has no drive part and no parent folder segments</returns>
        private static bool IsContainedRelativePath(string relativePath)
        {
            // Empty is accepted because both callers then append nothing for it.
            if (string.IsNullOrEmpty(relativePath))
            {
                return true;
            }
            // Any colon is refused, which covers drive-qualified values such as C:x or C:\x.
            if (relativePath.IndexOf(':') >= 0)
            {
                return false;
            }
            // Both separator kinds are split on so that forward-slash segments are checked the
            // same way as backslash ones.
            foreach (string part in relativePath.Split('\\', '/'))
            {
                string trimmed = part.Trim();
                // Segments of two or more dots, even with spaces around them, are refused: "..\x"
                // and "a/.../b" fail, while "." and "a/b.txt" pass.
                if (trimmed.Length > 1 && trimmed.Trim('.').Length == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// determines if the product is running
        /// </summary>
        /// <value></value>
        public override bool Running
        {
            get
            {
                bool running = false;

                // Probing uses the same static fields as Lock, so it must not overlap with Lock,
                // Unlock or Cleanup on another thread.
                lock (thisLock)
                {
                    // Each mutex is acquired and released at once only to learn whether it can be
                    // held. If this process already holds it through Lock, the count goes up and
                    // straight back down, leaving the lock in place.
                    bool global = HasGlobalMutex();
                    ReleaseGlobalMutex();
                    bool hasUpdateMutex = HasUpdateMutex();
                    ReleaseUpdateMutex();

                    // Only when both mutexes can be held is the process list consulted; if either
                    // one is held elsewhere, the product is reported as running.
                    if (hasUpdateMutex && global != false)
                    {
                        // Matches processes by the name INSITE, without the .exe extension, within
                        // the current session's view of the process list.
                        Process[] procs = Process.GetProcessesByName("INSITE");
                        if (procs.Length != 0)
                        {
                            running = true;
                        }
                        else
                        {
                            running = false;
                        }
                    }
                    else
                    {
                        // Failing to hold either mutex is taken to mean another program holds it,
                        // so the product counts as running.
                        running = true;
                    }
                }
                return running;
            }
        }

        /// <summary>
        /// Locks the product and prevents
        /// it from running.
        /// </summary>
        /// <returns>true if locked false if not</returns>
        public override bool Lock()
        {
            bool isLocked = false;
            lock (thisLock)
            {
                // All three acquisitions each add to their own reference count, so every
                // successful Lock needs a matching Unlock before the mutexes are closed.
                bool hasLockMutex = HasLockMutex();
                bool global = HasGlobalMutex();
                bool local = true;
                // Check to see if this is Vista or higher. If not Vista or higher then the OS is
                // Windows XP or previous and the local check needs to be true so that the updater
                // still works for older versions of INSITE.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // this is Vista or higher, so check the local mutexes
                    local = HasUpdateMutex();
                }
                else
                {
                    local = true;
                }
                // Locking succeeds only when the lock mutex, the global mutex and, on Vista or
                // later, the update mutex are all held by this process.
                if ((local) && (global != false) && (hasLockMutex != false))
                {
                    ILogger logger = Logger.DefaultInstance;
                    logger.TryLog(this, LogMessages.GetLogMessage("UpdateMutex Lock Sucessful"));
                    isLocked = true;
                }
                else
                {
                    isLocked = false;
                    // Undoes this call's global and update acquisitions; a release of a mutex that
                    // was not acquired only clamps its count at zero. The lock mutex is not
                    // released here.
                    ReleaseUpdateMutex();
                    ReleaseGlobalMutex();
                }
            }
            return isLocked;
        }

        /// <summary>
        /// Unlocks the product enabling it to
        /// run again.
        /// </summary>
        public override void Unlock()
        {
            // Releases each mutex once, so after nested Lock calls a mutex stays held until its
            // count drops to zero.
            lock (thisLock)
            {
                ReleaseUpdateMutex();
                ReleaseGlobalMutex();
                ReleaseLockMutex();
            }
        }

        /// <summary>
        /// deteremines if the product is installed
        /// </summary>
        /// <returns>true if installed false if not</returns>
        public override bool IsInstalled()
        {
            // Only checks that the registry install-folder value is non-empty; it does not check
            // that the folder exists.
            return string.IsNullOrEmpty(GetInstalledFolder()) ? false : true;
        }

        /// <summary>
        /// deteremines if the product has known issues enabled
        /// </summary>
        /// <returns>true if installed false if not</returns>
        public override bool IsShowHistoryEnabled()
        {
            // Set only by the constructor that takes showHistory.
            return historyEnabled;
        }

        /// <summary>
        /// Called at cleanup time, releases any mutexes.
        /// </summary>
        protected override void Cleanup()
        {
            // Takes the same lock as Lock and Unlock and releases each mutex once, so mutexes
            // acquired more than once are still held afterwards.
            lock (thisLock)
            {
                ILogger logger = Logger.DefaultInstance;
                logger.TryLog(this, LogMessages.GetLogMessage("Releasing mutexes..."));
                ReleaseUpdateMutex();
                ReleaseGlobalMutex();
                ReleaseLockMutex();
            }
        }

        /// <summary>
        /// Obtains a list of valid update languages for this product.
        /// </summary>
        /// <returns>A list containing valid language strings.</returns>
        public override ICollection<string> GetApplicableLanguages()
        {
            // Always a single entry; when the registry has no language this is the sentinel
            // "null".
            string[] languageList = { GetInstalledLanguage().ToLower() };
            return languageList;
        }

        /// <summary>
        /// Gets the installed version of the product
        /// </summary>
        /// <returns>the installed version string</returns>
        public override string GetInstalledVersion()
        {
            // Throws ErrorException when no version can be read, rather than returning an empty
            // string.
            return GetInstalledVersionDetails().Version;
        }

        #endregion

        #region Get Installed Info

        /// <summary>
        /// Helper method to retrieve the installed INSITE language from the registry
        /// </summary>
        /// <returns>the current CULTURE string</returns>
        internal static string GetInstalledLanguage()
        {
            // The literal "null" is the sentinel for "no language" used throughout this class, for
            // example by the help and manual destination logic.
            string currentLanguageKey = "null";
            try
            {
                // Registry.GetValue returns null when the key is missing and the given default
                // when the value is missing; a value that isn't a string also becomes null through
                // the cast.
                currentLanguageKey = Registry.GetValue(
                        UpdateManagerConstants.RegistryINSITSELocation,
                        UpdateManagerConstants.RegistryINSITSELocationName, string.Empty) as string;
                // Only a null value becomes the sentinel; a missing value name yields an empty
                // string, which is passed through lower-cased.
                if (currentLanguageKey == null)
                {
                    currentLanguageKey = "null";
                }
            }
            catch (System.Security.SecurityException)
            {
                currentLanguageKey = "null";
            }
            catch (System.IO.IOException)
            {
                currentLanguageKey = "null";
            }
            catch (ArgumentException)
            {
                currentLanguageKey = "null";
            }
            // Lower-cased so the result can be compared with the lower-case folder names and the
            // culture checks used elsewhere.
            return currentLanguageKey.ToLower();
        }

        /// <summary>
        /// Returns the installed location of INSITE
        /// </summary>
        /// <returns>string representing path to INSITE, empty if not installed</returns>
        private string GetInstalledFolder()
        {
            // Every failure path returns an empty string, which IsInstalled and GetIllustraVersion
            // treat as "not installed".
            string foundLocation = string.Empty;
            try
            {
                foundLocation = Registry.GetValue(
                    UpdateManagerConstants.RegistryINSITELocation,
                    UpdateManagerConstants.RegistryINSITELocationName,
                    string.Empty) as string;
                if (foundLocation == null)
                {
                    foundLocation = string.Empty;
                }
            }
            catch (System.Security.SecurityException)
            {
                foundLocation = string.Empty;
            }
            catch (System.IO.IOException)
            {
                foundLocation = string.Empty;
            }
            catch (ArgumentException)
            {
                foundLocation = string.Empty;
            }
            return foundLocation;
        }

        /// <summary>
        /// Helper method to Open CIL to read version info
        /// </summary>
        /// <returns>
        /// string containing install number, empty string if install
        /// doesn't exist
        /// </returns>
        private string GetIllustraVersion(int key)
        {
            // Returns an empty string when INSITE is not installed or no Version element carries
            // the key; any error while reading or parsing is thrown as ErrorException.
            string retVal = string.Empty;
            XmlReader xmlReader = null;
            StreamReader reader = null;
            try
            {
                // With no install folder the method returns the empty string without touching the
                // disk.
                string installedLocation = GetInstalledFolder();
                // check for install dir
                if (!string.IsNullOrEmpty(installedLocation))
                {
                    //open the Version.xml
                    reader = File.OpenText(installedLocation + @"\Version.xml");
                    // The whole file is read into memory because it is passed through
                    // Cryption.Crypt with the seed constant before it can be parsed as XML.
                    string xmlFile = reader.ReadToEnd();
                    string unCryptXML = Cryption.Crypt(xmlFile, UpdateManagerConstants.SeedValue);

                    xmlReader = XmlReader.Create(new StringReader(unCryptXML));
                    if (xmlReader != null)
                    {
                        // The whole document is scanned, so if several Version elements carry the
                        // same key, the last one wins.
                        while (xmlReader.Read())
                        {
                            // if is an element
                            if (xmlReader.NodeType == XmlNodeType.Element &&
                                // and named Version
                                UpdateManagerConstants.VersionXMLTag == xmlReader.Name)
                            {
                                // Only the first attribute is compared, so the key must be the
                                // first attribute of the element.
                                xmlReader.MoveToFirstAttribute();
                                if (xmlReader.Value ==
                                    key.ToString(System.Globalization.CultureInfo.InvariantCulture))
                                {
                                    // ReadString returns the element's text content; the pattern
                                    // replacement then strips characters such as line breaks so
                                    // that version strings compare exactly.
                                    retVal = xmlReader.ReadString();
                                    // cleanup whitespace (I.E. \r or \n)
                                    retVal = Regex.Replace(retVal, UpdateManagerConstants.CleanNumberPattern,
                                                       string.Empty);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Logs and then wraps any exception, including a missing Version.xml, so callers
                // see only ErrorException with the parsing error code.
                ILogger logger = Logger.DefaultInstance;
                logger.TryLog(this, LogMessages.GetLogMessage(@"Reading Version.xml"));
                logger.TryLog(this, exception);
                throw new ErrorException(ModelErrors.ParsingINSITEVersionError, exception);
            }
            finally
            {
                if (xmlReader != null)
                {
                    xmlReader.Close();
                }
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Helper method to find the correct version of INSITE installed
        /// </summary>
        /// <returns>ProductVersion struct containing version and subversion</returns>
        private ProductVersion GetInstalledVersionDetails()
        {
            // The struct is built field by field; either lookup below can throw ErrorException.
            ProductVersion retVal = new ProductVersion();
            // Key 103 is tried first and key 101 is used only when 103 yields an empty value.
            retVal.Version = GetIllustraVersion(103);
            if (string.IsNullOrEmpty(retVal.Version))
            {
                retVal.Version = GetIllustraVersion(101);
            }
            if (string.IsNullOrEmpty(retVal.Version))
            {
                // A missing version is an error, unlike the subversion, which gets a default.
                throw new ErrorException(ModelErrors.ParsingINSITEVersionError);
            }
            // A missing subversion becomes "0", so the subversion test in BuildUpdateList and
            // UpdateApplies needs an update subversion of "0" or an empty one.
            retVal.SubVersion = GetIllustraVersion(102);
            if (string.IsNullOrEmpty(retVal.SubVersion))
            {
                retVal.SubVersion = "0";
            }
            return retVal;
        }

        #region Mutex handlers
        /// <summary>
        /// Gets the global mutex for INSITE which prevents the product from being
        /// updated outside of the Update Manager.  This method also increments the
        /// reference count.  This eliminates the need for seperate "GetLockAgain" and
        /// "GetLock" functions.
        /// </summary>
        private bool HasGlobalMutex()
        {
            // Returns true when the mutex is now held by this process, either from an earlier call
            // or from this one; each true result adds one to the count.
            bool created = false;
            if (globalMutex != null)  // if we already have it then..
            {
                created = true;
                ++globalCount; // increment reference count.
            }
            else
            {
                // The constructor asks for initial ownership, and created is true only when this
                // call made the named mutex, so a mutex that already exists under that name gives
                // false.
                globalMutex = new Mutex(true, UpdateManagerConstants.GlobalMutexName, out created);
                if (created == false)
                {
                    // The handle to a mutex that already existed is closed at once, so a failed
                    // attempt leaves no handle or count behind.
                    globalMutex.Close(); // must close the mutex if we try and get one but we don't get it in order to free resources.
                    globalMutex = null;
                }
                else
                {
                    ++globalCount; // increment reference count
                }
            }
            return created;
        }

        /// <summary>
        /// Releases the global mutex and decrements the ref count
        /// </summary>
        private void ReleaseGlobalMutex()
        {
            // The count is clamped at zero, so a release without a matching acquisition (as Lock
            // and Running can do) leaves it at 0 and closes the handle if one is held.
            --globalCount;
            if (globalCount <= 0)
            {
                globalCount = 0; // set the ref count to 0 again
                if (globalMutex != null)
                {
                    globalMutex.Close();
                    globalMutex = null;
                }
            }
        }

        /// <summary>
        /// Get the lock mutex which prevents the Updater from being run more than once
        /// on a computer
        /// </summary>
        /// <returns></returns>
        private bool HasLockMutex()
        {
            // The log text says "Update mutex" but this method handles the lock mutex.
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage("Update mutex Get reference count: "));
            bool created = false;
            if (lockMutex != null)  // if we already have it then..
            {
                created = true;
                ++lockCount; // increment reference count.
            }
            else
            {
                // Same create-and-own rule as the global mutex, using the lock mutex name.
                lockMutex = new Mutex(true, UpdateManagerConstants.LockMutexName, out created);
                if (created == false)
                {
                    lockMutex.Close(); // must close the mutex if we try and get one but we don't get it in order to free resources.
                    lockMutex = null;
                }
                else
                {
                    ++lockCount; // increment reference count
                }
            }
            return created;
        }

        /// <summary>
        /// Release the Lock Mutex
        /// </summary>
        private void ReleaseLockMutex()
        {
            // Closes the lock mutex only when the last outstanding acquisition is released.
            Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage("Update mutex Release reference count: "));
            --lockCount;
            if (lockCount <= 0)
            {
                lockCount = 0; // set the ref count to 0 again
                if (lockMutex != null)
                {
                    Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage("Update mutex closing"));
                    lockMutex.Close();
                    lockMutex = null;
                }
            }
        }

        /// <summary>
        /// Gets the update mutex for INSITE which prevents the product from being
        /// updated outside of the Update Manager.  This method also increments the
        /// reference count.  This eliminates the need for seperate "GetLockAgain" and
        /// "GetLock" functions.
        /// </summary>
        private bool HasUpdateMutex()
        {
            // Acquired by Lock only on Vista or later, but Running probes it on every version.
            bool created = false;
            if (updateMutex != null)  // if we already have it then..
            {
                created = true;
                ++updateCount; // increment reference count.
            }
            else
            {
                // Same create-and-own rule as the other two mutexes, using the update mutex name.
                updateMutex = new Mutex(true, UpdateManagerConstants.MutexName, out created);
                if (created == false)
                {
                    updateMutex.Close(); // must close the mutex if we try and get one but we don't get it in order to free resources.
                    updateMutex = null;
                }
                else
                {
                    ++updateCount; // increment reference count
                }
            }
            return created;
        }

        /// <summary>
        /// Releases the update mutex and decrements the ref count
        /// </summary>
        private void ReleaseUpdateMutex()
        {
            // Same clamp-at-zero rule as the other release methods.
            --updateCount;
            if (updateCount <= 0)
            {
                updateCount = 0; // set the ref count to 0 again
                if (updateMutex != null)
                {
                    updateMutex.Close();
                    updateMutex = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Gives the numeric LCID string used only for the command line of MsiBasedUpdate.
        /// </summary>
        private string GetInstallShieldLanguageString()
        {
            // Default LCID string, kept when the culture can't be resolved.
            string languageStr = "1033";
            string culture = GetInstalledLanguage();
            // "uk" is mapped by hand before any CultureInfo lookup.
            if (culture.Equals("uk"))
            {
                languageStr = "1058";
            }
            else
            {
                try
                {
                    // The sentinel "null" and other unknown names make CultureInfo throw an
                    // ArgumentException (CultureNotFoundException derives from it), which falls
                    // back to the default.
                    CultureInfo info = new CultureInfo(culture);
                    languageStr = info.TextInfo.LCID.ToString(CultureInfo.InvariantCulture);
                }
                catch (ArgumentException)
                {
                    languageStr = "1033";
                }
            }
            return languageStr;
        }

        #endregion

        #region Build Eligible Update list

        /// <summary>
        /// Create and Eligible (set to DownloadRequired if update needed) update
        /// from the passed in update
        /// </summary>
        /// <param name="update">the Update to build properly</param>
        /// <param name="updateLocation">update server or local disk</param>
        /// <param name="marketingNames">marketing names list to set properly</param>
        /// <returns>the built Eligible Update packages for this product</returns>
        private Update CreateEligibleUpdate(Update update, UpdateLocation updateLocation, Dictionary<string, string> marketingNames)
        {
            // Works on the passed object itself, so the changes below are visible to every holder
            // of that update.
            Update retVal = update;
            retVal.DownloadResult = DownloadResult.NotStarted;
            // A group is handled by recursing into its children; the post-processing below then
            // drops children whose files are already in place.
            if (update is ParentUpdate)
            {
                ParentUpdate parent = update as ParentUpdate;
                // Iterates over a copy because children are removed from, and re-added to, the
                // live collection.
                List<Update> childList = new List<Update>(parent.ChildUpdates);
                foreach (Update child in childList)
                {
                    Update wrapperUpdate = CreateEligibleUpdate(child, updateLocation, marketingNames);
                    // Each child is removed and its result appended in the original order, so
                    // surviving children keep their order and null results are dropped.
                    parent.ChildUpdates.Remove(child);
                    if (wrapperUpdate != null)
                    {
                        parent.ChildUpdates.Add(wrapperUpdate);
                    }
                }
            }
            else
            {
                // Types not listed here pass through unchanged except for the marketing-name step
                // and the post-processing.
                switch (retVal.Type)
                {
                    case UpdateType.FISType:
                        // A file name that fails the path check drops the whole update.
                        if (!IsContainedRelativePath(retVal.PrimaryFile.FileName))
                        {
                            return null;
                        }
                        FileUpdate fisUpdate = retVal as FileUpdate;
                        if (fisUpdate != null)
                        {
                            // set the destination folder
                            fisUpdate.DestinationFilename = GetInstalledFolder() + @"\" + retVal.PrimaryFile.FileName;
                        }
                        break;
                    case UpdateType.INSITERulesType:
                        if (!IsContainedRelativePath(retVal.PrimaryFile.FileName))
                        {
                            return null;
                        }
                        FileUpdate rulesUpdate = retVal as FileUpdate;
                        if (rulesUpdate != null)
                        {
                            // The destination is the combined settings and FIRST folder with the
                            // file name minus its extension appended without a separator; for
                            // rules.zip this appends "rules".
                            FileInfo fi = new FileInfo(retVal.PrimaryFile.FileName);
                            // set the destination folder
                            rulesUpdate.DestinationFilename = Path.Combine(UpdateManagerConstants.SettingsFolder, UpdateManagerConstants.FIRSTFolder) + retVal.PrimaryFile.FileName.Substring(0, retVal.PrimaryFile.FileName.Length - fi.Extension.Length);
                        }
                        break;
                    case UpdateType.HelpType:
                    case UpdateType.ManualType:
                        if (!IsContainedRelativePath(retVal.PrimaryFile.FileName))
                        {
                            return null;
                        }
                        FileUpdate manualFileUpdate = update as FileUpdate;
                        if (manualFileUpdate != null)
                        {
                            bool found = false;
                            // The language is read twice; the first read feeds the sentinel check
                            // and the second builds the folder name.
                            string languageKey = GetInstalledLanguage();
                            string installLocation = GetInstalledFolder();
                            if (retVal.Type == UpdateType.HelpType)
                            {
                                installLocation = installLocation + "\\helpfiles\\";
                            }
                            else
                            {
                                installLocation = installLocation + "\\manuals\\";
                            }
                            // For a language "de" and help files the folder is
                            // <install>\helpfiles\de.
                            installLocation = installLocation + GetInstalledLanguage();
                            // set the destination folder, this is speical cased
                            // for INSITE language packs

                            if (languageKey != "null" && Directory.Exists(installLocation))
                            {
                                // The match is an exact, case-sensitive string comparison against
                                // the full path, so the file must already exist in that language
                                // folder with the same letter case.
                                string[] files = Directory.GetFiles(installLocation);
                                foreach (string file in files)
                                {
                                    if (file.Equals(installLocation + "\\" + retVal.PrimaryFile.FileName))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            if (found)
                            {
                                manualFileUpdate.DestinationFilename = installLocation + "\\" + retVal.PrimaryFile.FileName;
                            }
                            else
                            {
                                // When the language is the sentinel, the folder is missing, or the
                                // file isn't there, the destination falls back to the en folder of
                                // the same kind.
                                manualFileUpdate.DestinationFilename = GetInstalledFolder();
                                if (retVal.Type == UpdateType.HelpType)
                                {
                                    manualFileUpdate.DestinationFilename += "\\helpfiles\\";
                                }
                                else
                                {
                                    manualFileUpdate.DestinationFilename += "\\manuals\\";
                                }
                                manualFileUpdate.DestinationFilename = manualFileUpdate.DestinationFilename + "en" + @"\" + retVal.PrimaryFile.FileName;
                            }
                        }
                        break;
                    case UpdateType.InstallScriptFeaturePackUpdate:
                    case UpdateType.InstallScriptServicePackUpdate:
                    case UpdateType.InstallScriptUpdate:
                        InstallShieldLanguageId langId;
                        // The upper-cased culture is parsed as an InstallShieldLanguageId name;
                        // anything that does not parse, including the sentinel, falls back to EN.
                        if (!Enum.TryParse(GetInstalledLanguage().ToUpper(), out langId))
                        {
                            langId = InstallShieldLanguageId.EN;
                        }
                        // The numeric enum value, not its name, is what gets passed to the
                        // command-line processing.
                        string language = ((int)langId).ToString(CultureInfo.InvariantCulture);
                        InstallScriptUpdate installShieldUpdate = retVal as InstallScriptUpdate;
                        if (installShieldUpdate == null)
                        {
                            // Plain executable updates are wrapped so the InstallScript-specific
                            // log file name and command line can be set; retVal then points to the
                            // wrapper.
                            installShieldUpdate = new InstallScriptUpdate(retVal as ExecutableUpdate);
                            retVal = installShieldUpdate;
                        }
                        // Setup.log is placed in the download directory and shared by all
                        // InstallScript updates.
                        installShieldUpdate.SetupLogFilename = UpdateManagerConstants.DownloadDirectory + "Setup.log";
                        CommandLineProcesser.Process(installShieldUpdate, language);
                        break;
                    case UpdateType.MsiBasedUpdate:
                        MsiUpdate msiUpdateInstall = new MsiUpdate(retVal as ExecutableUpdate);
                        string msiInstallArguments = msiUpdateInstall.InstallArguments;
                        // Prepends the msiexec verbose-log switch with the quoted log path in the
                        // download directory ahead of any existing arguments.
                        msiInstallArguments = " /l*v \"" + UpdateManagerConstants.DownloadDirectory + UpdateManagerConstants.ProductSetupLogFilename + "\" " + msiInstallArguments;
                        msiUpdateInstall.InstallArguments = msiInstallArguments;
                        retVal = msiUpdateInstall;
                        // This case passes the LCID string from GetInstallShieldLanguageString,
                        // unlike the InstallScript cases, which use the enum value.
                        CommandLineProcesser.Process(msiUpdateInstall, GetInstallShieldLanguageString());
                        break;
                    case UpdateType.MsiBasedFeaturePackUpdate:
                    case UpdateType.MsiBasedServicePackUpdate:
                        // Feature and service packs are wrapped as MSI updates without extra log
                        // arguments or a language.
                        MsiUpdate msiUpdate = new MsiUpdate(retVal as ExecutableUpdate);
                        retVal = msiUpdate;
                        CommandLineProcesser.Process(msiUpdate);
                        break;
                }
                // The lookup key is the lower-cased file name, while BuildMarketingNamesList
                // stores update names as given, so only names stored in lower case can match.
                if (update is MetadataFileUpdate && marketingNames.ContainsKey(retVal.PrimaryFile.FileName.ToLower()))
                {
                    // The RichTextBox serves only to turn the plain marketing text into RTF for
                    // the description.
                    using (RichTextBox text = new RichTextBox())
                    {
                        text.Text = marketingNames[retVal.PrimaryFile.FileName.ToLower()];
                        update.Description = text.Rtf;
                    }
                }
            }

            // POST PROCESSING
            ParentUpdate updatesInGroup;
            // Decides per child whether its file still needs updating; a group left with no
            // children is dropped.
            if (update is ParentUpdate)
            {
                updatesInGroup = update as ParentUpdate;
                List<Update> childList = new List<Update>(updatesInGroup.ChildUpdates);
                // Every group gets the INSITE product id, including the groups built in
                // BuildDescriptiveGroupsForFiles.
                updatesInGroup.ProductId = UpdateManagerConstants.INSITEProductID;
                foreach (Update child in childList)
                {
                    bool childNeeded = true;
                    MetadataFileUpdate metadataFile = child as MetadataFileUpdate;
                    FileUpdate fileUpdate = child as FileUpdate;
                    // Only FIS, help and manual children are checked; children of other types are
                    // always kept.
                    if (child.Type == UpdateType.FISType || child.Type == UpdateType.HelpType || child.Type == UpdateType.ManualType)
                    {
                        // Uses the destination set in the switch above, so this relies on every
                        // such child being a FileUpdate.
                        FileInfo fi = new FileInfo(fileUpdate.DestinationFilename);
                        if (fi.Exists)
                        {
                            // Plain file updates are compared by size and then by the first
                            // available hash, in the order MD5, SHA1, SHA2. Metadata files are
                            // instead skipped when the file's creation time is at or after the
                            // update's CreatedDate.
                            if (metadataFile == null)
                            {
                                if (fi.Length == child.PrimaryFile.Size)
                                {
                                    if (child.PrimaryFile.MD5Hash != null)
                                    {
                                        if (MD5Generator.DefaultInstance.GenerateMD5Hash(fi.FullName) == child.PrimaryFile.MD5Hash)
                                        {
                                            childNeeded = false;
                                        }
                                    }
                                    else if (child.PrimaryFile.SHA1Hash != null)
                                    {
                                        if (SHA1Generator.DefaultInstance.GenerateSHA1Hash(fi.FullName) == child.PrimaryFile.SHA1Hash)
                                        {
                                            childNeeded = false;
                                        }
                                    }
                                    else if (child.PrimaryFile.SHA2Hash != null)
                                    {
                                        if (SHA2Generator.DefaultInstance.GenerateSHA2Hash(fi.FullName) == child.PrimaryFile.SHA2Hash)
                                        {
                                            childNeeded = false;
                                        }
                                    }
                                    else
                                    {
                                        childNeeded = true;
                                    }
                                }
                                else
                                {
                                    childNeeded = true;
                                }
                            }
                            else if (fi.CreationTime >= metadataFile.CreatedDate)
                            {
                                childNeeded = false;
                            }
                            else
                            {
                                childNeeded = true;
                            }
                        }
                        else
                        {
                            // A child whose destination file does not exist is dropped, so these
                            // groups only replace files that are already installed.
                            childNeeded = false;
                        }
                    }
                    if (!childNeeded)
                    {
                        updatesInGroup.ChildUpdates.Remove(child);
                    }
                }

                // An empty group becomes null, which BuildUpdateList then leaves out.
                if (updatesInGroup.ChildUpdates.Count == 0)
                {
                    return null;
                }
                else
                {
                    return retVal;
                }
            }
            else
            {
                // Rules updates are dropped when FIRSTFolder already contains the name without its
                // extension; UpdateApplies instead checks the name with its extension.
                if (update.Type == UpdateType.INSITERulesType)
                {
                    string finalFileName = Path.GetFileName(update.PrimaryFile.FileName);
                    FileInfo fi = new FileInfo(finalFileName);
                    // For rules.zip this checks FIRSTFolder\rules; FileInfo is used here only to
                    // get the extension.
                    if (File.Exists(Path.Combine(UpdateManagerConstants.FIRSTFolder, finalFileName.Substring(0, finalFileName.Length - fi.Extension.Length))))
                    {
                        retVal = null;
                    }
                    return retVal;
                }
                return retVal;
            }
        }
        #endregion

        #region Informational Files Helpers
        /// <summary>
        /// build a dictionary out of marketing names updates in the list
        /// </summary>
        /// <param name="updates">The list to parse</param>
        /// <returns>Filename/RTF Description key pair Collection</returns>
        private static Dictionary<string, string> BuildMarketingNamesList(List<Update> updates)
        {
            // Removes every marketing-name update from the list it was given while collecting them
            // into the dictionary.
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            // The loop runs over a copy so that entries can be removed from the passed list during
            // iteration.
            List<Update> list = new List<Update>(updates);
            foreach (Update u in list)
            {
                if (UpdateType.MarketingNamesType == u.Type)
                {
                    // Dictionary.Add throws ArgumentException if two marketing-name updates share
                    // a name.
                    retVal.Add(u.Name, u.Description);
                    updates.Remove(u);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Creates a new grouping type for the default setup for the correct type of file updates
        /// </summary>
        /// <param name="updates">List of updates to group and from which to remove grouped updates</param>
        private static void BuildDescriptiveGroupsForFiles(List<Update> updates)
        {
            // The three groups are always built; only those that end up with children are appended
            // to the list.
            ParentUpdate fisParent = new ParentUpdate();
            ParentUpdate helpParent = new ParentUpdate();
            ParentUpdate manualParent = new ParentUpdate();
            // One RichTextBox is reused to turn each title into RTF for its group description.
            using (RichTextBox text = new RichTextBox())
            {
                fisParent.Name = Strings.INSITEFISFilesTitle;
                text.Text = fisParent.Name;
                fisParent.Description = text.Rtf;
                fisParent.Product = ProductTypes.INSITE;

                helpParent.Name = Strings.INSITEHelpFilesTitle;
                text.Text = helpParent.Name;
                helpParent.Description = text.Rtf;
                helpParent.Product = ProductTypes.INSITE;

                manualParent.Name = Strings.INSITEManualFilesTitle;
                text.Text = manualParent.Name;
                manualParent.Description = text.Rtf;
                manualParent.Product = ProductTypes.INSITE;

                List<Update> list = new List<Update>(updates);
                foreach (Update u in list)
                {
                    // Every MetadataFileUpdate is removed from the list, and those that are not
                    // FIS, help or manual are placed in no group, so they are dropped entirely.
                    if (u is MetadataFileUpdate)
                    {
                        switch (u.Type)
                        {
                            case UpdateType.FISType:
                                fisParent.ChildUpdates.Add(u);
                                break;
                            case UpdateType.HelpType:
                                helpParent.ChildUpdates.Add(u);
                                break;
                            case UpdateType.ManualType:
                                manualParent.ChildUpdates.Add(u);
                                break;
                        }
                        // remove from list...
                        updates.Remove(u);
                    }
                }
            }
            // then sort...
            fisParent.ChildUpdates.Sort(delegate(Update x, Update y) { return string.Compare(x.Name, y.Name); });
            // Children are sorted by name with the culture-sensitive string.Compare before the
            // group type is set; the type makes BuildUpdateList and CreateEligibleUpdate treat the
            // parent as a group.
            fisParent.Type = UpdateType.GroupType;
            helpParent.ChildUpdates.Sort(delegate(Update x, Update y) { return string.Compare(x.Name, y.Name); });
            helpParent.Type = UpdateType.GroupType;
            manualParent.ChildUpdates.Sort(delegate(Update x, Update y) { return string.Compare(x.Name, y.Name); });
            manualParent.Type = UpdateType.GroupType;
            // then add to the list at the end
            if (fisParent.ChildUpdates.Count != 0)
            {
                // Groups are appended after all other updates, so they appear last in the list
                // BuildUpdateList checks.
                updates.Add(fisParent);
            }
            if (helpParent.ChildUpdates.Count != 0)
            {
                updates.Add(helpParent);
            }
            if (manualParent.ChildUpdates.Count != 0)
            {
                updates.Add(manualParent);
            }
        }
        #endregion
    }
}
