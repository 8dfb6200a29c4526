// Part of the stand-ins for DirectShow: reads the chunks of a RIFF file (WAVE, AVI) for the media detector
// and the player core.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace DirectShowStubs
{
    internal sealed class RiffChunk
    {
        private readonly Byte[] data;
        private readonly Int32 offset;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private RiffChunk(Byte[] data, Int32 offset, Int32 size)
        {
            this.data = data;
            this.offset = offset;
            Size = size;
        }

        public Int32 Size { get; }

        public String Id => Text(-8);

        // The form type of a RIFF chunk or the list type of a LIST chunk; null for other chunks.
        public String Type => (Id == "RIFF" || Id == "LIST") && Size >= 4 ? Text(0) : null;

        // The chunks inside a RIFF or LIST chunk, after its type.
        public IEnumerable<RiffChunk> Children
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                Int64 end = offset + Size;
                for (Int64 position = offset + 4; position + 8 <= end;)
                {
                    Int64 size = Math.Min(BitConverter.ToUInt32(data, (Int32) position + 4), end - position - 8);
                    yield return new RiffChunk(data, (Int32) position + 8, (Int32) size);
                    position += 8 + size + (size & 1);
                }
            }
        }

        // The file's RIFF chunk, or null when the file is not a RIFF file.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RiffChunk Read(String fileName)
        {
            Byte[] data = File.ReadAllBytes(fileName);
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF")
            {
                return null;
            }

            return new RiffChunk(data, 8, (Int32) Math.Min(BitConverter.ToUInt32(data, 4), data.Length - 8L));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt32 ReadUInt32(Int32 at)
        {
            return BitConverter.ToUInt32(data, offset + at);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public String Text(Int32 at)
        {
            return Encoding.ASCII.GetString(data, offset + at, 4);
        }
    }
}
