// Stand-in for DirectShowLib (DirectShow.NET), which no registry here serves: only the members FormatValidator.cs calls.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class DsError
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ThrowExceptionForHR(Int32 hr)
        {
            if (hr < 0)
            {
                Exception exception = Marshal.GetExceptionForHR(hr);

                // Mono leaves the message of a COMException empty; .NET Framework names the HRESULT in it.
                throw exception is COMException
                    ? new COMException("Exception from HRESULT: 0x" + hr.ToString("X8"), hr)
                    : exception;
            }
        }
    }

    public static class FormatType
    {
        // FORMAT_WaveFormatEx
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }
}
