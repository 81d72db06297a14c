/*
 * Holds the fixed names, switches, formats and paths shared across the update program, with no
 * state of its own. The members fall into groups: file names, command-line switches, mutex and
 * registry names, XML element and attribute names, log and JSON file naming rules, and date
 * formats. The const members are copied into calling assemblies when they compile, so changing one
 * means rebuilding every caller. The static readonly members and the path properties are read at
 * run time. The path properties rebuild their result on every access from the machine-wide
 * application data folder or the running program's base folder.
 */
using System;
using System.IO;

namespace Torlalor.UpdateManager
{
    /// <summary>
    /// This class contains Update Manager constant strings
    /// </summary>
    public static class UpdateManagerConstants
    {
        #region  Product Name

        // This should not be used or set by any other application, does not support the other parameter changes
        public const string UM_PUSH_UI_FILENAME = "PushUI.exe";
        /// <summary>
        /// Each of these is a bare file name with no folder. Callers must join it to a directory
        /// before it can be opened. UM_EXE_FILENAME holds the same text as UpdateManagerFilename
        /// further down, so the two must be changed together.
        /// </summary>
        public const string UM_PUSH_LIB_FILENAME = "PushLib.dll";
        public const string UM_REMOTING_FILENAME = "Remoting.dll";
        public const string UM_UPDATE_LIB_FILENAME = "UpdateLib.dll";
        public const string UM_EXE_FILENAME = "UM.exe";
        public const string UM_UPDATE_PROCESS_FILENAME = "UpdateProcess.dll";
        public const string UM_UPDATE_SERVICE_DLL_FILENAME = "UpdateService.dll";
        public const string UM_UPDATE_SERVICE_EXE_FILENAME = "UpdateService.exe";
        public const string UM_UPDATE_SERVICE_SHARED_FILENAME = "UpdateServiceShared.dll";
        public const string UM_PCL_WINDOWS_WRAPPER_DLL_FILENAME = "WrWsPl.dll";
        public const string UM_SHARPBITS_BASE_DLL_FILENAME = "SharpBITS.Base.dll";
        /// <summary>
        /// Includes the leading dot, the same form Path.GetExtension returns, so the two can be
        /// compared directly.
        /// </summary>
        public const string FILE_EXTENSION_EXE = ".exe";
        /// <summary>
        /// This is a relative path with no drive and no leading backslash, so Path.Combine appends
        /// it under a base folder. A leading backslash would make Combine treat it as rooted and
        /// drop the base.
        /// </summary>
        public const string UM_PCL_WRAPPER_ABS_PATH = @"Torlalor Inc\UpdateManager\WrWsPl.dll";

      

        /// <summary>
        /// These are composite-format placeholders for indexes 0, 1 and 2. A string built from them
        /// needs string.Format with at least as many arguments as the highest index plus one.
        /// </summary>
        public const string SELF_UPDATE_PARAM1 = "{0}";
        public const string SELF_UPDATE_PARAM2 = "{1}";
        public const string SELF_UPDATE_PARAM3 = "{2}";

        //The mutexes used by LCT
        public const string LCT_TLS_MUTEX_STRINGS = @"Global\INSITEApp-5624AF71-EA79-4a02-BAEB-5C7EC0619654,{DE41798F-1B3F-48D6-8FDC-BEAEA869330F}-LCTMutex,Global\{4CB9B0BC-17AC-463F-A1A9-D3F589089C5B},NemesisMutex 4DD5579C-91B9-4E71-BD79-75DB3D3050D7,INLINE_6_MUTEX_4_UM,IcdMutex-33FF8E16-692D-4937-8FD2-1CFD50B95868"; 

        /// <summary>
        /// Display name text; it is compared or shown as written, so its spacing and case matter.
        /// </summary>
        public const string LCT_PRODUCT_NAME = "License Configuration Tool";

        public const string TLS_PRODUCT_NAME = "Tool Licensing Service";

        //Encryption Wrapper
        public const string UM_CRYPTION_WRAPPER_ABS_PATH = @"Torlalor Inc\UpdateManager\wrcn.dll";
        /// <summary>
        /// Must match the last segment of UM_CRYPTION_WRAPPER_ABS_PATH above, since the two are
        /// kept as separate literals.
        /// </summary>
        public const string UM_CRYPTION_WRAPPER_DLL_FILENAME = "wrcn.dll";

