/*
 * Exception for a disk space error that keeps the error code handling of ErrorException and also
 * carries the drive it concerns, given to either constructor.
 */
using System;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.Errors
{
    [Serializable]
    public class DiskSpaceErrorException : ErrorException
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DiskSpaceErrorException(int errorNumber, String driveLetter) : base(errorNumber)
        {
            DriveLetter = driveLetter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DiskSpaceErrorException(Enum error, String driveLetter) : base(error)
        {
            DriveLetter = driveLetter;
        }

        /// <summary>
        /// Set only in the constructors; the private setter lets outside code read the drive but
        /// never change it.
        /// </summary>
        public String DriveLetter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }
    }
}
