/*
 * Opens HTTP responses for the update manager, applies process-wide proxy settings, and maps
 * network failures to the application's error types. The proxy settings and mode live in static
 * fields behind one lock and are read again for each request; instances only forward the
 * ICommunicationProvider members to the static ones. GetWebResponse first checks connectivity,
 * falling back to a ping of the target host. It then builds an HttpWebRequest with an optional
 * byte offset, a proxy and credentials, and retries only failures that are neither URI nor web
 * errors. Web errors are sorted by status into WebErrorException codes, and a successful response
 * is handed to the caller still open.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using Torlalor.UpdateManager.Errors;
using Torlalor.UpdateManager.FCL_Wrappers;
using Torlalor.UpdateManager.Unmanaged;
using Torlalor.UpdateManager.Utilities.Configurations;

namespace Torlalor.UpdateManager.Utilities
{
    public class CommunicationProvider : ICommunicationProvider
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CommunicationProvider()
        {
            // This is the process-wide ServicePointManager limit, so it affects every
            // HttpWebRequest in the application, not only the ones created here.
            ServicePointManager.DefaultConnectionLimit = 10;
        }

        #region ' ICommunicationProvider Members '
        /// <summary>
        /// Start value until a caller assigns Proxy. ProxyMode starts as NoProxy, so this value is
        /// not applied to a request until the mode changes.
        /// </summary>
        static ProxyInfo proxy = new ProxyInfo("", "", Cryption.Crypt("", 15), ProxyInfo.NoPortDefined);

        public static bool ConnectedToInternet
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                int connectionFlags;
                // The connection flags are discarded; only the boolean result is used.
                return DllImports.InternetGetConnectedState(out connectionFlags, 0);
            }
        }

        /// <summary>
        /// Guards both proxy and proxyMode. Each get or set takes the lock on its own, so a request
        /// that reads them several times gets a separate snapshot each time.
        /// </summary>
        static readonly object lockObject = new object();
        public static ProxyInfo Proxy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (lockObject)
                {
                    return proxy;
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                lock (lockObject)
                {
                    proxy = value;
                }
            }
        }

        static ProxyMode proxyMode = ProxyMode.NoProxy;

        public static ProxyMode ProxyMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (lockObject)
                {
                    return proxyMode;
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                lock (lockObject)
                {
                    proxyMode = value;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HttpWebResponse GetWebResponse(string url)
        {
            return GetWebResponse(url, 0);
        }

        /// <summary>
        /// Returns an open HttpWebResponse, and the caller must close it. A non-zero offset asks
        /// the server for the bytes from that position to the end.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HttpWebResponse GetWebResponse(string url, int offset)
        {
            // A failed connectivity check alone does not abort: the ping gives the host a second
            // chance. Both the ErrorException below and a UriFormatException from an invalid url
            // inside TryPingHost are thrown before the try block, so none of the handlers below
            // see them.
            if (!ConnectedToInternet)
            {
                bool isAlive = TryPingHost(url);

                if (isAlive == false)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("No internet connection detected."));
                    throw new ErrorException(ModelErrors.RetrieveAvailableUpdatesError);
                }
            }

            // Up to three attempts, but only for exceptions other than UriFormatException and
            // WebException; those two leave the loop at once.
            const int retryAttempts = 3;

            HttpWebRequest webRequest = null;
            HttpWebResponse response = null;

            try
            {
                for (int i = 1; i <= retryAttempts; ++i)
                {
                    bool encounteredException = false;

                    try
                    {
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Creating web response for url ") + offset + " at " + url);
                        webRequest = (HttpWebRequest)WebRequest.Create(url);

                        if (offset != 0)
                        {
                            // AddRange with a positive value sends Range: bytes=offset-. For
                            // example, offset 1024 gives bytes=1024-, which is everything from
                            // byte 1024 onward.
                            webRequest.AddRange(offset);
                        }

                        IWebProxy webProxy = null;

                        //Verifying the Proxy settings-set
                        switch (ProxyMode)
                        {
                            case ProxyMode.NoProxy:
                                webProxy = null;
                                break;

                            case ProxyMode.SystemDefaults:
                                webProxy = WebRequest.DefaultWebProxy;
                                break;

                            case ProxyMode.ManualSettings:
                                //Proxy.Address may be written as "http://http://TEST" -> not valid for .NET Framework ver.: 3.5
                                string address = string.Empty;

                                if (Proxy.Address.StartsWith("http://"))
                                {
                                    address = Proxy.Address.Remove(0, 7);
                                }
                                else if (Proxy.Address.StartsWith("https://"))
                                {
                                    address = Proxy.Address.Remove(0, 8);
                                }
                                else
                                {
                                    address = Proxy.Address;
                                }

                                // With NoPortDefined, the address string is used on its own.
                                if (Proxy.Port == ProxyInfo.NoPortDefined)
                                {
                                    webProxy = new WebProxy(address);
                                }
                                else
                                {
                                    webProxy = new WebProxy(address, Proxy.Port);
                                }

                                break;
                        }

                        // In NoProxy mode webProxy is null and no credentials are set.
                        if (ProxyMode != ProxyMode.NoProxy)
                        {
                            //Establish credentials only is needed (manual setting or use of static username)
                            if (ProxyMode == ProxyMode.ManualSettings ||
                                !string.IsNullOrEmpty(Proxy.Username))
                            {
                                //Getting the username (excluding the domain because it will be used somewhere else)
                                string username = GetUserWithoutDomain(Proxy.Username);
                                string userDomain = GetDomainWithoutUsername(Proxy.Username);

                                if (!string.IsNullOrEmpty(userDomain))
                                {
                                    webProxy.Credentials = new NetworkCredential(username, Cryption.Crypt(Proxy.Password, 15), userDomain);
                                }
                                else if (!string.IsNullOrEmpty(Proxy.Password))
                                {
                                    webProxy.Credentials = new NetworkCredential(username, Cryption.Crypt(Proxy.Password, 15));
                                }
                            }

                            //Otherwise the default network credentials are used
                            else
                            {
                                // Reached only in SystemDefaults mode when no username is stored,
                                // so the system proxy gets the current user's
                                // DefaultNetworkCredentials.
                                webProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                            }
                        }

                        webRequest.Proxy = webProxy;
                        // Reload makes every attempt bypass any local cache and fetch from the
                        // server.
                        webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
                        webRequest.ReadWriteTimeout = 300000; // five minutes
                        // Timeout limits the wait for GetResponse, while ReadWriteTimeout limits
                        // each read or write on the response stream.
                        webRequest.Timeout = 300000;
                        response = (HttpWebResponse)webRequest.GetResponse();

                        // Reset after success so the check below ends the loop; response is
                        // non-null from here on.
                        encounteredException = false;
                    }
                    catch (Exception e)
                    {
                        encounteredException = true;

                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("Exception in CommunicationProvider.GetWebResponse()") + i);
                        Logger.DefaultInstance.TryLog(null, e);

                        // URI and web errors are not retried. They go straight to the outer
                        // handlers, where a WebException is sorted by its status.
                        if (e is UriFormatException || e is WebException)
                        {
                            if (response != null)
                            {
                                response.Close();
                            }
                            throw;
                        }
                        else if (i == retryAttempts)
                        {
                            // A third failure of another kind is rethrown here. The general
                            // handler below then wraps it, unless it is an ErrorException, which
                            // passes through unchanged.
                            throw;
                        }

                        if (response != null)
                        {
                            response.Close();
                        }
                    }

                    if (!encounteredException)
                    {
                        break;
                    }
                }
            }
            catch (WebException webException)
            {
                // A WebErrorException thrown in this block is not caught by the sibling handlers
                // below, so it reaches the caller as it is.
                if (response != null)
                {
                    response.Close();
                }

                // Transport statuses are checked before the HTTP response, so proxy and network
                // failures never reach the status-code switch.
                if (webException.Status == WebExceptionStatus.RequestProhibitedByProxy)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: The specified request is not permitted by the proxy service."));
                    Logger.DefaultInstance.TryLog(null, webException);
                    throw new WebErrorException(ModelErrors.ProxyDeniedRequest, webException);
                }
                else if (webException.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: A name resolution for the proxy could not be performed."));
                    Logger.DefaultInstance.TryLog(null, webException);
                    throw new WebErrorException(ModelErrors.ConnectionToUpdateServerNotFound, webException);
                }
                else if (webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    //Not found - proxy
                    if (Proxy.Address.Length > 0 && webException.Message.Contains(Proxy.Address))
                    {
                        // Proxy and site failures are told apart only by whether the message
                        // contains the configured proxy address. For example, if Proxy.Address is
                        // "proxy.local" and the message names it, the result is
                        // ConnectionToUpdateServerNotFound.
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: A name resolution for the proxy could not be performed."));
                        Logger.DefaultInstance.TryLog(null, webException);
                        throw new WebErrorException(ModelErrors.ConnectionToUpdateServerNotFound, webException);
                    }

                    //Not found - site (web pages)
                    else
                    {
                        Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: A name resolution for the website could not be performed."));
                        Logger.DefaultInstance.TryLog(null, webException);
                        throw new WebErrorException(ModelErrors.ErrorCreatingWebResponse, webException);
                    }
                }
                else if (webException.Status == WebExceptionStatus.Timeout)
                {
                    // Timeout and ConnectFailure both map to WebsiteDownOrUnreachable.
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: The communication has timed-out and failed."));
                    Logger.DefaultInstance.TryLog(null, webException);
                    throw new WebErrorException(ModelErrors.WebsiteDownOrUnreachable, webException);
                }
                else if (webException.Status == WebExceptionStatus.ConnectFailure)
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: The server is down or unreachable."));
                    Logger.DefaultInstance.TryLog(null, webException);
                    throw new WebErrorException(ModelErrors.WebsiteDownOrUnreachable, webException);
                }
                else if (webException.Response != null)
                {
                    // Only the status code is kept, so the error response is closed before
                    // mapping. 404 and 407 get their own codes, and every other status gets
                    // ErrorCreatingWebResponse.
                    HttpStatusCode statusCode = ((HttpWebResponse)webException.Response).StatusCode;
                    webException.Response.Close();

                    switch (statusCode)
                    {
                        case HttpStatusCode.NotFound:
                            Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: File not found on web-server."));
                            Logger.DefaultInstance.TryLog(null, webException);
                            throw new WebErrorException(ModelErrors.FileNotFound, webException);

                        case HttpStatusCode.ProxyAuthenticationRequired:
                            Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: The authentication against the proxy has failed."));
                            Logger.DefaultInstance.TryLog(null, webException);
                            throw new WebErrorException(ModelErrors.ProxyAuthenticationRequired, webException);

                        default:
                            Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: Unknown error code communicating with the server."));
                            Logger.DefaultInstance.TryLog(null, webException);
                            throw new WebErrorException(ModelErrors.ErrorCreatingWebResponse, webException);
                    }
                }
                else
                {
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: Unknown ServerConnectionException."));
                    Logger.DefaultInstance.TryLog(null, webException);
                    throw new WebErrorException(ModelErrors.ErrorCreatingWebResponse, webException);
                }
            }

            catch (ErrorException errorException)
            {
                if (response != null)
                {
                    response.Close();
                }

                // The ErrorException is rethrown with its stack, so callers see its own code
                // rather than ErrorCreatingWebResponse.
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: ErrorException should be catched and handled somewhere else."));
                Logger.DefaultInstance.TryLog(null, errorException);
                throw;
            }

            catch (Exception exception)
            {
                if (response != null)
                {
                    response.Close();
                }

                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage("EXCEPTION: Unknown exception."));
                Logger.DefaultInstance.TryLog(null, exception);
                // Any other exception, including a third non-web failure, becomes ErrorException
                // with ErrorCreatingWebResponse, keeping the original as inner exception.
                throw new ErrorException(ModelErrors.ErrorCreatingWebResponse, exception);
            }

            // Reached only after a successful attempt, so response is non-null here.
            return response;
        }

        #endregion

        #region ' Private Establish Credentials '

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetUserWithoutDomain(string username)
        {
            string[] usernameArray = username.Split('\\');
            return usernameArray[usernameArray.Length - 1];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetDomainWithoutUsername(string username)
        {
            string[] usernameArray = username.Split('\\');

            if (usernameArray.Length == 1)
            {
                return string.Empty;
            }
            else if (usernameArray.Length == 2)
            {
                return usernameArray[0];
            }
            else if (usernameArray.Length > 2)
            {
                string userDomain = usernameArray[0];

                for (int i = 1; i < usernameArray.Length - 1; ++i)
                {
                    userDomain += @"\" + usernameArray[i];
                }

                return userDomain;
            }

            return string.Empty;
        }

        #endregion

        #region ' ICommunicationProvider Members '

        /// <summary>
        /// These explicit members forward to the static ones, so every instance shares the same
        /// proxy settings.
        /// </summary>
        bool ICommunicationProvider.ConnectedToInternet
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ConnectedToInternet;
            }
        }

        ProxyInfo ICommunicationProvider.Proxy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return Proxy;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                Proxy = value;
            }
        }

        ProxyMode ICommunicationProvider.ProxyMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ProxyMode;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                ProxyMode = value;
            }
        }

        /// <summary>
        /// Wraps the raw response in HttpWebResponseWrapper for callers that work through
        /// ICommunicationProvider; the caller still has to close it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        IHttpWebResponse ICommunicationProvider.GetWebResponse(string url)
        {
            return new HttpWebResponseWrapper(GetWebResponse(url));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        IHttpWebResponse ICommunicationProvider.GetWebResponse(string url, int offset)
        {
            return new HttpWebResponseWrapper(GetWebResponse(url, offset));
        }

        #endregion

        #region ' Offline & Online Testing '

        /// <summary>
        /// Builds the ping target by formatting uri.Host into the configured
        /// CommunicationProvider_FormatString with the invariant culture, then waits up to 10000 ms
        /// for a reply. Returns true only on IPStatus.Success. Other statuses return false with no
        /// log entry, and exceptions raised by Send are logged and also give false. new Uri sits
        /// outside the try, so a malformed url throws to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryPingHost(string url)
        {
            bool isAlive = false;
            Uri uri = new Uri(url);
            string formatString = IIdsWebRequest.Default.CommunicationProvider_FormatString;
            string pingHost = string.Format(System.Globalization.CultureInfo.InvariantCulture, formatString, uri.Host);
            Ping pingSender = new Ping();

            try
            {
                PingReply reply = pingSender.Send(pingHost, 10000);

                if (reply.Status == IPStatus.Success)
                {
                    isAlive = true;
                    Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(IIdsWebRequest.Default.CommunicationProvider_Info_Pinging + isAlive));
                }
            }
            catch (PingException pingException)
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(IIdsWebRequest.Default.CommunicationProvider_Error_PingException));
                Logger.DefaultInstance.TryLog(null, pingException.InnerException.ToString());
            }
            catch (Exception exception)
            {
                Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(IIdsWebRequest.Default.CommunicationProvider_Error_Exception));
                Logger.DefaultInstance.TryLog(null, exception.ToString());
            }

            return isAlive;
        }

        #endregion
    }
}