        /// <summary>
        /// DomainVal in the JSON region is defined as this const, so a change here carries over to
        /// it.
        /// </summary>
        public const string TORLALOR_DOMAIN = "CED";
        // not currently available push
        public const string VEPS_PRODUCT_ID = "{76E07B20-3281-45BE-8851-A57FE71736DC}";
        #endregion

        public const string UMProxy = "UMProxyCredentials";

        /// <summary>
        /// checking for weak password
        /// </summary>
        public const string MinByte = "0";

        /// <summary>
        /// MinByte and MaxByte hold the byte range as strings ("0" and "255"). They must be parsed
        /// before any numeric comparison.
        /// </summary>
        public const string MaxByte = "255";

        /// <summary>
        /// A count of tries, not a delay. A loop that tries up to this many times makes three
        /// attempts in all.
        /// </summary>
        public const int PushRetryAttempts = 3;

        public const int TransientErrorAttempts = 3;

        /// <summary>
        /// An int with no unit in its type. Passed to an API that takes milliseconds, such as
        /// Thread.Sleep, it gives 3,600,000 ms, which is one hour.
        /// </summary>
        public const int PushRetryTimeNWFailure = 3600000;


        /// <summary>
        /// These are static readonly rather than const, so callers read the value at run time
        /// instead of keeping a compiled-in copy.
        /// </summary>
        public static readonly string TorlalorCommonName = "Torlalor Inc";

        public static readonly string MicrosoftCommonName = "Microsoft";

        public static readonly string MCRCommonName = "Allerion";

        public static readonly string IDSCCommonName = "IDSC";

