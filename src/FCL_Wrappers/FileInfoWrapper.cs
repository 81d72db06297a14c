using System;
using System.IO;

namespace Torlalor.UpdateManager.FCL_Wrappers
{
    public class FileInfoWrapper : IFileInfo
    {
        FileInfo _fileInfowrapper;
        public FileInfoWrapper(string fileName)
        {
            _fileInfowrapper  = new FileInfo(fileName);
        }

        // delete the instance.
        public void Delete()
        {
            _fileInfowrapper.Delete();
        }

        public bool  Exists
        {
          get { return _fileInfowrapper.Exists; }

        }

        public long Length
        {
            get { return _fileInfowrapper.Length; }
        }

        public string DirectoryName
        {
            get { return _fileInfowrapper.DirectoryName; }
            
        }

        public DateTime CreationTime
        {
            get { return _fileInfowrapper.CreationTime; }
        }

        public DateTime LastWriteTime
        {
            get { return _fileInfowrapper.LastWriteTime; }
        }

        public string FullName
        {
            get { return _fileInfowrapper.FullName; }
        }
    }
}
