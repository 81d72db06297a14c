using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// A Network Update Provider
    /// Processes network updates
    /// </summary>
    sealed class NetworkUpdateProvider : CustomPathUpdateProvider
    {
        public NetworkUpdateProvider(UpdateRequest request) : base(request)
        {
        }

        /// <summary>
        /// Process update for the given update definition
        /// </summary>
        /// <param name="update">The update</param>
        /// <param name="xmlDefinition">The update's definition</param>
        internal override void ProcessUpdate(Update update, UpdateXmlDefinition xmlDefinition)
        {
            base.ProcessUpdate(update, xmlDefinition);

            // These files are placed in the download directory rather than used in place, so they
            // are removed after installing.
            update.DeleteAfterInstall = true;
            update.IsOnNetworkDrive = true;
            if (update is ExecutableUpdate exeUpdate)
            {
                // Executables get their own subfolder named from the update's hash code, with a
                // trailing backslash so file names can be appended directly.
                exeUpdate.LocalDirectory = UpdateManagerConstants.DownloadDirectory + update.GetHashCode() + @"\";
            }
            else
            {
                update.LocalDirectory = UpdateManagerConstants.DownloadDirectory;
            }
        }
    }
}
