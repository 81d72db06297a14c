/*
 * Keeps the English texts of the updater's log messages as compile-time string constants, grouped
 * by area: installing, the internet and CD providers, custom paths, definition parsing and
 * cleanup, installation history, the generic product and InstallScript updates. Many texts are
 * fragments that a caller completes with a path, name or number. StringIndex also holds path
 * parts, two of them taken from UpdateManagerConstants, and Constants holds the result code key of
 * setup logs. Since each text doubles as its lookup key, rewording one changes which entry
 * GetLogMessage finds.
 */
namespace Torlalor.UpdateManager.Utilities
{
    // The keys of the log messages that LogMessages.GetLogMessage reads. Each key is the
    // English text of its message, as the literal keys passed to GetLogMessage are.

    /// <summary>
    /// Log messages of installing an update.
    /// </summary>
    internal static class LogConstants
    {
        /// <summary>
        /// Texts that end in a space or ': ' are prefixes: the path, name or value goes right after
        /// them, as the file path does here.
        /// </summary>
        public const string LogMessageRemovingDownloadedFile = "Removing downloaded file: ";
        /// <summary>
        /// With the spaces around LogMessageToken, these join as Unzipping a.zip to C:\Updates.
        /// </summary>
        public const string LogMessageUnzipProcessStart = "Unzipping ";
        public const string LogMessageToken = " to ";
        public const string LogMessageUnzipSuccessful = "Unzip successful.";
        public const string LogMessageUnzipError = "Error while unzipping the update package.";
    }

    /// <summary>
    /// Log messages of the internet and CD update providers.
    /// </summary>
    internal static class LogEventId
    {
        /// <summary>
        /// The first three web texts have CD counterparts that differ only in the source, so a log
        /// line shows which source was used.
        /// </summary>
        public const string GetUpdatesFromWeb = "Getting the update definitions from the web.";
        public const string GetUpdatesFromWebForSingleProduct = "Getting the product definitions from the web.";
        public const string GetProductListSuccessFromWeb = "Product definitions received from the web.";
        public const string GetUpdatesFromCD = "Getting the update definitions from the CD.";
        public const string GetUpdatesFromCDForSingleProduct = "Getting the product definitions from the CD.";
        public const string GetProductListSuccessFromCD = "Product definitions received from the CD.";
        public const string GetProductXmlFileContentsFromCD = "Getting the product update file from the CD.";
        public const string ProductXmlfilecontentsFetchedFromCD = "Product update file read from the CD.";
        public const string UpdateListReceieveSuccess = "Update definitions received.";
        /// <summary>
        /// Ends in ': ' so an attempt number can follow, as in File download failed, attempt: 2.
        /// </summary>
        public const string TryCountForFileDownLoad = "File download failed, attempt: ";
        public const string WebserverConnectionFailed = "Connection to the web server failed.";
        /// <summary>
        /// Begin1 and Begin2 wrap a file name, as in Checking the signature of defs.xml...
        /// </summary>
        public const string SignatureCheckForDefFileBegin1 = "Checking the signature of ";
        public const string SignatureCheckForDefFileBegin2 = "...";
        public const string SignatureVerificationFailed = "Signature verification failed.";
    }

    /// <summary>
    /// Log messages of the custom path update providers.
    /// </summary>
    internal static class StringIndex
    {
        /// <summary>
        /// Unlike most fragments elsewhere, these messages are full sentences that take no value
        /// after them.
        /// </summary>
        public const string DefinitionRequest = "Update definitions requested from a custom path.";
        public const string CustomSourceInaccessible = "The custom update source is inaccessible.";
        public const string GetDeffinitions = "Update definitions read from the custom path.";
        public const string ManifestMissingFile = "The update definitions file is missing on the custom path.";
        public const string ProductDefinitionRequest = "Product definitions requested from a custom path.";
        public const string GetProductDeffinitions = "Product definitions read from the custom path.";
        public const string XMLSignatureValiatonFailed = "XML signature validation failed.";

        // Parts of the paths on a custom path; the manifest is the update definitions file
        public const string SubManifest = @"\Manifest";
        /// <summary>
        /// Both take their values from UpdateManagerConstants at compile time, so changing those
        /// constants changes these too once the code is rebuilt.
        /// </summary>
        public const string ManifestFileName = UpdateManagerConstants.DefinitionsFileName;
        public const string SltUtilPath = UpdateManagerConstants.CDDecryptDLLRelativePath;
        /// <summary>
        /// This is a verbatim literal, so it holds two backslash characters, not one.
        /// </summary>
        public const string BackSlashx2 = @"\\";
    }

