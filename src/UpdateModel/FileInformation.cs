using System;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// A FileInformation class
    /// Holds information about an Update payload file
    /// </summary>
    [Serializable]
    public class FileInformation
    {
        /// <summary>
        /// Gets or sets the package's hash
        /// </summary>
        public string MD5Hash { get; set; }

        /// <summary>
        /// Gets or sets the package's SHA1 hash
        /// </summary>
        public string SHA1Hash { get; set; }
        
        /// <summary>
        /// Gets or sets the package's SHA2 hash
        /// </summary>
        public string SHA2Hash { get; set; }

        /// <summary>
        /// Gets or sets the package's location
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the size of the package, in bytes
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the File name, only populated if populared by the manifest
        /// This is required/better for non schema 2.0 manifests to avoid
        /// the download exceeding the tree depth limit on long locations
        /// </summary>
        public string FileName { get; set; }
    }   
}
