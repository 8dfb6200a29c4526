/*
 * xUnit builds a new instance for each test, so every test gets its own player, temp folder, event
 * log and clock; Dispose disposes the player and deletes the folder. The constructor wires all
 * three player events to Record. Record logs the event name and, for any event but Started, stamps
 * the elapsed time and sets the finished signal that the timing tests wait on. WriteWave and
 * WriteAvi build RIFF files byte by byte through Chunk, so no fixture files are needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using AudioPlayerContract;
using DSPlayerBasedAudioPlayer;
using Xunit;

namespace Tests
{
    // Each test drives the plug-in as a host does, through Factory.Instance, on files it writes itself.
    public sealed class AudioPlayerTests : IDisposable
    {
        /// <summary>
        /// A random folder name keeps each instance's files apart; it is created in the constructor
        /// and removed recursively in Dispose.
        /// </summary>
        private readonly String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly IAudioPlayer audioPlayer = Factory.Instance.CreateAudioPlayer();
        /// <summary>
        /// Event names in arrival order. Record adds to it under a lock because events may be
        /// raised off the test thread.
        /// </summary>
        private readonly List<String> events = new List<String>();
        /// <summary>
        /// Started in Play just before PlayAudio, so finishedAt measures time from the play call.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        private readonly ManualResetEvent finished = new ManualResetEvent(false);
        /// <summary>
        /// Overwritten on every event other than Started, so it holds the time of the last such
        /// event.
        /// </summary>
        private TimeSpan finishedAt;

        public AudioPlayerTests()
        {
            Directory.CreateDirectory(folder);
            audioPlayer.PlayingStarted += (sender, e) => Record("Started");
            audioPlayer.PlayingStopped += (sender, e) => Record("Stopped");
            audioPlayer.PlayingCompleted += (sender, e) => Record("Completed");
        }

        public void Dispose()
        {
            // One test has already disposed the player, so this second Dispose must not throw.
            audioPlayer.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CreateAudioPlayerGivesANewPlayerEachTime()
        {
            // The factory is a single shared object, while each CreateAudioPlayer call gives a
            // distinct player.
            Assert.Same(Factory.Instance, Factory.Instance);
            using (IAudioPlayer other = Factory.Instance.CreateAudioPlayer())
            {
                Assert.NotSame(audioPlayer, other);
            }
        }

        [Fact]
        public void IsAudioFileValidAcceptsOnlyASingleWaveStream()
        {
            Assert.True(audioPlayer.IsAudioFileValid(WriteWave()));
            Assert.True(audioPlayer.IsAudioFileValid(new FileInfo(WriteWave())));
            // A video-only AVI and an AVI with audio plus video both fail, because exactly one
            // wave-format stream is required.
            Assert.False(audioPlayer.IsAudioFileValid(WriteAvi("vids")));
            Assert.False(audioPlayer.IsAudioFileValid(WriteAvi("auds", "vids")));
        }

        [Fact]
        public void IsAudioFileValidThrowsForUnreadableMissingAndEmptyNames()
        {
            String text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "not audio");

            // A text file is not RIFF, so the detector returns 0x80040265, its unsupported-stream
            // code, which must surface as a COMException carrying that code.
            var exception = Assert.Throws<COMException>(() => audioPlayer.IsAudioFileValid(text));
            Assert.Equal(unchecked((Int32) 0x80040265), exception.ErrorCode);
            Assert.Throws<FileNotFoundException>(() => audioPlayer.IsAudioFileValid(Path.Combine(folder, "missing.wav")));
            // An empty name must give ArgumentNullException rather than any other argument error.
            Assert.Throws<ArgumentNullException>(() => audioPlayer.IsAudioFileValid(""));
        }

        [Fact]
        public void LoadAudioFileRejectsWhatTheValidatorOrTheCoreCannotTake()
        {
            audioPlayer.LoadAudioFile(WriteWave());

            var notSupported = Assert.Throws<AudioPlayerContract.FileNotSupportedException>(
                () => audioPlayer.LoadAudioFile(WriteAvi("vids")));
            Assert.Equal("The file is not a supported audio file: it must hold one wave audio stream.", notSupported.Message);

            // A single audio stream passes the validator, which reads it as wave format, but the
            // player core takes only RIFF WAVE, so the core's HRESULT must reach the exception.
            var loadFailed = Assert.Throws<LoadFileFailedException>(() => audioPlayer.LoadAudioFile(WriteAvi("auds")));
            Assert.Equal(unchecked((Int32) 0x80040265), loadFailed.HResult);
        }

        [Fact]
        public void UnloadAndPlayNeedALoadedFile()
        {
            // Unloading again after a successful unload throws, so unloading clears the loaded
            // state.
            Assert.Throws<FileNotLoadedException>(() => audioPlayer.UnloadAudioFile());
            Assert.Throws<FileNotLoadedException>(() => audioPlayer.PlayAudio(1));

            audioPlayer.LoadAudioFile(new FileInfo(WriteWave()));
            audioPlayer.UnloadAudioFile();

            Assert.Throws<FileNotLoadedException>(() => audioPlayer.UnloadAudioFile());
        }

        [Fact]
        public void PlayAudioRepeatsTheFileUntilTheDurationThenCompletesOnce()
        {
            audioPlayer.LoadAudioFile(WriteWave());
            // The file lasts one second, so two seconds of play needs more than one pass.
            Play(2);

            Assert.True(finished.WaitOne(TimeSpan.FromSeconds(10)));
            // This pause lets any late extra event be logged before the log is checked.
            Thread.Sleep(500);
            Assert.InRange(finishedAt, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
            Assert.Equal("Started", events.First());
            // Started may appear more than once, but exactly one Completed and no Stopped may
            // occur.
            Assert.Equal(new[] { "Completed" }, events.Where(name => name != "Started"));
        }

        [Fact]
        public void StopAudioStopsWithoutCompleting()
        {
            audioPlayer.LoadAudioFile(WriteWave());
            Play(10);
            Thread.Sleep(500);
            audioPlayer.StopAudio();

            // WaitOne(0) does not wait, so Stopped must be raised before StopAudio returns; the
            // pause after it would catch a stray Completed.
            Assert.True(finished.WaitOne(0));
            Thread.Sleep(500);
            Assert.Equal(new[] { "Started", "Stopped" }, events);
        }

        [Fact]
        public void ResetPlayDurationCountsTheDurationAgain()
        {
            audioPlayer.LoadAudioFile(WriteWave());
            Play(2);
            Thread.Sleep(1500);
            // Resetting at about 1.5 s restarts the 2 s count, so completion is expected near 1.5
            // + 2 = 3.5 s, hence the 3.5 to 7 s range.
            audioPlayer.ResetPlayDuration();

            Assert.True(finished.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.InRange(finishedAt, TimeSpan.FromSeconds(3.5), TimeSpan.FromSeconds(7));
            Assert.Equal("Completed", events.Last());
        }

        [Fact]
        public void DisposeDuringPlayEndsItWithoutEvents()
        {
            audioPlayer.LoadAudioFile(WriteWave());
            Play(2);
            audioPlayer.Dispose();

            // Waiting 3 s goes past the 2 s duration, so any Completed would have arrived by then.
            Assert.False(finished.WaitOne(TimeSpan.FromSeconds(3)));
            Assert.Equal(new[] { "Started" }, events);
        }

        private void Play(Int32 seconds)
        {
            clock.Start();
            audioPlayer.PlayAudio(seconds);
        }

        private void Record(String name)
        {
            lock (events)
            {
                events.Add(name);
            }

            if (name != "Started")
            {
                finishedAt = clock.Elapsed;
                finished.Set();
            }
        }

        // A one-second mono 8-bit PCM WAVE file, 8000 bytes a second.
        private String WriteWave()
        {
            Byte[] format = { 1, 0, 1, 0, 0x40, 0x1F, 0, 0, 0x40, 0x1F, 0, 0, 1, 0, 8, 0 };
            // The player core reads the byte rate from offset 8 of the format body. At the stated
            // 8000 bytes a second, 8000 data bytes give 8000 × 10,000,000 / 8000 ticks, which is
            // one second.
            return WriteFile(".wav", Chunk("RIFF", Ascii("WAVE"), Chunk("fmt ", format), Chunk("data", new Byte[8000])));
        }

        // An AVI file with one stream header for each stream type given ("auds", "vids").
        private String WriteAvi(params String[] streamTypes)
        {
            // Each type becomes a strl list holding a 52-byte strh chunk that starts with the
            // type, which is the text the detector reads as the stream type.
            IEnumerable<Byte[]> streamLists = streamTypes.Select(
                type => Chunk("LIST", Ascii("strl"), Chunk("strh", Ascii(type), new Byte[52])));
            Byte[] header = Chunk("LIST", new[] { Ascii("hdrl"), Chunk("avih", new Byte[56]) }.Concat(streamLists).ToArray());
            // The empty movi list adds a chunk with no streams after the header list.
            return WriteFile(".avi", Chunk("RIFF", Ascii("AVI "), header, Chunk("LIST", Ascii("movi"))));
        }

        private String WriteFile(String extension, Byte[] content)
        {
            String path = Path.Combine(folder, Path.GetRandomFileName() + extension);
            File.WriteAllBytes(path, content);
            return path;
        }

        private static Byte[] Chunk(String id, params Byte[][] parts)
        {
            Byte[] body = parts.SelectMany(part => part).ToArray();
            // The layout is a four-byte id, the body length in BitConverter's byte order (which
            // the reader also uses), the body, then a pad byte when the length is odd. For
            // example, Chunk("LIST", Ascii("movi")) is 12 bytes with a stored length of 4.
            return Ascii(id).Concat(BitConverter.GetBytes(body.Length)).Concat(body)
                .Concat(new Byte[body.Length % 2]).ToArray();
        }

        private static Byte[] Ascii(String text)
        {
            return Encoding.ASCII.GetBytes(text);
        }
    }
}