        //For adding root certiciates
        public static readonly string PublicKeyXml = @"<RSAKeyValue><Modulus>vQ98tCbrgqmjjAZZm2dil9aCrvqL0r4ZEQkxEkhkrEJYnitPMCQZvk0+VnWQ22/0AYDlITp1IXWne/7OLUu6JOma7WRqk6wRwaJhfQ84QBjqLgUVnSalOT1Aanf6zCABixm6Zm+ZmuR5JJZi5r/raOakI3SbJ9ec9RjJzGxUMFS6Y/iSbf24+o3vAAUEo04fZyCCFqSwLDkoBz8J1gC+UO/v1RFsFDiP3B5EdNmIbUoXfOxD5g+C+Ld6f/++NpyKs/UWOwH2a3GW9HbLBp9F1cWzLhcczQqN9vHRt7XzttqjfSbsvxHLnAaIjPGkZrEpX4sajy9aVQSi49lE8/prWQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Each PublicKeyXml field is an RSAKeyValue document holding a Base64 Modulus and
        /// Exponent, the shape RSA.FromXmlString reads. The text must stay byte-for-byte intact, or
        /// parsing or verification will fail.
        /// </summary>
        public static readonly string PublicKeyXml2013 = @"<RSAKeyValue><Modulus>vJe75RNI3LZaJTNtQJPyD+Yscdn/4tZ2hvgH2J/NvJR9Rx9s5BSLyQFDY4QX29kwnRap8A/7wNww06ljdETGHwwxAk3wRPD3/j+Wh2mDLmXvTllhXh+Q1WVtLGHGihbtBoIFmcXDCE1tYOpt6O9vJ1RjlgRKIE1P7ffpLvQ0vA/zyA57IsOT0mOtl2W71y3+FDLm14jZrjBouH07UAegL9C/vQFjxsfIx0qYCgqfoigeVm/x4zmi9JpoN1s1n0W6cFpX93sq5zfSaNxR4btV1DE1ccTi6qtyhOGxJC5oj27gFMJ2UCEZEOL+3WuU92G+gdZuh2Pk41XFN8CZWzHfYw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static readonly string PublicKeyXml2014 = @"<RSAKeyValue><Modulus>vQ98tCbrgqmjjAZZm2dil9aCrvqL0r4ZEQkxEkhkrEJYnitPMCQZvk0+VnWQ22/0AYDlITp1IXWne/7OLUu6JOma7WRqk6wRwaJhfQ84QBjqLgUVnSalOT1Aanf6zCABixm6Zm+ZmuR5JJZi5r/raOakI3SbJ9ec9RjJzGxUMFS6Y/iSbf24+o3vAAUEo04fZyCCFqSwLDkoBz8J1gC+UO/v1RFsFDiP3B5EdNmIbUoXfOxD5g+C+Ld6f/++NpyKs/UWOwH2a3GW9HbLBp9F1cWzLhcczQqN9vHRt7XzttqjfSbsvxHLnAaIjPGkZrEpX4sajy9aVQSi49lE8/prWQ==</Modulus><Exponent>/////w==</Exponent></RSAKeyValue>";
        public static readonly string PublicKeyXml2015 = @"<RSAKeyValue><Modulus>vQ98tCbrgqmjjAZZm2dil9aCrvqL0r4ZEQkxEkhkrEJYnitPMCQZvk0+VnWQ22/0AYDlITp1IXWne/7OLUu6JOma7WRqk6wRwaJhfQ84QBjqLgUVnSalOT1Aanf6zCABixm6Zm+ZmuR5JJZi5r/raOakI3SbJ9ec9RjJzGxUMFS6Y/iSbf24+o3vAAUEo04fZyCCFqSwLDkoBz8J1gC+UO/v1RFsFDiP3B5EdNmIbUoXfOxD5g+C+Ld6f/++NpyKs/UWOwH2a3GW9HbLBp9F1cWzLhcczQqN9vHRt7XzttqjfSbsvxHLnAaIjPGkZrEpX4sajy9aVQSi49lE8/prWQ==</Modulus><Exponent>/////w==</Exponent></RSAKeyValue>";
        public static readonly string PublicKeyXml2016 = @"<RSAKeyValue><Modulus>vQ98tCbrgqmjjAZZm2dil9aCrvqL0r4ZEQkxEkhkrEJYnitPMCQZvk0+VnWQ22/0AYDlITp1IXWne/7OLUu6JOma7WRqk6wRwaJhfQ84QBjqLgUVnSalOT1Aanf6zCABixm6Zm+ZmuR5JJZi5r/raOakI3SbJ9ec9RjJzGxUMFS6Y/iSbf24+o3vAAUEo04fZyCCFqSwLDkoBz8J1gC+UO/v1RFsFDiP3B5EdNmIbUoXfOxD5g+C+Ld6f/++NpyKs/UWOwH2a3GW9HbLBp9F1cWzLhcczQqN9vHRt7XzttqjfSbsvxHLnAaIjPGkZrEpX4sajy9aVQSi49lE8/prWQ==</Modulus><Exponent>/////w==</Exponent></RSAKeyValue>";
        public static readonly string PublicKeyXml2018 = @"<RSAKeyValue><Modulus>vQ98tCbrgqmjjAZZm2dil9aCrvqL0r4ZEQkxEkhkrEJYnitPMCQZvk0+VnWQ22/0AYDlITp1IXWne/7OLUu6JOma7WRqk6wRwaJhfQ84QBjqLgUVnSalOT1Aanf6zCABixm6Zm+ZmuR5JJZi5r/raOakI3SbJ9ec9RjJzGxUMFS6Y/iSbf24+o3vAAUEo04fZyCCFqSwLDkoBz8J1gC+UO/v1RFsFDiP3B5EdNmIbUoXfOxD5g+C+Ld6f/++NpyKs/UWOwH2a3GW9HbLBp9F1cWzLhcczQqN9vHRt7XzttqjfSbsvxHLnAaIjPGkZrEpX4sajy9aVQSi49lE8/prWQ==</Modulus><Exponent>/////w==</Exponent></RSAKeyValue>";



        /// <summary>
        /// Used as a key name, so it is matched exactly as written.
        /// </summary>
        public static readonly string ProductNameKey = "ProductName";

        /// <summary>
        /// This switch is lowercase while the switches below it are uppercase. Whether a match
        /// ignores case depends on how the caller compares.
        /// </summary>
        public static readonly string SilentCheckArguments = "/silentcheck";

        /// <summary>
        /// The command-line switches all carry a leading slash. Callers that split arguments must
        /// keep the slash when comparing.
        /// </summary>
        public static readonly string CheckNowInternetArguments = "/CI";

        public static readonly string CheckNowCDArguments = "/CC";

        public static readonly string CheckNowOtherArguments = "/OI";

        public static readonly string CheckNowPrevious = "/PCN";

        public static readonly string OpenToSettings = "/S";

        /// <summary>
        /// Takes one argument, the name put at {0}.
        /// </summary>
        public static readonly string SelfUpdateSuccess = "Self-Update Successful for {0}"; 

