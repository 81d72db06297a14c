using System;

namespace Torlalor.UpdateManager.Utilities
{
    /// <summary>
    /// Holds the proxy server settings used to reach the update server.
    /// </summary>
    [Serializable]
    public sealed class ProxyInfo
    {
        /// <summary>
        /// The port value that means no port is set for the proxy.
        /// </summary>
        public const int NoPortDefined = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyInfo"/> class.
        /// </summary>
        /// <param name="address">The proxy address.</param>
        /// <param name="username">The user name, with its domain if any (domain\user).</param>
        /// <param name="password">The password, coded with <see cref="Cryption.Crypt"/> and 15.</param>
        /// <param name="port">The proxy port, or <see cref="NoPortDefined"/>.</param>
        public ProxyInfo(string address, string username, string password, int port)
        {
            // No argument is checked, so nulls are stored as they are.
            Address = address;
            Username = username;
            // Kept in its coded form; nothing in this class decodes it.
            Password = password;
            // Any int is stored; NoPortDefined (-1) marks a proxy without a port.
            Port = port;
        }

        /// <summary>
        /// Gets the proxy address.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string Username { get; private set; }

        /// <summary>
        /// Gets the coded password.
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// Gets the proxy port.
        /// </summary>
        public int Port { get; private set; }
    }
}
