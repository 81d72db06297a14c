namespace Protection {
    internal class ModuleInitializer {
        /// <summary>
        /// The NoInlining attribute on each of these empty members keeps it as a separate method
        /// that the JIT compiler may not fold into its caller.
        /// </summary>
        private static bool initialized;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Initialize() {
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ModuleInitializer() {
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static ModuleInitializer() {
        }
    }
}
namespace Torlalor.UpdateManager {
    /// <summary>
    /// Values run 0 to 7 in step, and MaximumEx is Maximum plus 1000 (7 + 1000 = 1007), so it sits
    /// apart from the sequential range.
    /// </summary>
    public enum CredentialType : int {
        None = 0,
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4,
        GenericCertificate = 5,
        DomainExtended = 6,
        Maximum = 7,
        MaximumEx = 1007,
    }
    /// <summary>
    /// Values are sequential from 0, so any int from 0 to 3 cast to this type lands on a named
    /// state, and a default field reads FadingIn.
    /// </summary>
    public enum FadeState : int {
        FadingIn = 0,
        Solid = 1,
        FadingOut = 2,
        Invisible = 3,
    }
    /// <summary>
    /// Members are bit values that combine into the composite rights, which all carry an extra bit
    /// 131072 that no member names.
    /// </summary>
    public enum RegAccessRights : int {
        QueryValue = 1,
        SetValue = 2,
        CreateSubKey = 4,
        EnumerateSubKeys = 8,
        Notify = 16,
        CreateLink = 32,
        WOW64_32Key = 512,
        WOW64_64Key = 256,
        /// <summary>
        /// WOW64_Res is both view bits together: 512 | 256 = 768.
        /// </summary>
        WOW64_Res = 768,
        /// <summary>
        /// Read is QueryValue, EnumerateSubKeys and Notify (1 + 8 + 16 = 25) plus 131072, giving
        /// 131097.
        /// </summary>
        Read = 131097,
        /// <summary>
        /// Write is SetValue and CreateSubKey (2 + 4 = 6) plus 131072, giving 131078.
        /// </summary>
        Write = 131078,
        /// <summary>
        /// Execute has the same value as Read, so the two cannot be told apart once stored as an
        /// int.
        /// </summary>
        Execute = 131097,
        /// <summary>
        /// AllAccess is the six single rights (1 + 2 + 4 + 8 + 16 + 32 = 63) plus 983040, giving
        /// 983103.
        /// </summary>
        AllAccess = 983103,
    }
    /// <summary>
    /// Ignored is 0, so a default or never-assigned field of this type reads as Ignored.
    /// </summary>
    public enum ReminderDialogExitState : int {
        Ignored = 0,
        Closed = 1,
        SelectUpdates = 2,
        RemindLater = 3,
        ChangeSettings = 4,
    }
    /// <summary>
    /// Codes are grouped by tens: 130 for normal operation, 140 to 142 for checking and launching,
    /// and 150 to 154 for self-update outcomes.
    /// </summary>
    public enum ServiceCommands : int {
        NormalOperation = 130,
        CheckForUpdates = 140,
        LaunchUpdateManager = 141,
        CheckForPushUpdates = 142,
        SelfUpdateSuccess = 150,
        SelfUpdateFailure = 151,
        /// <summary>
        /// The silent outcomes are their non-silent versions plus 2, e.g. SelfUpdateSuccess 150
        /// becomes SelfUpdateSuccessSilent 152.
        /// </summary>
        SelfUpdateSuccessSilent = 152,
        SelfUpdateFailureSilent = 153,
        ReLaunchUpdateManager = 154,
    }
    /// <summary>
    /// None is 0, so a default field of this type names no folder.
    /// </summary>
    public enum SpecialFolders : int {
        None = 0,
        ApplicationData = 1,
        CommonApplicationData = 2,
        ProgramFiles = 3,
        CommonProgramFiles = 4,
        System = 5,
    }
}
namespace Torlalor.UpdateManager.Errors {
    /// <summary>
    /// Error enums in this namespace use separate bands of 1000 (1000s, 2000s, 3000s, 5000s,
    /// 6000s), and no value repeats across them, so a bare code points to one enum.
    /// </summary>
    public enum DownloadManagerErrors : int {
        DestinationDriveNotAccessible = 2000,
        NotEnoughDiskSpace = 2001,
        ConnectionLost = 2003,
        DestinationDirectoryNotAccessible = 2004,
        /// <summary>
        /// UnexpectedError takes the top of its band (2999), as PushErrors.UnexpectedError does
        /// with 6999.
        /// </summary>
        UnexpectedError = 2999,
    }
    public enum ModelErrors : int {
        NotConnectedToInternet = 3000,
        ErrorParsingUpdatesFromXml = 3001,
        XmlSignatureNotFound = 3002,
        XMLSignatureValidationFailed = 3003,
        DefinitionXmlSignatureNotFound = 3004,
        DefinitionXMLSignatureValidatonFailed = 3005,
        HelpFileNotFound = 3006,
        ErrorOpeningHelpLink = 3007,
        ErrorCreatingWebResponse = 3010,
        ProxyDeniedRequest = 3011,
        RetrieveAvailableUpdatesError = 3018,
        ProxyNotFound = 3021,
        ProxyAuthenticationRequired = 3022,
        CDIsNotFound = 3023,
        WebsiteDownOrUnreachable = 3024,
        FileNotFound = 3026,
        ParsingSetupLogFileFailed = 3027,
        DefinitionsNotFoundOnCustomSource = 3028,
        CustomSourceInaccessible = 3029,
        ConnectionToUpdateServerNotFound = 3030,
        ProductFileNotFound = 3031,
        ProductServerNotFound = 3032,
        GenericProductXmlNotFound = 3033,
        UpdateBinaryCommandException = 3034,
        ModelProductsFilterException = 3035,
        ErrorCreatingMutex = 3500,
        ErrorReadingVersion = 3501,
        ErrorReadingSupportFileVersion = 3503,
        ParsingINSITEVersionError = 3702,
        ErrorWhileDecryptingXMLFile = 3704,
    }
    public enum PushErrors : int {
        UnexpectedErrorPreInstallMethod = 6000,
        UnexpectedErrorInInstallMethod = 6001,
        UnexpectedErrorPostInstallMethod = 6002,
        UnexpectedErrorGettingUpdates = 6003,
        ErrorCopyingFilesFromNetwork = 6004,
        ErrorDuringBITSDownload = 6500,
        UnexpectedError = 6999,
    }
    public enum RemotingErrors : int {
        ServiceNotRunningCannotCommunicate = 5000,
        PushUINotRunningCannotCommunicate = 5001,
    }
    public enum UpdateManagerErrors : int {
        ServiceNotRunningCannotStart = 1000,
        ErrorStartingInstall = 1002,
        ErrorDuringInstall = 1004,
        ErrorQueryingForMoreUpdates = 1005,
        ErrorLongPathDuringInstall = 1006,
        ErrorLockingRunningProduct = 1007,
        ErrorLockingPushUpdateSync = 1008,
        ErrorCreatingLocalDirectoryForNetworkFiles = 1009,
        ErrorInPrerequisiteInstallation = 1010,
        ErrorRunningSilentCheck = 1100,
        ErrorStartingSelfUpdate = 1500,
        SelfUpdateFailed = 1501,
    }
}
namespace Torlalor.UpdateManager.FCL_Wrappers {
    /// <summary>
    /// Each interface repeats a subset of the members of the matching System.IO or System.Net type,
    /// so an implementation can forward to the framework object or to a substitute.
    /// </summary>
    public interface IDirectoryInfo {
        bool Exists { get; }
        void Create();
        string FullName { get; }
    }
    public interface IDriveInfo {
        long AvailableFreeSpace { get; }
    }
    public interface IFileInfo {
        bool Exists { get; }
        long Length { get; }
        string DirectoryName { get; }
        System.DateTime CreationTime { get; }
        System.DateTime LastWriteTime { get; }
        string FullName { get; }
        void Delete();
    }
    /// <summary>
    /// Callers can release a response with either Dispose, through using, or Close.
    /// </summary>
    public interface IHttpWebResponse : System.IDisposable {
        System.DateTime LastModified { get; }
        long ContentLength { get; }
        void Close();
        System.IO.Stream GetResponseStream();
    }
}
namespace Torlalor.UpdateManager.Unmanaged {
    /// <summary>
    /// Field order sets the marshaled layout of these structs, so reordering, adding or removing
    /// fields changes what native code reads; handles use nint to stay pointer-sized on 32-bit and
    /// 64-bit processes.
    /// </summary>
    public struct PROCESS_INFORMATION {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
    public struct SECURITY_ATTRIBUTES {
        /// <summary>
        /// Length is expected to hold the marshaled size of this struct; a bool field marshals by
        /// default as a 4-byte Win32 BOOL.
        /// </summary>
        public int Length;
        public nint lpSecurityDescriptor;
        public bool bInheritHandle;
    }
    public struct STARTUPINFO {
        /// <summary>
        /// cb is expected to hold the marshaled size of this struct, e.g. Marshal.SizeOf of
        /// STARTUPINFO, before the struct is passed to native code.
        /// </summary>
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }
}
namespace Torlalor.UpdateManager.UpdateLib.UpdateModel.Interfaces.ExecutableNameList {
    /// <summary>
    /// Pairs a product id with the name of one executable of that product.
    /// </summary>
    internal interface IExecutableList {
        string ProductId { get; set; }
        string ExecutableName { get; set; }
    }
}
namespace Torlalor.UpdateManager.UpdateModel {
    /// <summary>
    /// Picks the way a product's version is found; ProductRegInformation.ProductVersionDetection
    /// holds a value of this type.
    /// </summary>
    public enum CheckType : int {
        None = 0,
        KeyValueCheck = 1,
        EnvironmentVariableCheck = 2,
    }
    /// <summary>
    /// The three hash-check failures share 2500, so comparing against any of them matches all three
    /// and the value alone does not say which hash failed.
    /// </summary>
    public enum DownloadResult : int {
        Success = 0,
        FailedMD5Check = 2500,
        FailedSHA1Check = 2500,
        FailedSHA2Check = 2500,
        FileWrongSize = 2507,
        FileNotFound = 2509,
        OutOfDiskSpace = 2510,
        FileNotFoundOnLocal = 2511,
        FailedDigitalSignatureCheck = 2512,
        NotStarted = 2900,
    }
    /// <summary>
    /// Values are Windows locale identifiers, e.g. EN is 1033.
    /// </summary>
    public enum InstallShieldLanguageId : int {
        EN = 1033,
        ZH = 2052,
        CS = 1029,
        DA = 1030,
        EL = 1032,
        NL = 1043,
        FI = 1035,
        FR = 1036,
        DE = 1031,
        ID = 1057,
        IT = 1040,
        JA = 1041,
        KO = 1042,
        NO = 1044,
        PT = 1046,
        RU = 1049,
        ES = 1034,
        SV = 1053,
        TR = 1055,
        HU = 1038,
        PO = 1045,
        RO = 1048,
    }
    /// <summary>
    /// The list field is a reference, so copying this struct gives copies that share one list, and
    /// a default instance holds null.
    /// </summary>
    internal struct InstalledVersionsInFormation {
        public System.Collections.Generic.List<string> ProgramRunningIdentifier;
        public ProductRegInformation productRegInfo;
    }
    /// <summary>
    /// Values rise with each listed release, so ordered comparisons such as &gt;= Windows7 follow
    /// release order.
    /// </summary>
    public enum OSInformation : int {
        WindowsXpSP2 = 0,
        WindowsXpSP3 = 1,
        WindowsVista = 2,
        Windows7 = 3,
        Windows8 = 4,
        Windows8Dot1 = 5,
        Windows10 = 6,
    }
    /// <summary>
    /// Both list fields are null in a default instance and need assigning before use.
    /// </summary>
    internal struct ProductRegInformation {
        public System.Collections.Generic.List<string> productRegistryPath;
        public string ProductPathKeyName;
        public System.Collections.Generic.List<string> RegistryExtension;
        public string ExecutableName;
        public CheckType ProductVersionDetection;
        /// <summary>
        /// Typed as SpecialFolders although named EnvironmentVariable; read it as a folder choice
        /// that pairs with CheckType.EnvironmentVariableCheck.
        /// </summary>
        public SpecialFolders EnvironmentVariable;
        public string RelativeFilePath;
    }
    /// <summary>
    /// ProductDummy is 0, the empty set, so HasFlag(ProductDummy) returns true for any value.
    /// </summary>
    [System.Flags]
    public enum ProductTypes : int {
        ProductDummy = 0,
        UpdateManager = 1,
        INSITE = 2,
        GenericProduct = 4,
        /// <summary>
        /// All is int.MaxValue, every bit except the sign bit, so it contains every positive flag,
        /// e.g. All &amp; INSITE equals INSITE.
        /// </summary>
        All = 2147483647,
    }
    internal struct ProductVersion {
        public string Version;
        public string SubVersion;
    }
    /// <summary>
    /// Unlike UpdateXmlDefinition this also carries installed-version data, held by value, so
    /// copying it copies the nested struct and shares its list references.
    /// </summary>
    internal struct ProductXmlDefinition {
        public ProductTypes Products;
        public string ProductName;
        public string ProductID;
        public string Language;
        public string Location;
        public bool ShowError;
        public bool ShowHistory;
        public InstalledVersionsInFormation InstalledVerInformation;
    }
    public enum UpdateLocation : int {
        Internet = 0,
        CD = 1,
        Other = 2,
    }
    /// <summary>
    /// NotStarted is int.MinValue, far from every other code; Success is 0, codes 99 to 199 are
    /// positive, and the remaining codes lie between -1 and -53.
    /// </summary>
    public enum UpdateResult : int {
        NotStarted = -2147483648,
        Cancel = -9999,
        Success = 0,
        SetupLogFileNotFound = 99,
        FailedForUnknownReason = 100,
        DigitalSignatureInvalid = 101,
        UpdateProcessTimedOut = 102,
        FileNotFound = 103,
        ErrorOpeningUpdateFile = 104,
        UnauthorizedAccessError = 105,
        DirectoryNotFound = 106,
        PathTooLong = 107,
        FileNotCopied = 108,
        CopiedFileInvalidMD5 = 109,
        IOError = 110,
        InvalidInstallType = 196,
        InvalidSourceFilePath = 197,
        InvalidDestinationFilePath = 198,
        ExecutionCompleted = 199,
        GeneralError = -1,
        InvalidMode = -2,
        RequiredDataNotFound = -3,
        NotEnoughMemoryAvailable = -4,
        FileDoesNotExist = -5,
        CannotWriteToTheResponseFile = -6,
        UnableToWriteToTheLogFile = -7,
        InvalidPathToTheResponseFile = -8,
        InvalidListType = -9,
        DataTypeIsInvalid = -10,
        UnknownErrorDuringSetup = -11,
        DialogBoxesAreOutOfOrder = -12,
        CannotCreateTheSpecifiedFolder = -51,
        CannotAccessTheSpecifiedFileOrFolder = -52,
        InvalidOptionSelected = -53,
    }
    /// <summary>
    /// DummyType -1 lies outside the install types 0 to 10; the self-update types (99, 100) and the
    /// marketing and group types (999, 9999) are set apart from that range.
    /// </summary>
    public enum UpdateType : int {
        DummyType = -1,
        InstallScriptFeaturePackUpdate = 0,
        FISType = 1,
        HelpType = 2,
        ManualType = 3,
        InstallScriptServicePackUpdate = 4,
        MsiBasedFeaturePackUpdate = 5,
        MsiBasedServicePackUpdate = 6,
        InstallScriptUpdate = 7,
        MsiBasedUpdate = 8,
        INSITERulesType = 9,
        FileUpdateType = 10,
        RequireExitForSelfUpdate = 99,
        NoExitRequiredForSelfUpdate = 100,
        MarketingNamesType = 999,
        GroupType = 9999,
    }
    internal struct UpdateXmlDefinition {
        public ProductTypes Products;
        public string ProductName;
        public string Language;
        public string Location;
        public bool ShowError;
        public string ProductID;
    }
}
namespace Torlalor.UpdateManager.UpdateModel.Xml {
    /// <summary>
    /// Both methods take the XML text itself, not a file path.
    /// </summary>
    internal interface IXmlParser {
        bool CheckFormat(string xmlFileContents);
        System.Collections.Generic.List<Update> ParseXmlFile(string xmlFileContents);
    }
}
namespace Torlalor.UpdateManager.Utilities {
    public interface ICommunicationProvider {
        bool ConnectedToInternet { get; }
        ProxyInfo Proxy { get; set; }
        ProxyMode ProxyMode { get; set; }
        Torlalor.UpdateManager.FCL_Wrappers.IHttpWebResponse GetWebResponse(string url);
        /// <summary>
        /// This overload adds an int offset to the plain URL request.
        /// </summary>
        Torlalor.UpdateManager.FCL_Wrappers.IHttpWebResponse GetWebResponse(string url, int offset);
    }
    /// <summary>
    /// Each Log overload has a TryLog twin with the same parameters that returns a bool.
    /// </summary>
    public interface ILogger {
        string LogFilename { get; }
        bool FlushEveryEntry { get; set; }
        void OpenLogger();
        void OpenLogger(string logName);
        void CloseLogger();
        void Log(object sender, string message);
        void Log(object sender, string format, params object[] arguments);
        void Log(object sender, System.Exception exception);
        bool TryLog(object sender, string message);
        bool TryLog(object sender, string format, params object[] arguments);
        bool TryLog(object sender, System.Exception exception);
    }
    /// <summary>
    /// Each hash generator takes a file name and returns the hash as a string.
    /// </summary>
    public interface IMD5Generator {
        string GenerateMD5Hash(string fileName);
    }
    public interface ISHA1Generator {
        string GenerateSHA1Hash(string fileName);
    }
    public interface ISHA2Generator {
        string GenerateSHA2Hash(string fileName);
    }
    /// <summary>
    /// XmlRoot sets the serialized element name to Logger instead of the struct name; XmlSerializer
    /// leaves any missing child element at false.
    /// </summary>
    [System.Serializable]
    [System.Xml.Serialization.XmlRoot(ElementName = "Logger")]
    public struct LoggerSettings {
        [System.Xml.Serialization.XmlElement]
        public bool Append;
        [System.Xml.Serialization.XmlElement]
        public bool LogToDebugger;
        [System.Xml.Serialization.XmlElement]
        public bool LogToFile;
        [System.Xml.Serialization.XmlElement]
        public bool LogToConsole;
        [System.Xml.Serialization.XmlElement]
        public bool TimeStampedFileName;
    }
    /// <summary>
    /// NoProxy is 0, so a default field of this type selects no proxy.
    /// </summary>
    public enum ProxyMode : int {
        NoProxy = 0,
        SystemDefaults = 1,
        ManualSettings = 2,
    }
}
