/*
 * Supplies log text, either as fixed English constants or looked up by key in an embedded resource
 * table. The ResourceManager is created on the first lookup under a shared lock, and every lookup
 * runs inside that lock. A failed lookup is logged together with its key and returns an empty
 * string.
 */
namespace Torlalor.UpdateManager.Utilities
{
    using System.Reflection;
    using System.Resources;
    using CsLib;

    public static class LogMessages
    {
        public const string SupportedVersionFound = "Supported Update Manager version found in the update definitions.";
        public const string UpdateReminderDialogCompletedLoading = "UpdateReminderDialog completed loading.";
        public const string ReminderDialogInstallNowClicked = "Reminder dialog: Install now clicked.";
        public const string ReminderDialogRemindLaterClicked = "Reminder dialog: Remind later clicked.";

        /// <summary>
        /// Guards both the lazy creation of resourceManager and each GetString call on it.
        /// </summary>
        private static object syncRoot;
        private static System.Resources.ResourceManager resourceManager;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static LogMessages()
        {
            resourceManager = null;
            syncRoot = new object();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InitializeResourceManager()
        {
            // Resources are read from the executing assembly, so the table must be embedded in
            // this assembly.
            resourceManager = new ResourceManager(EncodedStrings.GetString(8164), Assembly.GetExecutingAssembly());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetLogMessage(string key)
        {
            lock (syncRoot)
            {
                try
                {
                    if (resourceManager == null)
                    {
                        InitializeResourceManager();
                    }
                    // A key absent from the table gives null here, not an empty string; only
                    // exceptions reach the catch.
                    return resourceManager.GetString(key);
                }
                catch (System.Exception e)
                {
                    Logger.DefaultInstance.TryLog(null, EncodedStrings.GetString(8254) + key);
                    Logger.DefaultInstance.TryLog(null, e);
                    return string.Empty;
                }
            }
        }

        public static string GetLogMessage(int key)
        {
            // Uses the invariant culture, so 42 always becomes "42" regardless of the current
            // culture.
            return GetLogMessage(key.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
