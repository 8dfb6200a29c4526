// Stand-in for DSMediaPlayerCore, the DirectShow playback engine that renders audio on Windows. It is silent
// (no audio device here) and keeps real time: a timer reports the position reached by the clock. It reads the
// duration from the file's RIFF WAVE header. Only the members DirectShowAudioPlayer.cs uses.
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DirectShowStubs;
using DSMediaDetExLib;

namespace DSMediaPlayerCore
{
    public enum PlayerState
    {
        Stopped,
        Started,
        Completed
    }

    public sealed class PlayerStateChangedEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerStateChangedEventArgs(PlayerState currentPlayerState)
        {
            CurrentPlayerState = currentPlayerState;
        }

        public PlayerState CurrentPlayerState { get; }
    }

    public sealed class PlaybackPositionChangedEventArgs : EventArgs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlaybackPositionChangedEventArgs(Int64 currentPosition)
        {
            CurrentPosition = currentPosition;
        }

        // In 100-nanosecond units.
        public Int64 CurrentPosition { get; }
    }

    public sealed class FileLoadResult
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileLoadResult(Int32 hResult, String errorDescription)
        {
            HResult = hResult;
            ErrorDescription = errorDescription;
        }

        public Int32 HResult { get; }

        public String ErrorDescription { get; }
    }

    public sealed class MediaPlayerCore : IDisposable
    {
        private const Int32 PositionInterval = 100;

        private readonly Object sync = new Object();
        private readonly Stopwatch clock = new Stopwatch();
        private Timer positionTimer;
        private Int32 timerRun;
        private Int64 startPosition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MediaPlayerCore(IntPtr ownerWindow, IntPtr notifyWindow, IntPtr videoWindow)
        {
        }

        public event EventHandler<PlayerStateChangedEventArgs> PlayerStateChanged;

        public event EventHandler<PlaybackPositionChangedEventArgs> PlaybackPositionChanged;

        // In 100-nanosecond units.
        public Int64 FileDuration { get; private set; }

        // In hundredths of a decibel, 0 the loudest.
        public Int32 PlaybackVolumeLevel { get; set; }

        public PlayerState CurrentPlayerState { get; private set; }

        private Int64 Position => Math.Min(startPosition + clock.Elapsed.Ticks, FileDuration);

        /// <summary>
        /// This stub loads only RIFF WAVE files with a format chunk of at least 16 bytes, a data
        /// chunk and a nonzero byte rate, whereas a DirectShow graph renders any format it has
        /// filters for. PlaybackVolumeLevel is only stored here, since nothing sounds, whereas
        /// DirectShow applies it to the audio renderer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileLoadResult LoadFileInPlayer(String fileName)
        {
            RiffChunk riff = RiffChunk.Read(fileName);
            RiffChunk format = riff?.Type == "WAVE" ? riff.Children.FirstOrDefault(chunk => chunk.Id == "fmt ") : null;
            RiffChunk samples = format?.Size >= 16 ? riff.Children.FirstOrDefault(chunk => chunk.Id == "data") : null;
            UInt32 averageBytesPerSecond = samples == null ? 0 : format.ReadUInt32(8);

            if (averageBytesPerSecond == 0)
            {
                return new FileLoadResult(MediaDetExClass.VFW_E_UNSUPPORTED_STREAM,
                    "The file is not a RIFF WAVE file with a format and a data chunk.");
            }

            lock (sync)
            {
                UnloadFile();
                FileDuration = samples.Size * TimeSpan.TicksPerSecond / averageBytesPerSecond;
            }

            return new FileLoadResult(0, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnloadFile()
        {
            lock (sync)
            {
                Rewind();
                FileDuration = 0;
                CurrentPlayerState = PlayerState.Stopped;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play()
        {
            lock (sync)
            {
                EndTimer();
                startPosition = Position;
                clock.Restart();
                positionTimer = new Timer(OnPositionTimer, timerRun, PositionInterval, PositionInterval);
                ChangeState(PlayerState.Started);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            lock (sync)
            {
                Rewind();
                ChangeState(PlayerState.Completed);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SeekFile(Int64 position)
        {
            lock (sync)
            {
                startPosition = position;
                if (clock.IsRunning)
                {
                    clock.Restart();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            lock (sync)
            {
                EndTimer();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Rewind()
        {
            EndTimer();
            clock.Reset();
            startPosition = 0;
        }

        // After this, no tick of the ended timer raises an event, even one already waiting for the lock.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EndTimer()
        {
            positionTimer?.Dispose();
            positionTimer = null;
            timerRun++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeState(PlayerState state)
        {
            CurrentPlayerState = state;
            PlayerStateChanged?.Invoke(this, new PlayerStateChangedEventArgs(state));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPositionTimer(Object run)
        {
            lock (sync)
            {
                if ((Int32) run == timerRun)
                {
                    PlaybackPositionChanged?.Invoke(this, new PlaybackPositionChangedEventArgs(Position));
                }
            }
        }
    }
}