        /// <summary>
        /// Uses {0} and {2} and skips {1}, so string.Format must still be given three arguments.
        /// With fewer, it throws FormatException.
        /// </summary>
        public static readonly string SelfUpdateFailure = "Self-Update Failure for {0} , Error= {2}";

        public static readonly string ShowAnotherInstanceRunningMessage = "Another instance of Update Manager is running.";

        /// <summary>
        /// {1:D4} pads an integral error number to four digits; for example, 42 becomes "0042". A
        /// non-integral argument there makes string.Format throw FormatException.
        /// </summary>
        public static readonly string ShowError1200 = "LNKID = {0}, Error {1:D4} : {2}";

        /// <summary>
        /// Takes two arguments: {0} and the message at {1}. The error number is fixed in the text
        /// rather than formatted.
        /// </summary>
        public static readonly string ShowError1201 = "LNKID = {0}, Error 1200 : {1}";

        /// <summary>
        /// The service name used to find or control the Windows service. It must match the name the
        /// service registers under.
        /// </summary>
        public static readonly string ServiceName = "UpdateService";

        /// <summary>
        /// The same text as UM_EXE_FILENAME, but declared separately.
        /// </summary>
        public static readonly string UpdateManagerFilename = "UM.exe";

        /// <summary>
        /// Follows the .NET convention of the executable's file name plus ".config". It must stay
        /// in step with UM_UPDATE_SERVICE_EXE_FILENAME.
        /// </summary>
        public static readonly string UPDATE_SERVICE_CONFIG = "UpdateService.exe.config";

        /// <summary>
        /// A name string used as a key or flag name; it is compared exactly as written.
        /// </summary>
        public static readonly string UM_LAUNCH_REQUIRED = "UM_LaunchRequired";

        /// <summary>
        /// A const, so unlike the readonly strings around it, it is compiled into callers.
        /// </summary>
        public const string SUCCESS = "Success";

        /// <summary>
        /// Because this is static readonly and not const, it cannot be used as a switch case label.
        /// Callers must compare it with if statements.
        /// </summary>
        public static readonly int WINDOWS_ERROR_CODE_1008 = 1008;

        /// <summary>
        /// The push application name that the push service
        /// uses to create a new process, if there is a push 
        /// to be performed and all the conditions are met.
        /// </summary>
        public static readonly string PushAppFilename = UpdateManagerConstants.UM_PUSH_UI_FILENAME;

        /// <summary>
        /// The registry key that says UM is 64 bit
        /// </summary>
        public const string UpdateManagerKey64Bit = @"SOFTWARE\Wow6432Node\Torlalor Inc.\UpdateManager";

        /// <summary>
        /// The registry key that says UM is 32 bit
        /// </summary>
        public const string UpdateManagerKey32Bit = @"SOFTWARE\Torlalor Inc.\UpdateManager";

        /// <summary>
        /// The registry key that says UM install log level
        /// </summary>
        public const string InstallLogLevelKey = @"InstallLogLevel";
        /// <summary>
        /// Value of LOG_LEVEL_ONE
        /// </summary>
        public const string InstallLogLevelKeyValueOne = "1";

        /// <summary>
        /// Maximam value of push attempts.
        /// </summary>
        public static readonly int MaximamAttempts = 6;
        /// <summary>
        /// The time delay.
        /// </summary>
        public static readonly int TimeDelay = 5000;
        /// <summary>
        /// The time stamp.
        /// </summary>
        public static readonly int TimeStamp = 50;      //50 millisecs

        /// <summary>
        /// The default language LCID
        /// </summary>
        public static readonly int DefaultLanguageLCID = 1033;

        /// <summary>
        /// The text value of Culture (of select language installed) for en-US/English.
        /// </summary>
        public const string CultureENUS = "en-US";

        /// <summary>
        /// A ResourceManager base name: the namespace plus the resource file name, without the
        /// ".resources" extension. It must match the manifest resource name in the assembly, or
        /// lookups will fail.
        /// </summary>
        public const string UMProductNameMapResource = "Torlalor.UpdateManager.Properties.UMProductNameMap";

        /// <summary>
        /// The shutdown time instance Id.
        /// </summary>
        public static readonly uint ShutdownTimeInsatanceID = 0x80001776;

        #region "Xceed Licensing Instructions"

        /// <summary>
        /// ultragrid91x license key
        /// </summary>
        public static readonly  string XceedGridLicenseKey = @"GLX80-IMHSN-ZW24A-37W3";
        
