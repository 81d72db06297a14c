/*
 * Update that also names a destination file. When installation finishes without success and
 * DeleteAfterInstall is set, it removes the update's files from LocalDirectory. The copy
 * constructor taking a FileUpdate carries the destination over, while the other constructors start
 * it empty. Equality adds the destination to the base comparison.
 */
using System;
using System.IO;
using Torlalor.UpdateManager.Utilities;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class FileUpdate : Update
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileUpdate()
        {
            Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileUpdate( Update template ) : base( template )
        {
            Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileUpdate( FileUpdate template ) : base( template )
        {
            // Copies the destination instead of calling Initialize, which would reset it to empty.
            this.DestinationFilename = template.DestinationFilename;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Initialize()
        {
            this.DestinationFilename = String.Empty;
        }

        public String DestinationFilename
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnInstalled()
        {
            base.OnInstalled();

            // If the install operation failed and we're supposed to delete the install files after install, clean up.
            if( ( this.UpdateResult != UpdateResult.Success ) && this.DeleteAfterInstall )
            {
                // Each path is LocalDirectory joined to the file name by plain concatenation, so
                // LocalDirectory must end with a separator: C:\Up\ plus a.dll gives C:\Up\a.dll.
                foreach (FileInformation fileInfo in this.Files)
                {
                    if (File.Exists(LocalDirectory + fileInfo.FileName))
                    {
                        try
                        {
                            Logger.DefaultInstance.TryLog( this, LogMessages.GetLogMessage("Deleting file: ") + LocalDirectory + fileInfo.FileName );
                            File.Delete(LocalDirectory + fileInfo.FileName);
                        }
                        catch (Exception ex)
                        {
                            // If the attempt to delete the files fails, it's not a serious error.  Log them and continue,
                            // leaving the files there.

                            if ((ex is IOException) || (ex is ArgumentException) || (ex is DirectoryNotFoundException) ||
                                (ex is NotSupportedException) || (ex is UnauthorizedAccessException) || (ex is PathTooLongException))
                            {
                                Logger.DefaultInstance.TryLog( this, ex );
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Boolean Equals(Object obj)
        {
            if (obj == this)
            {
                return true;
            }
            if( !( obj is FileUpdate ) )
            {
                return false;
            }

            FileUpdate f = obj as FileUpdate;

            // base.Equals receives the same object, so the base fields must match as well as the
            // destination.
            if ( base.Equals( obj ) && ( f.DestinationFilename == this.DestinationFilename ) )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // Objects equal here also pass base.Equals, so reusing the base hash keeps equal
            // objects hashing alike.
            return base.GetHashCode();
        }
    }
}
