using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;

namespace Torlalor.UpdateManager.Utilities
{
    /// <summary>
    /// Utility class used to generate the SHA1 hash for a given file.
    /// </summary>
    public class SHA1Generator : ISHA1Generator
    {
        /// <summary>
        /// Shared by every caller of DefaultInstance once created.
        /// </summary>
        private static ISHA1Generator defaultInstance;
        /// <summary>
        /// One provider per generator, reused across calls and guarded by the lock in
        /// GenerateSHA1Hash.
        /// </summary>
        private SHA1 provider;

        /// <summary>
        /// Gets or sets the default instance of this class.
        /// </summary>
        /// <value>
        /// An instance of the <see cref="ISHA1Generator"/> interface.
        /// </value>
        public static ISHA1Generator DefaultInstance
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Created on first read; the internal setter can put another ISHA1Generator in its
                // place.
                if (defaultInstance == null)
                {
                    defaultInstance = new SHA1Generator();
                }
                return defaultInstance;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal set
            {
                defaultInstance = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SHA1Generator"/> class.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SHA1Generator()
        {
            // SHA1.Create returns the platform's default SHA-1 implementation.
            this.provider = SHA1.Create();
        }

        /// <summary>
        /// Generates the SHA1 hash for a given file.
        /// </summary>
        /// <param name="fileName">Path of the file that was downloaded.</param>
        /// <returns>
        /// Hash value for the given file, or null if the file cannot be read.
        /// </returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GenerateSHA1Hash(string fileName)
        {
            // A HashAlgorithm keeps state while hashing, so two threads must never run ComputeHash
            // on the same provider at once.
            lock (this.provider)
            {
                // Declared outside the try so the finally block can close it; it stays null when
                // OpenRead throws.
                FileStream downloadedFile = null;
                // The catch clauses must run from most to least derived: the two argument
                // exceptions come before ArgumentException, and the path and file exceptions come
                // before IOException. Every failure is logged and turned into null.
                try
                {
                    //generated the hash of the given file 
                    downloadedFile = File.OpenRead(fileName);
                    // Reads the stream to its end; SHA-1 always yields 20 bytes.
                    byte[] hash = this.provider.ComputeHash(downloadedFile);
                    StringBuilder sb = new StringBuilder();
                    // Each byte becomes two uppercase hex digits under the invariant culture, so
                    // 20 bytes give 40 characters; "abc" gives A9993E36...C9CD0D89D.
                    for (int i = 0; i < hash.Length; i++)
                        sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (ArgumentNullException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (ArgumentException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (PathTooLongException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (DirectoryNotFoundException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (FileNotFoundException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (NotSupportedException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (IOException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (ObjectDisposedException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (Exception ex)
                {
                    // Anything not caught above is caught here too, so an unreadable file gives
                    // null rather than an exception.
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                finally
                {
					// Null when OpenRead failed, in which case there is no stream to close.
					if (downloadedFile != null) {
                    	downloadedFile.Close();
					}
                }
            }
        }
    }

	/// <summary>
    /// Utility class used to generate the SHA512 hash for a given file.
    /// </summary>
    public class SHA2Generator : ISHA2Generator
    {
        /// <summary>
        /// Shared by every caller of DefaultInstance once created.
        /// </summary>
        private static ISHA2Generator defaultInstance;
        /// <summary>
        /// Guarded by the lock in GenerateSHA2Hash, for the same reason as in SHA1Generator.
        /// </summary>
        private SHA512 provider;

        /// <summary>
        /// Gets or sets the default instance of this class.
        /// </summary>
        /// <value>
        /// An instance of the <see cref="ISHA2Generator"/> interface.
        /// </value>
        public static ISHA2Generator DefaultInstance
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                if (defaultInstance == null)
                {
                    // Created on first read; the internal setter can put another ISHA2Generator in
                    // its place.
                    defaultInstance = new SHA2Generator();
                }
                return defaultInstance;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            internal set
            {
                defaultInstance = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SHA2Generator"/> class.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SHA2Generator()
        {
            // Uses the Windows cryptographic service provider implementation of SHA-512.
            this.provider = new SHA512CryptoServiceProvider();
        }

        /// <summary>
        /// Generates the SHA512 hash for a given file.
        /// </summary>
        /// <param name="fileName">Path of the file that was downloaded.</param>
        /// <returns>
        /// Hash value for the given file, or null if the file cannot be read.
        /// </returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GenerateSHA2Hash(string fileName)
        {
            // Serializes ComputeHash on the shared provider, whose state must not be shared by two
            // threads.
            lock (this.provider)
            {
                // Stays null when OpenRead throws, so the finally block skips Close.
                FileStream downloadedFile = null;
                // Catch clauses follow the same most-derived-first order as in SHA1Generator;
                // every failure is logged and returns null.
                try
                {
                    //generated the hash of the given file 
                    downloadedFile = File.OpenRead(fileName);
                    // SHA-512 always yields 64 bytes.
                    byte[] hash = this.provider.ComputeHash(downloadedFile);
                    StringBuilder sb = new StringBuilder();
                    // 64 bytes give 128 uppercase hex digits; "abc" starts with DDAF35A1.
                    for (int i = 0; i < hash.Length; i++)
                        sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (ArgumentNullException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (ArgumentException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (PathTooLongException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (DirectoryNotFoundException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (FileNotFoundException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (NotSupportedException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (IOException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (ObjectDisposedException ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                catch (Exception ex)
                {
                    Logger.DefaultInstance.TryLog(this, ex);
                    return null;
                }
                finally
                {
					if (downloadedFile != null) {
                    	downloadedFile.Close();
					}
                }
            }
        }
    }
}