        /// <summary>
        /// SmartUI license key 
        /// </summary>
        public static readonly  string XceedSmartUILicenseKey = @"FG2A0-VWRMN-ZW24A-37W3";

        /// <summary>
        /// Zip License Key
        /// </summary>
        public static readonly  string XceedZipLicenseKey = @"ZZP91-TH3AK-GWKX";


        #endregion

        /// <summary>
        /// Starts with a space so it can be appended directly after an executable path to form a
        /// command line.
        /// </summary>
        public static readonly string PushAppArguments = " /PushCheck";

        // Push Mutex
        public static readonly string PushMutexName =
            "Global\\" + "{DBD3EAB0-3D5B-47B3-8FB3-E66C4B59A2D4}" + "-" + @"Push";

        /// <summary>
        /// The "Global\" prefix places the mutex in the machine-wide kernel namespace, so it is
        /// seen across all user sessions and not just the caller's.
        /// </summary>
        public static readonly string UpdateManagerMutexString = "Global\\" + @"UpdateManager";

        /// <summary>
        /// A zero-length span, equal to TimeSpan.Zero. Callers can compare a frequency with it to
        /// detect that none was set.
        /// </summary>
        public static readonly TimeSpan UndefinedPushFrequency = TimeSpan.FromSeconds(0d);

        // Product IDs
        public static readonly string INSITEProductID = "{329554C4-E5BC-470B-A6E4-F258B10F5F14}";
        /// <summary>
        /// The same GUID text appears inside PushMutexName above, but as a separate literal.
        /// Changing this ID does not change the mutex name.
        /// </summary>
        public static readonly string UpdateManagerProductID = "{DBD3EAB0-3D5B-47B3-8FB3-E66C4B59A2D4}";

        /// <summary>
        /// Caesar cipher seed value
        /// </summary>
        public static readonly int SeedValue = 13;

        /// <summary>
        /// A bare file name; the folder it lives in is chosen by the caller.
        /// </summary>
        public static readonly string INSITE_RulesFile_9 = "GraderRules.json";

        /// <summary>
        /// A bare file name, combined with a folder elsewhere.
        /// </summary>
        public static readonly string InstallationHistoryFile = "InstallationHistory.xml";

        /// <summary>
        /// Ends with " - " so a page or product name can be appended directly.
        /// </summary>
        public static readonly string TorlalorUpdateManagerTitle = "Torlalor UPDATE MANAGER - ";

        /// <summary>
        /// Status text, compared as written; it pairs with DefCodeStatusAsExpired below.
        /// </summary>
        public static readonly string DefCodeStatusAsActive = "Active";

        /// <summary>
        /// The other status value; any other text matches neither constant.
        /// </summary>
        public static readonly string DefCodeStatusAsExpired = "Expired";

        /// <summary>
        /// An event log name. Writing to it needs the log or source to be registered on the
        /// machine.
        /// </summary>
        public static readonly string EventLogName = "INCA_APP_UPDATE";

        /// <summary>
        /// Holds 9, the value of the Win32 ShowWindow command of the same name, for use with that
        /// API.
        /// </summary>
        public static readonly int SW_RESTORE = 9;  

        /// <summary>
        /// Includes the leading dot, like FILE_EXTENSION_EXE.
        /// </summary>
        public static readonly string UMUserManualFileExtension = ".pdf";

        //User Manual Name
        public static readonly string UpdateManagerManualName = "UpdateManagerUserManual.pdf";

        /// <summary>
        /// A grid column key, matched exactly, so renaming it breaks lookups by name.
        /// </summary>
        public static readonly string HelpLinkColoumnName = "Help";

        //product name column
        public static readonly string ProductNameColumn = "ProductNameColumn";

        /// <summary>
        /// Pairs with InstallAllTextColumn; each is a separate column key.
        /// </summary>
        public static readonly string InstallAllCheckBoxColumn = "InstallAllCheckBoxColumn";

        /// <summary>
        /// A column key, matched as written.
        /// </summary>
        public static readonly string InstallAllTextColumn = "InstallAllTextColumn";

        /// <summary>
        /// The update row check box column
        /// </summary>
        public static readonly string UpdateRowCheckBoxColumn = "UpdateRowCheckBoxColumn";

        /// <summary>
        /// /// The update name column
        /// </summary>
        public static readonly string UpdateNameColumn = "UpdateNameColumn";