    /// <summary>
    /// Log messages of the product definitions parser and of executable updates.
    /// </summary>
    internal static class LogMessageIdAlpha
    {
        public const string ProductDefinitions = "Parsing the product definitions.";
        public const string UpdateDefinitions = "Reading the products of a valid product definition.";
        /// <summary>
        /// Joined around a definition code: The usage of definition code X has expired. Please
        /// download the updates manually. PleaseDownloadManually starts with a space to set it
        /// apart from the code.
        /// </summary>
        public const string DefinitionCodeUsageExpired = "The usage of definition code ";
        public const string PleaseDownloadManually = " has expired. Please download the updates manually.";
        /// <summary>
        /// These five take a folder path, an update name or a path right after their trailing
        /// space.
        /// </summary>
        public const string UnAuthorisedAccessException = "Unauthorised access while deleting the update folder: ";
        public const string SecurityException = "Security exception while deleting the update folder: ";
        public const string IOException = "IO exception while deleting the update folder: ";
        public const string ExceptionDuringUpdateExeType = "Exception while cleaning up the executable update ";
        public const string DeleteFilesAndFolders = "Deleting files and folders under ";
    }

    /// <summary>
    /// Log messages of the installation history.
    /// </summary>
    internal static class LogMessageIndex
    {
        /// <summary>
        /// Only CouldNotUpdateInstallationHistory is a prefix; the other texts here are complete.
        /// </summary>
        public const string AccessForHistoryFileFailed = "Access to the installation history file failed.";
        public const string InstallationHistoryFileFailure = "Writing the installation history file failed.";
        public const string CouldNotUpdateInstallationHistory = "Could not update the installation history: ";
        public const string FilePermissionFailure = "No permission to open the file.";
        public const string FileIOPermissionFailure = "No IO permission to open the file.";
        public const string FileAccessFailure = "The file could not be accessed.";
    }

    /// <summary>
    /// Log messages of the generic product.
    /// </summary>
    internal static class MessageResource
    {
        /// <summary>
        /// Texts here that end in ': ' take a location path or a value after them; those that end
        /// in a period are complete.
        /// </summary>
        public const string TargetInstalledLocationNotFound = "Target installed location not found: ";
        public const string TargetInstalledLocationVersionQueryError = "Error querying the version of the target installed location: ";
        public const string TargetInstalledLocationVersionSecurityEx = "Security exception querying the version of the target installed location: ";
        public const string TargetInstalledLocationVersionIOEx = "IO exception querying the version of the target installed location: ";
        public const string ProductInstalledLocationNotFound = "Product installed location not found.";
        public const string ProductInstalledLocinsufficentSecurityPermissions = "Insufficient security permissions to read the product installed location: ";
        public const string ProductInstalledLocIOEx = "IO exception reading the product installed location: ";
        public const string ProductInstalledLocationVersionQueryError = "Error querying the version of the product installed location.";
        /// <summary>
        /// The three mutex texts differ only in the kind of exception, so the log shows which one
        /// occurred.
        /// </summary>
        public const string MutexCreationUnauthorisedAccessEx = "Unauthorised access while creating the product mutex.";
        public const string MutexCreationIOEx = "IO exception while creating the product mutex.";
        public const string MutexCreationApplicationEx = "Application exception while creating the product mutex.";
        /// <summary>
        /// These two tell whether the all users or the current user registry key gave a valid
        /// location.
        /// </summary>
        public const string M_StrProdLocValidUsingAllUsersRegKey = "Product location is valid using the all users registry key.";
        public const string M_StrProdLocValidUsingCurrentUserRegKey = "Product location is valid using the current user registry key.";
        public const string M_StrProdLocSessionSecurityIdentifierQueryError = "Error querying the session security identifier: ";
        /// <summary>
        /// Each of these takes one value of the current user, as in Current user authenticated:
        /// True.
        /// </summary>
        public const string M_StrProdLocCurrentUserName = "Current user name: ";
        public const string M_StrProdLocCurrentUserAuthenticated = "Current user authenticated: ";
        public const string M_StrProdLocCurrentUserAuthenticatedByMeans = "Current user authenticated by: ";
        public const string M_StrProdLocCurrentUserOwner = "Current user owner: ";
        public const string M_StrProdLocCurrentUserOfApplication = "Current user of the application: ";
        public const string M_StrProdLocInstallLocationNotFound = "Install location not found.";
        public const string M_StrProdLocInstallLocationSourceSecurityEx = "Security exception reading the install location.";
        public const string M_StrProdLocProductInstalledLocationEv = "Exception reading the product installed location.";
    }

    /// <summary>
    /// Log messages of InstallScript updates.
    /// </summary>
    internal static class LogIds
    {
        /// <summary>
        /// Logged when parsing the setup log fails; the result code in that log follows the
        /// ResultCode= key below.
        /// </summary>
        public const string UpdateRunner_LogParsingFailed = "Parsing the setup log file failed.";
    }

    /// <summary>
    /// Values read from InstallScript setup logs.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The key of the result code in a setup log.
        /// </summary>
        public const string ScriptResultCode = "ResultCode=";
    }
}
