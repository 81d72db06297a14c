namespace Torlalor.UpdateManager.Utilities.Configurations
{
    /// <summary>
    /// Settings of the web requests made by the <see cref="CommunicationProvider"/>.
    /// </summary>
    internal sealed class IIdsWebRequest
    {
        /// <summary>
        /// Gets the default settings.
        /// </summary>
        public static IIdsWebRequest Default { get; } = new IIdsWebRequest();

        /// <summary>
        /// Gets the format of the host name that is pinged.
        /// </summary>
        public string CommunicationProvider_FormatString
        {
            // The ping target is built by string.Format with the host as argument 0, so this value
            // must keep a {0} placeholder.
            get { return "{0}"; }
        }

        /// <summary>
        /// Gets the log message written after a ping.
        /// </summary>
        public string CommunicationProvider_Info_Pinging
        {
            // The ping result, true or false, is appended directly after this text.
            get { return "Pinging the update server, alive: "; }
        }

        /// <summary>
        /// Gets the log message written when a ping fails.
        /// </summary>
        public string CommunicationProvider_Error_PingException
        {
            get { return "Ping exception while pinging the update server."; }
        }

        /// <summary>
        /// Gets the log message written when pinging throws.
        /// </summary>
        public string CommunicationProvider_Error_Exception
        {
            get { return "Exception while pinging the update server."; }
        }
    }
}
