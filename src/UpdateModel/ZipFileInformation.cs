using System;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    ///  Represents information specific to a file contained in a zip file (extends FileInformation class) (Added on 21/1/2015)
    /// </summary>
    [Serializable]
    public class ZipFileInformation : FileInformation
    {
        /// <summary>
        /// This is the file with main information (Added on 21/1/2015)
        /// </summary>
        bool isPrimary;

        /// <summary>
        /// This will be zip file name if file is in .zip (Added on 21/1/2015)
        /// </summary>
        string zipPrimaryFileName;

        /// <summary>
        /// This will be zip file password (Added on 21/1/2015)
        /// </summary>
        string zipPassword;

        /// <summary>
        /// This is the file with main information updated on 21/1/2015
        /// </summary>
        public bool IsPrimary
        {
            // The fields behind these properties are the serialized state of this Serializable
            // class, so renaming one breaks reading data that was serialized before the rename.
            get { return this.isPrimary; }
            set { this.isPrimary = value; }
        }

        /// <summary>
        /// This will be zip file name if file is in .zip  updated on  updated on 21/1/2015
        /// </summary>
        public string ZipPrimaryFileName
        {
            get { return this.zipPrimaryFileName; }
            // Setters accept any value, including null or empty, with no checks.
            set { this.zipPrimaryFileName = value; }
        }

        /// <summary>
        /// This will be zip file password updated in updated on 21/1/2015
        /// </summary>
        public string ZipPassword
        {
            // The password is held and serialized as a plain string.
            get { return this.zipPassword; }
            set { this.zipPassword = value; }
        }

        /// <summary>
        /// Constructor (Added on 02/16/09)
        /// </summary>
        public ZipFileInformation()
        {
        }
    }
}
