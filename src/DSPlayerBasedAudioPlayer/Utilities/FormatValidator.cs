/*
 * Decides whether a file can be played by opening it with a DirectShow media detector. A file is
 * accepted only if it exposes exactly one output stream whose format type is WaveEx. One specific
 * COM error is turned into an exception that says whether the Windows audio service is running.
 * Other COM errors pass through unchanged, and the detector's COM object is released in every path
 * where it was assigned.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using AudioPlayerContract;
using DirectShowLib;
using DSMediaDetExLib;

namespace DirectShowValidation
{
    internal static class FormatValidator
    {
        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Boolean ProbeAudioFile(String fileName)
        {
            // A missing file throws FileNotFoundException instead of returning false.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException();
            }

            IMediaDetEx mediaDetEx = null;

            try
            {
                mediaDetEx = CreateMediaDet(fileName);
                return HasSingleWaveStream(mediaDetEx);
            }
            catch (COMException ex)
            {
                // Only this one HRESULT is translated, and any other COM error is rethrown as is.
                if (ex.ErrorCode != unchecked((Int32) 0x80040256))
                {
                    throw;
                }

                // The same error is reported as a disabled playback device when the audio service
                // is running, and as a stopped service otherwise.
                if (IsAudioServiceRunning())
                {
                    throw new PlaybackDeviceNotEnabledException();
                }

                throw new WindowsAudioServiceNotRunningException();
            }
            finally
            {
                if (mediaDetEx != null && Marshal.IsComObject(mediaDetEx))
                {
                    // FinalReleaseComObject drops all runtime references to the detector at once,
                    // instead of waiting for the garbage collector.
                    Marshal.FinalReleaseComObject(mediaDetEx);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IMediaDetEx CreateMediaDet(String fileName)
        {
            IMediaDetEx mediaDetEx = new MediaDetExClass();
            // A failing HRESULT from setting the file name becomes an exception here, and
            // ProbeAudioFile's catch block sees it.
            DsError.ThrowExceptionForHR(mediaDetEx.put_Filename(fileName));
            return mediaDetEx;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Int32 GetOutputStreamCount(IMediaDetEx mediaDetEx)
        {
            Int32 outputStreamCount = 0;

            DsError.ThrowExceptionForHR(
                mediaDetEx.get_OutputStreams(ref outputStreamCount));

            return outputStreamCount;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Boolean HasSingleWaveStream(IMediaDetEx mediaDetEx)
        {
            // The && short-circuit means the format is read only when there is exactly one stream,
            // so stream 0 in GetStreamMediaType is that stream.
            return GetOutputStreamCount(mediaDetEx) == 1 && IsWaveFormat(mediaDetEx);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Boolean IsWaveFormat(IMediaDetEx mediaDetEx)
        {
            return GetFormatType(mediaDetEx) == FormatType.WaveEx;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Guid GetFormatType(IMediaDetEx mediaDetEx)
        {
            return GetStreamMediaType(mediaDetEx).formattype;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static _AMMediaType GetStreamMediaType(IMediaDetEx mediaDetEx)
        {
            // The detector must have a current stream selected before get_StreamMediaType returns
            // that stream's media type.
            DsError.ThrowExceptionForHR(mediaDetEx.put_CurrentStream(0));
            _AMMediaType mediaType = new _AMMediaType();

            DsError.ThrowExceptionForHR(
                mediaDetEx.get_StreamMediaType(ref mediaType));

            return mediaType;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Boolean IsAudioServiceRunning()
        {
            // Queries the Windows service named Audiosrv. Only the Running status counts as
            // running, and every pending or other status falls through to false.
            using (var audioServiceController = new ServiceController("Audiosrv"))
            {
                switch (audioServiceController.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        return false;

                    case ServiceControllerStatus.Paused:
                        return false;

                    case ServiceControllerStatus.Running:
                        return true;
                }

                return false;
            }
        }
    }
}
