using System.IO;

namespace Torlalor.UpdateManager.FCL_Wrappers
{
    // this is mainly to differentiate an interface(IDirectoryInfo)&actual DirectoryInfo(Wrapper)
    // for unit Testing(TDD)
    public class DirectoryInfoWrapper : IDirectoryInfo
    {
        DirectoryInfo _directoryInfo; // Actual DirectoryInfo

        public DirectoryInfoWrapper(string path)
        {
            _directoryInfo = new DirectoryInfo(path);
        }

        // implements they DirectoryInfo properies with simple wrapping
        public bool Exists
        {
            get { return _directoryInfo.Exists; }
        }


        // create - wrapping original directoryInfo
        public void Create()
        {
            // Does nothing when the directory already exists, so callers need not check Exists
            // first.
            _directoryInfo.Create();
        }


        public string FullName
        {
            // Absolute path, resolved from the constructor path against the current directory.
            get { return _directoryInfo.FullName; }
        }
    }
}
