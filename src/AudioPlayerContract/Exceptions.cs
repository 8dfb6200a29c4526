/*
 * Exception types a player throws to its host. LoadFileFailedException is the only one carrying
 * more than a message: it keeps the failing load's HRESULT in HResult and uses the error
 * description as its message. The others carry no message argument at all.
 */
using System;
using System.Runtime.CompilerServices;

namespace AudioPlayerContract
{
    public class FileNotSupportedException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileNotSupportedException(String message)
            : base(message)
        {
        }
    }

    public class LoadFileFailedException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LoadFileFailedException(Int32 hResult, String errorDescription)
            : base(errorDescription)
        {
            // HResult can only be set from derived types, so this is how hosts get the load's
            // error code, such as 0x80040265 in the tests.
            HResult = hResult;
        }
    }

    public class FileNotLoadedException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileNotLoadedException()
        {
        }
    }

    public class PlaybackDeviceNotEnabledException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlaybackDeviceNotEnabledException()
        {
        }
    }

    public class WindowsAudioServiceNotRunningException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WindowsAudioServiceNotRunningException()
        {
        }
    }
}
