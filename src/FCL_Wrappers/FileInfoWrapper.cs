/*
 * Wraps a FileInfo behind IFileInfo so callers can delete a file and read its existence, size,
 * folder, timestamps and full path; each member forwards directly to the single FileInfo built
 * from the given file name.
 */
using System;
using System.IO;

namespace Torlalor.UpdateManager.FCL_Wrappers
{
    public class FileInfoWrapper : IFileInfo
    {
        FileInfo _fileInfo;
        public FileInfoWrapper(string fileName)
        {
            _fileInfo  = new FileInfo(fileName);
        }

        // delete the instance.
        public void Delete()
        {
            _fileInfo.Delete();
        }

        public bool  Exists
        {
          get { return _fileInfo.Exists; }

        }

        public long Length
        {
            // FileInfo.Length throws FileNotFoundException when the file does not exist, so check
            // Exists first.
            get { return _fileInfo.Length; }
        }

        public string DirectoryName
        {
            get { return _fileInfo.DirectoryName; }
            
        }

        public DateTime CreationTime
        {
            get { return _fileInfo.CreationTime; }
        }

        public DateTime LastWriteTime
        {
            get { return _fileInfo.LastWriteTime; }
        }

        public string FullName
        {
            get { return _fileInfo.FullName; }
        }
    }
}
