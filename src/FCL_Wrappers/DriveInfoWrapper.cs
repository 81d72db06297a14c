/*
 * Exposes a drive's available free space through IDriveInfo by forwarding to a DriveInfo built
 * from the given path.
 */
using System.IO;

namespace Torlalor.UpdateManager.FCL_Wrappers
{
    public class DriveInfoWrapper : IDriveInfo
    {
        DriveInfo _driveInfo;
        public DriveInfoWrapper(string path)
        {
            _driveInfo = new DriveInfo(path);
        }
        public long AvailableFreeSpace
        {
            get { return _driveInfo.AvailableFreeSpace; }
        }
    }
}