        //soft files extension
        public static readonly string INSITE_RulesFileGenericName = "INSITE_Rules";

        //It is required to launch update manager after install, uninstall or components install alone 
        public static readonly string SystemRestartKey = "UM_SystemRestart";
        /// <summary>
        /// The value that goes with SystemRestartKey; both are needed to record or check the
        /// restart flag.
        /// </summary>
        public static readonly string SystemRestartValue = "UM_SystemRestartRequired";



        /// <summary>
        /// Placeholder text for when no file version can be read.
        /// </summary>
        public static readonly string NoFileVersion = "No File Version";
        /// <summary>
        /// The same "N/A" text as JsonNAVal, but held separately.
        /// </summary>
        public static readonly string NAFileVersion = "N/A";

        /// <summary>
        /// The settings folder
        /// </summary>
        public static string SettingsFolder => Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Torlalor/Update Manager 12/settings");

        /// <summary>
        /// Recomputed on each access from SettingsFolder. The path mixes forward slashes with the
        /// backslashes Path.Combine adds, and Windows accepts both. The result ends in
        /// ...\settings\FIRST.
        /// </summary>
        public static string FIRSTFolder => Path.Combine(SettingsFolder, "FIRST");

        /// <summary>
        /// "FIRST/Key_Files" is passed as one segment, so it yields the Key_Files folder inside
        /// FIRSTFolder.
        /// </summary>
        public static string FIRSTKeyFilesFolder => Path.Combine(SettingsFolder, "FIRST/Key_Files");

        /// <summary>
        /// Like the other path properties, this names a folder but does not create it; callers must
        /// create it before use.
        /// </summary>
        public static string DownloadDirectory => Path.Combine(SettingsFolder, "Downloads");

        /// <summary>
        /// Rebuilt on every read from the AppDomain base folder, the folder the program was started
        /// from.
        /// </summary>
        public static string ApplicationBase
        {
            get
            {
                // FullName gives the absolute form of the path, resolving any relative parts.
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                return dir.FullName;
            }
        }

        /// <summary>
        /// The date conversion pattern.
        /// </summary>
        public const string DateConversionPattern = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The date format mmddyyy_ hhmmss.
        /// </summary>
        public const string dateFormatMMDDYYY_HHMMSS = "MM-dd-yyyy HH:mm:ss";

        /// <summary>
        /// The date format mmddyyy_ hhmmss.
        /// </summary>
        public const string dateFormatMMDDYYY_HHMM = "MM-dd-yyyy HH:mm";

        /// <summary>
        /// The custom time format hhmmss.
        /// </summary>
        public const string CustomTimeFormatHHMMSS = "HH:mm:ss";

        #region Update Sources

        /// <summary>
        /// The Update Manager server that holds the update definitions (the maker's server).
        /// </summary>
        public const string UpdateManagerUrl = "https://updatemanager.torlalor.com/updates/";

        /// <summary>
        /// The name of the update definitions file.
        /// </summary>
        public const string DefinitionsFileName = "UpdateDefinitions.xml";

        /// <summary>
        /// The name of the product definitions file.
        /// </summary>
        public const string ProductDefinitionsFileName = "ProductDefinitions.xml";

        /// <summary>
        /// The folder of a CD that holds the update files.
        /// </summary>
        public const string DefaultMasterFileDir = @"Updates\";

        /// <summary>
        /// The decryption DLL, relative to the program files folder.
        /// </summary>
        public const string CDDecryptDLLRelativePath = @"Torlalor Inc\UpdateManager\CDDecrypt.dll";

        /// <summary>
        /// The settings file that holds the definition codes.
        /// </summary>
        public const string DefCodeFile = "DefCode.xml";

        /// <summary>
        /// The logger settings file.
        /// </summary>
        public static string SettingsFilePath => Path.Combine(SettingsFolder, "LoggerSettings.xml");

        #endregion

        #region Definition Code File

        /// <summary>
        /// Setting names inside the definition code file named by DefCodeFile.
        /// </summary>
        public const string ProductDefinitionCode = "ProductDefinitionCode";
        public const string NeedCheckDefinitionCode = "NeedCheckDefinitionCode";

        #endregion

        #region Product Definitions Xml

