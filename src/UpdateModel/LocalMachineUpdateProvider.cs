using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// A Local Machine Update Provider
    /// Processes local directory updates
    /// </summary>
    sealed class LocalMachineUpdateProvider : CustomPathUpdateProvider
    {
        public LocalMachineUpdateProvider(UpdateRequest request) : base(request)
        {
        }

        /// <summary>
        /// Process update for the given update definition
        /// </summary>
        /// <param name="update">The update</param>
        /// <param name="xmlDefinition">The update's definition</param>
        internal override void ProcessUpdate(Update update, UpdateXmlDefinition xmlDefinition)
        {
            // Base processing runs first so the flags and directory set below take precedence over
            // whatever it assigns.
            base.ProcessUpdate(update, xmlDefinition);

            update.DeleteAfterInstall = false;
            if (update.PrimaryFile != null)
            {
                // Strips the file name from the location, leaving its directory, so the update
                // runs from where it already sits and nothing is deleted.
                update.LocalDirectory = update.PrimaryFile.Location.Replace(update.PrimaryFile.FileName, string.Empty);
            }
        }
    }
}
