// Stand-in for DSMediaDetExLib, the COM interop library of DirectShow's media detector (Windows only):
// reads the streams of RIFF WAVE and AVI files itself. Only the members FormatValidator.cs calls.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DirectShowLib;
using DirectShowStubs;

namespace DSMediaDetExLib
{
    public interface IMediaDetEx
    {
        Int32 put_Filename(String fileName);

        Int32 get_OutputStreams(ref Int32 outputStreams);

        Int32 put_CurrentStream(Int32 currentStream);

        Int32 get_StreamMediaType(ref _AMMediaType mediaType);
    }

    public struct _AMMediaType
    {
        public Guid formattype;
    }

    public class MediaDetExClass : IMediaDetEx
    {
        internal const Int32 VFW_E_UNSUPPORTED_STREAM = unchecked((Int32) 0x80040265);
        private const Int32 E_INVALIDARG = unchecked((Int32) 0x80070057);

        // FORMAT_VideoInfo
        private static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");

        private Guid[] streamFormats = new Guid[0];
        private Int32 currentStream;

        /// <summary>
        /// This stub opens only RIFF files of form WAVE or AVI and reads their chunks itself,
        /// always reporting a WAVE file as one wave-format stream. DirectShow's media detector
        /// builds a filter graph and can open any format an installed source filter reads.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 put_Filename(String fileName)
        {
            RiffChunk riff = RiffChunk.Read(fileName);

            switch (riff?.Type)
            {
                case "WAVE":
                    streamFormats = new[] { FormatType.WaveEx };
                    break;

                case "AVI ":
                    streamFormats = riff.Children.Where(chunk => chunk.Type == "hdrl")
                        .SelectMany(header => header.Children).Where(chunk => chunk.Type == "strl")
                        .SelectMany(streamList => streamList.Children).Where(chunk => chunk.Id == "strh")
                        .Select(streamHeader => GetFormatType(streamHeader.Text(0))).ToArray();
                    break;

                default:
                    return VFW_E_UNSUPPORTED_STREAM;
            }

            currentStream = 0;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 get_OutputStreams(ref Int32 outputStreams)
        {
            outputStreams = streamFormats.Length;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 put_CurrentStream(Int32 currentStream)
        {
            if (currentStream < 0 || currentStream >= streamFormats.Length)
            {
                return E_INVALIDARG;
            }

            this.currentStream = currentStream;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 get_StreamMediaType(ref _AMMediaType mediaType)
        {
            mediaType.formattype = streamFormats[currentStream];
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Guid GetFormatType(String streamType)
        {
            switch (streamType)
            {
                case "auds":
                    return FormatType.WaveEx;

                case "vids":
                    return VideoInfo;
            }

            return Guid.Empty;
        }
    }
}