        /// <summary>
        /// XML names are case-sensitive, so these values must match the product definitions file
        /// exactly.
        /// </summary>
        public const string ProductDefinitionsElement = "ProductDefinitions";
        public const string DefinitionCodeAttribute = "definitionCode";
        public const string DefinitionCodeExpiryDateAttribute = "expiryDate";
        public const string ProductElement = "Product";
        public const string ProductAttribute = "product";
        public const string ProductIDAttribute = "id";
        /// <summary>
        /// Holds the same text as UpdateNode in the Update Xml region, declared separately.
        /// </summary>
        public const string UpdateElement = "Update";
        /// <summary>
        /// The value is the short attribute name "lang", not the member name.
        /// </summary>
        public const string Language = "lang";
        public const string ShowError = "showError";
        public const string ShowHistoryInService = "ShowHistory";
        public const string ProductRegistrationInformation = "ProductRegistrationInformation";
        /// <summary>
        /// The member name is spelled differently from its value. The XML is matched against the
        /// value "ProgramRunningIdentifiers".
        /// </summary>
        public const string ProgramRunningIndentifiers = "ProgramRunningIdentifiers";
        public const string ProductRegistryPath = "ProductRegistryPath";
        public const string ProductRegistryKeyPath = "KeyPath";
        public const string ProductPathKeyName = "ProductPathKeyName";
        public const string RegistryExtensions = "RegistryExtensions";
        public const string ExtensionKeyName = "Extension";
        public const string ExecutableName = "ExecutableName";
        public const string ProductVersionDetection = "ProductVersionDetection";
        public const string EnvironmentVariable = "EnvironmentVariable";
        /// <summary>
        /// The same text as RelativeFilePathNode in the Update Xml region.
        /// </summary>
        public const string RelativeFilePath = "RelativeFilePath";

        #endregion

        #region Update Xml

        /// <summary>
        /// Names of elements and attributes in the update definitions XML; matching is
        /// case-sensitive.
        /// </summary>
        public const string PackageNode = "Package";
        public const string UpdateNode = "Update";
        public const string TypeAttribute = "type";
        public const string UpdateItemNode = "UpdateItem";
        /// <summary>
        /// Holds "id", the same text as ProductIDAttribute, so both element kinds use an attribute
        /// with the same name.
        /// </summary>
        public const string UpdateIDAttribute = "id";
        public const string CurrentProductVersionNode = "CurrentProductVersion";
        public const string TargetProductVersionNode = "TargetProductVersion";
        public const string ProductSubVersionNode = "ProductSubVersion";
        public const string NameNode = "Name";
        public const string IsFreshInstallationSupportedNode = "IsFreshInstallationSupported";
        public const string IsPrerequisiteNode = "IsPrerequisite";
        public const string RestartRequiredNode = "RestartRequired";
        public const string DescriptionNode = "Description";
        public const string UpdateTypeNode = "UpdateType";
        public const string OSCompatibilityNode = "OSCompatibility";
        /// <summary>
        /// Despite the member name, the element matched is "InstallArguments".
        /// </summary>
        public const string ExecutableUpdateNode = "InstallArguments";
        public const string FilesNode = "Files";
        public const string FileItem = "File";
        public const string ZipFileItem = "ZipFile";
        public const string AdditionalFileItem = "AdditionalFile";
        public const string ZipPrimaryFile = "ZipPrimaryFile";
        public const string FileAttribute = "file";
        /// <summary>
        /// The name of an XML attribute, not a password value.
        /// </summary>
        public const string Password = "password";
        /// <summary>
        /// Three separate element names, one for each kind of hash.
        /// </summary>
        public const string MD5HashNode = "MD5Hash";
        public const string SHA1HashNode = "SHA1Hash";
        public const string SHA2HashNode = "SHA2Hash";
        public const string SizeNode = "Size";
        public const string LocationNode = "Location";
        public const string RelativeFilePathNode = "RelativeFilePath";
        public const string PrerequisitesNode = "Prerequisites";
        public const string UpdateIDNode = "UpdateID";
        public const string NameAttribute = "name";
        public const string PushInformationNode = "PushInformation";
        public const string PushOnlyAttribute = "pushOnly";
        public const string ActiveDate = "activeDate";
        public const string PostponeLimit = "PostponeLimit";
        public const string NotifyUser = "NotifyUser";
        public const string CompletelySilent = "CompletelySilent";
        public const string ForceAfterDate = "ForceAfterDate";
        /// <summary>
        /// Lowercase, the way XML Schema writes a boolean, so it can be compared with attribute
        /// text.
        /// </summary>
        public const string TrueValue = "true";

