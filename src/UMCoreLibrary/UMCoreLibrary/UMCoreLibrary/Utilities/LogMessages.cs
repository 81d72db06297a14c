namespace Torlalor.UpdateManager.Utilities
{
    using System.Reflection;
    using System.Resources;
    using EncodedStrings = CsLib.FcBF8LrydE.Huv1AQEbTnmU4Txoo5;

    public static class LogMessages
    {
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
            resourceManager = new ResourceManager(EncodedStrings.nFi63yeK2c(8164), Assembly.GetExecutingAssembly());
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
                    return resourceManager.GetString(key);
                }
                catch (System.Exception e)
                {
                    Logger.DefaultInstance.TryLog(null, GetLogMessage(EncodedStrings.nFi63yeK2c(8254)) + key);
                    Logger.DefaultInstance.TryLog(null, e);
                    return string.Empty;
                }
            }
        }
    }
}
