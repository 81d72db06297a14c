using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel
{
    /// <summary>
    /// The ExecutableUpdate class represents updates that are
    /// normal executables (eg. setup.exe)
    /// </summary>
    [Serializable]
    public class ExecutableUpdate : Update //packages downloaded that cannot be extracted will be ExecutableUpdate
    {
        /// <summary>
        /// ReturnCode starts at int.MaxValue until a run result is stored.
        /// </summary>
        string installArguments;
        int returnCode;

        public ExecutableUpdate()
        {
            Initialize();
        }

        /// <summary>
        /// Building from a plain Update resets the arguments and return code to their defaults.
        /// </summary>
        public ExecutableUpdate(Update template)
            : base(template)
        {
            Initialize();
        }

        /// <summary>
        /// Copies the arguments and the return code rather than resetting them.
        /// </summary>
        public ExecutableUpdate(ExecutableUpdate template)
            : base(template)
        {
            this.InstallArguments = template.InstallArguments;
            this.ReturnCode = template.ReturnCode;
        }

        void Initialize()
        {
            this.InstallArguments = string.Empty;
            this.ReturnCode = int.MaxValue;
        }

        /// <summary>
        /// A string containing arguments to pass to the executable when running it to install the update.
        /// </summary>
        public string InstallArguments
        {
            get { return this.installArguments; }
            set { this.installArguments = value; }
        }

        /// <summary>
        /// The return code the executable returned after getting run.
        /// </summary>
        public int ReturnCode
        {
            get { return this.returnCode; }
            set { this.returnCode = value; }
        }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        /// <param name="obj">The System.Object to compare with the current System.Object.</param>
        /// <returns>
        /// true if the specified System.Object is equal to the current System.Object; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == this)
            {
                return true;
            }

            // Subclasses such as InstallScriptUpdate also pass this type test.
            if (!(obj is ExecutableUpdate))
            {
                return false;
            }

            ExecutableUpdate e = (obj as ExecutableUpdate);
            // ReturnCode takes no part in equality. Only the base fields and InstallArguments are
            // compared.
            if ((base.Equals(obj)) && (e.InstallArguments == this.InstallArguments))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current System.Object.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes on the base alone. Equal objects are also base-equal, so their hashes still
            // match.
            return base.GetHashCode();
        }

        /// <summary>
        /// Removes the whole LocalDirectory whenever DeleteAfterInstall is set, whatever the
        /// install result. Every exception is logged and swallowed, so cleanup never throws out of
        /// this method.
        /// </summary>
        public override void OnInstalled() // Folder deletion for exe type file will happen here
        {
            base.OnInstalled();
            if (this.DeleteAfterInstall == true)
            {
                try
                {
                    if (Directory.Exists(LocalDirectory))
                    {
                        DeleteDirectory(LocalDirectory);
                    }
                }
                catch (UnauthorizedAccessException UnauthorizedEx)
                {
                    Utilities.Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIdAlpha.UnAuthorisedAccessException) + UnauthorizedEx);
                }
                catch (SecurityException SecurityEx)
                {
                    Utilities.Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIdAlpha.SecurityException) + SecurityEx);
                }
                catch (IOException IOEx)
                {
                    Utilities.Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIdAlpha.IOException) + IOEx);
                }
                catch (Exception ex)
                {
                    Utilities.Logger.DefaultInstance.TryLog(this, LogMessages.GetLogMessage(LogMessageIdAlpha.ExceptionDuringUpdateExeType) + this.Name);
                    Utilities.Logger.DefaultInstance.TryLog(this, ex);
                }
            }
        }


        /// <summary>
        /// Recursively delete all files and folders under specified folder
        /// </summary>
        /// <param name="target_dir">The directory which to delete</param>
        private static void DeleteDirectory(string target_dir) // Finally delete the old files
        {
            Utilities.Logger.DefaultInstance.TryLog(null, LogMessages.GetLogMessage(LogMessageIdAlpha.DeleteFilesAndFolders) + target_dir);
            // Recursive delete fails on read-only entries, so the attribute is cleared on the
            // folder and on every nested entry first.
            DirectoryInfo ParentDirectoryInfo = new DirectoryInfo(target_dir);

            // Remove Read-Only attribute from Parent directory and everything in it
            ParentDirectoryInfo.Attributes = ParentDirectoryInfo.Attributes & ~FileAttributes.ReadOnly;
            foreach (FileSystemInfo info in ParentDirectoryInfo.GetFileSystemInfos("*", SearchOption.AllDirectories))
            {
                info.Attributes = info.Attributes & ~FileAttributes.ReadOnly;
            }

            // Delete Parent Directory
            ParentDirectoryInfo.Delete(true);
        }
    }
}