        /// <summary>
        /// The date format of the dates in the update files.
        /// </summary>
        public const string UpdateDateFormat = "yyyy-MM-dd";

        #endregion

        #region Products

        /// <summary>
        /// The product whose MSI return code 3010 (restart required) counts as success.
        /// </summary>
        public const string RStabilizerTrimProductID = "{5F0B1C2A-7D3E-4B6F-9A81-2C4D6E8F0A13}";

        /// <summary>
        /// The setup log of a product's InstallScript update, in the download folder.
        /// </summary>
        public const string ProductSetupLogFilename = @"\ProductSetup.log";

        // INSITE registry values, mutexes and version file
        public const string RegistryINSITELocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torlalor Inc.\INSITE";
        /// <summary>
        /// The value name read under RegistryINSITELocation.
        /// </summary>
        public const string RegistryINSITELocationName = "InstallPath";
        /// <summary>
        /// A Settings subkey under the location above; its value name is given on the next line.
        /// </summary>
        public const string RegistryINSITSELocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torlalor Inc.\INSITE\Settings";
        public const string RegistryINSITSELocationName = "Language";
        /// <summary>
        /// The same text as the first entry in LCT_TLS_MUTEX_STRINGS, but held separately.
        /// </summary>
        public const string GlobalMutexName = @"Global\INSITEApp-5624AF71-EA79-4a02-BAEB-5C7EC0619654";
        /// <summary>
        /// Machine-wide because of the "Global\" prefix.
        /// </summary>
        public const string LockMutexName = @"Global\INSITEUpdateLock";
        /// <summary>
        /// Has no "Global\" or "Local\" prefix, so Windows creates it in the session-local
        /// namespace. Other sessions do not see it.
        /// </summary>
        public const string MutexName = "INSITEUpdate";
        public const string VersionXMLTag = "Version";
        /// <summary>
        /// The regex \s matches one whitespace character. Used with Regex.Replace and an empty
        /// replacement, it strips all whitespace; for example, "1 2 3" becomes "123".
        /// </summary>
        public const string CleanNumberPattern = @"\s";

        #endregion

        #region Log Files

        /// <summary>
        /// LogExtensionTwo through LogExtensionFour lack ".log". They are appended to a full ".log"
        /// name, which gives the names the patterns at 460 to 462 match.
        /// </summary>
        public const string LogExtensionOne = ".log";
        public const string LogExtensionTwo = ".old1";
        public const string LogExtensionThree = ".old2";
        public const string LogExtensionFour = ".old3";
        /// <summary>
        /// These are file search patterns for Directory.GetFiles, where "*" matches any run of
        /// characters.
        /// </summary>
        public const string LogPatternOne = "*.log";
        public const string LogPatternTwo = "*.log.old1";
        public const string LogPatternThree = "*.log.old2";
        public const string LogPatternFour = "*.log.old3";

        #endregion

        #region Update Information Json File

        /// <summary>
        /// A file name is built as prefix, then the date in JsonFileDatePostfix form, then the
        /// extension, giving "_UMData_" followed by eight digits and ".json".
        /// </summary>
        public const string JsonFileNamePrefix = "_UMData_";
        /// <summary>
        /// A custom date format; for four-digit years it yields exactly eight digits, which the
        /// regexes below expect.
        /// </summary>
        public const string JsonFileDatePostfix = "yyyyMMdd";
        public const string JsonFileExtension = ".json";
        /// <summary>
        /// Matches names ending in "_UMData_", then exactly eight digits, then ".json". The dot is
        /// escaped and $ anchors the match at the end.
        /// </summary>
        public const string matchingFilename = @"_UMData_\d{8}\.json$";
        /// <summary>
        /// The same as matchingFilename but requires the extension twice, so it matches only names
        /// ending in ".json.json".
        /// </summary>
        public const string matchingFilenameRx = @"_UMData_\d{8}\.json\.json$";
        public const string JsonNAVal = "N/A";
        /// <summary>
        /// OS bitness labels for the JSON data.
        /// </summary>
        public const string OS32 = "32-bit";
        public const string OS64 = "64-bit";
        /// <summary>
        /// Defined as the const TORLALOR_DOMAIN, so both always hold the same text.
        /// </summary>
        public const string DomainVal = TORLALOR_DOMAIN;

        #endregion
    }
}
