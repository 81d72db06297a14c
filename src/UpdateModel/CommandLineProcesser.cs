/*
 * Expands placeholders in an update's install arguments before installation and writes the
 * expanded string back to the update.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    using System;
    using CsLib;

    internal static class CommandLineProcesser
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Process(ExecutableUpdate update)
        {
            // With no language id, null is passed, so the language placeholder is replaced with
            // nothing.
            Process(update, null);
        }

        public static void Process(ExecutableUpdate update, string languageId)
        {
            string arguments = update.InstallArguments;
            arguments = arguments.Replace(EncodedStrings.GetString(8286), update.LocalDirectory);
            arguments = arguments.Replace(EncodedStrings.GetString(8316), languageId);
            var installScriptUpdate = update as InstallScriptUpdate;
            if (installScriptUpdate != null)
            {
                // Only InstallScriptUpdate carries a setup log file name, so only those updates
                // get this third substitution.
                arguments = arguments.Replace(EncodedStrings.GetString(8336), installScriptUpdate.SetupLogFilename);
            }
            update.InstallArguments = arguments;
        }
    }
}
