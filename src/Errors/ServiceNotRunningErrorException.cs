/*
 * Exception signalling that a needed service is not running; it adds no state and passes a numeric
 * code or an enum value straight to ErrorException.
 */
using System;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.Errors
{
    [Serializable]
    public class ServiceNotRunningErrorException : ErrorException
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ServiceNotRunningErrorException(int errorNumber) : base(errorNumber)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ServiceNotRunningErrorException(Enum error) : base(error)
        {
        }
    }
}
