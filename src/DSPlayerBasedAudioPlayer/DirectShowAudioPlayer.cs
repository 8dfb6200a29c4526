/*
 * Wraps a DirectShow-based media player core as an IAudioPlayer that plays one loaded file for a
 * requested number of seconds, looping the file when it ends before that time. PlayAudio attaches
 * handlers to the core's state and position events. Each position update either restarts the file
 * at its end or stops once the total played time reaches the target. The stop path records whether
 * the stop was requested or the target was reached. When the core later reports Completed, those
 * flags decide whether PlayingStopped or PlayingCompleted is raised, and the state is then
 * cleared.
 */
using System;
using System.IO;
using System.Security.Permissions;
using AudioPlayerContract;
using DSMediaPlayerCore;
using DirectShowValidation;
using DSPlayerBasedAudioPlayer.Properties;

namespace AudioPlayerImpl
{
    internal sealed class DirectShowAudioPlayer : IAudioPlayer
    {
        /// <summary>
        /// Set by StopPlayback to tell HandlePlaybackFinished which event to raise. At most one of
        /// these two flags is true, and ResetPlaybackState clears both.
        /// </summary>
        private Boolean playbackCompleted;
        private Boolean playbackStopped;

        private Boolean isFileLoaded;
        private MediaPlayerCore mediaPlayer;
        /// <summary>
        /// Target play time in whole seconds. It is compared against positions in ticks after
        /// multiplying by TimeSpan.TicksPerSecond.
        /// </summary>
        private Int64 playDurationInSeconds;
        /// <summary>
        /// Ticks already played in earlier passes through the file. RestartPlayback adds one file
        /// duration to it at each loop.
        /// </summary>
        private Int64 elapsedDuration;
        private Boolean disposed;

        /// <summary>
        /// Each event has its own lock, guarding both subscription changes and the invocation of
        /// that event.
        /// </summary>
        private readonly Object playingCompletedLock;
        private readonly Object playingStartedLock;
        private readonly Object playingStoppedLock;

        private EventHandler playingCompletedHandler;
        private EventHandler playingStartedHandler;
        private EventHandler playingStoppedHandler;

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void LoadAudioFile(FileInfo audioFile)
        {
            if (audioFile == null)
            {
                throw new ArgumentNullException(nameof(audioFile));
            }

            LoadAudioFile(audioFile.FullName);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void LoadAudioFile(String audioFile)
        {
            if (audioFile == null)
            {
                throw new ArgumentNullException(nameof(audioFile));
            }

            // The check runs before the current file is unloaded, so an unsupported file leaves
            // the previous file loaded.
            if (!IsAudioFileValid(audioFile))
            {
                throw new FileNotSupportedException(Resources.FileNotSupportedMessage());
            }

            // Any file already in the player is unloaded before the new one is loaded.
            mediaPlayer.UnloadFile();
            FileLoadResult loadResult = mediaPlayer.LoadFileInPlayer(audioFile);

            // A negative HResult is the COM failure convention, and the core's error text is
            // passed on in the exception.
            if (loadResult.HResult < 0)
            {
                throw new LoadFileFailedException(loadResult.HResult,
                    loadResult.ErrorDescription);
            }

            isFileLoaded = true;
            // Zeroes the loop count and clears the stop flags, so a new file starts with no
            // leftover progress.
            ResetPlaybackState();
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UnloadAudioFile()
        {
            if (!isFileLoaded)
            {
                throw new FileNotLoadedException();
            }

            mediaPlayer.UnloadFile();
            isFileLoaded = false;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityPermission(SecurityAction.Demand)]
        public void PlayAudio(Int32 durationInSeconds)
        {
            if (!isFileLoaded)
            {
                throw new FileNotLoadedException();
            }

            // Playback runs only against a file loaded through LoadAudioFile.
            StartPlayback(durationInSeconds);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StopAudio()
        {
            // Marks the stop as early, so PlayingStopped is raised rather than PlayingCompleted
            // once the core reports Completed.
            StopPlayback(true);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Boolean IsAudioFileValid(FileInfo audioFile)
        {
            if (audioFile == null)
            {
                throw new ArgumentNullException(nameof(audioFile));
            }

            return IsAudioFileValid(audioFile.FullName);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Boolean IsAudioFileValid(String audioFile)
        {
            // An empty path is rejected with the same ArgumentNullException as a null one.
            if (String.IsNullOrEmpty(audioFile))
            {
                throw new ArgumentNullException(nameof(audioFile));
            }

            return FormatValidator.ProbeAudioFile(audioFile);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ResetPlayDuration()
        {
            // Clears the ticks counted from earlier loops and seeks to the start, so the target
            // duration is measured afresh from position 0.
            elapsedDuration = 0;
            mediaPlayer.SeekFile(0);
        }

        public Int32 Volume
        {
            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return mediaPlayer.PlaybackVolumeLevel; }

            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { mediaPlayer.PlaybackVolumeLevel = value; }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityPermission(SecurityAction.Demand)]
        public DirectShowAudioPlayer()
        {
            playingCompletedLock = new Object();
            playingStartedLock = new Object();
            playingStoppedLock = new Object();

            // Creates the single core player used for the whole lifetime of this object. Dispose
            // sets it to null.
            mediaPlayer = new MediaPlayerCore(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityPermission(SecurityAction.Demand)]
        private void StartPlayback(Int32 waitForInSeconds)
        {
            // Both handlers are attached here. StopPlayback detaches only the position handler,
            // and OnPlayerStateChanged detaches the state handler when it sees Completed.
            mediaPlayer.PlayerStateChanged += OnPlayerStateChanged;
            mediaPlayer.PlaybackPositionChanged += OnPlaybackPositionChanged;

            mediaPlayer.Play();
            // The target is stored after Play has been called.
            playDurationInSeconds = waitForInSeconds;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StopPlayback(Boolean terminateEarly)
        {
            // With terminateEarly true, the stop is reported as PlayingStopped; with false, the
            // target was reached and it is reported as PlayingCompleted.
            playbackStopped = terminateEarly;
            playbackCompleted = !terminateEarly;

            // Detaching the position handler before Stop means no more position updates can
            // trigger a restart or a second stop.
            mediaPlayer.PlaybackPositionChanged -= OnPlaybackPositionChanged;
            mediaPlayer.Stop();
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RestartPlayback()
        {
            // Banks the whole file length before starting over. For example, with a 10 s file and
            // two loops, elapsedDuration holds 200,000,000 ticks.
            elapsedDuration += mediaPlayer.FileDuration;

            mediaPlayer.Stop();
            // Re-attaches the state handler so that the Completed and Started notifications of the
            // new pass are seen, because the Completed case of OnPlayerStateChanged detaches it.
            mediaPlayer.PlayerStateChanged += OnPlayerStateChanged;
            mediaPlayer.Play();
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandlePlaybackFinished()
        {
            // When neither flag is set, such as for a Completed that comes from a loop restart, no
            // event is raised. A requested stop wins over a completed one.
            if (playbackStopped)
            {
                // State is cleared before the event is raised, so handlers see a fresh player and
                // can start playback again.
                ResetPlaybackState();
                OnPlayingStopped(EventArgs.Empty);
            }
            else if (playbackCompleted)
            {
                ResetPlaybackState();
                OnPlayingCompleted(EventArgs.Empty);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ResetPlaybackState()
        {
            elapsedDuration = 0;

            playbackStopped = false;
            playbackCompleted = false;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Boolean IsPlayDurationReached(Int64 currentPosition)
        {
            // Positions are in ticks. With a 25 s target (250,000,000 ticks), a 10 s file and two
            // earlier loops (200,000,000), playback stops once the position reaches 50,000,000.
            return (currentPosition >= playDurationInSeconds * TimeSpan.TicksPerSecond) ||
                   (elapsedDuration + currentPosition >= playDurationInSeconds * TimeSpan.TicksPerSecond);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Boolean IsEndOfFileReached(Int64 currentPosition)
        {
            // FileDuration is in the same tick units as CurrentPosition.
            return currentPosition >= mediaPlayer.FileDuration;
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPlayerStateChanged(Object sender, PlayerStateChangedEventArgs arg)
        {
            switch (arg.CurrentPlayerState)
            {
                case PlayerState.Completed:
                    // The handler detaches itself on Completed. StartPlayback and RestartPlayback
                    // attach it again for the next pass.
                    mediaPlayer.PlayerStateChanged -= OnPlayerStateChanged;
                    HandlePlaybackFinished();

                    break;

                case PlayerState.Started:
                    OnPlayingStarted(EventArgs.Empty);
                    break;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPlaybackPositionChanged(Object sender, PlaybackPositionChangedEventArgs arg)
        {
            // End of file is checked first, so a position at the file's end loops the file instead
            // of stopping, even if the target is also met there.
            if (IsEndOfFileReached(arg.CurrentPosition))
            {
                RestartPlayback();
                return;
            }

            if (IsPlayDurationReached(arg.CurrentPosition))
            {
                StopPlayback(terminateEarly: false);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityPermission(SecurityAction.Demand)]
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        ~DirectShowAudioPlayer()
        {
            Dispose(disposing: false);
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityPermission(SecurityAction.Demand)]
        private void Dispose(Boolean disposing)
        {
            if (disposed)
            {
                return;
            }

            // A call from the finalizer does nothing, because the core player is a managed object
            // and is not touched from that path.
            if (!disposing)
            {
                return;
            }

            if (mediaPlayer != null)
            {
                // Handlers are removed first, so stopping here raises no PlayingStopped or
                // PlayingCompleted event through this object.
                mediaPlayer.PlayerStateChanged -= OnPlayerStateChanged;
                mediaPlayer.PlaybackPositionChanged -= OnPlaybackPositionChanged;

                // StopPlayback is called only if the core is in the Started or Stopped state.
                if ((mediaPlayer.CurrentPlayerState == PlayerState.Started) ||
                    (mediaPlayer.CurrentPlayerState == PlayerState.Stopped))
                {
                    StopPlayback(terminateEarly: true);
                }

                mediaPlayer.Dispose();
                mediaPlayer = null;
            }

            // Set only on the disposing path, so repeated Dispose calls return at the first check.
            disposed = true;
        }

        public event EventHandler PlayingStarted
        {
            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                lock (playingStartedLock)
                {
                    playingStartedHandler += value;
                }
            }

            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                lock (playingStartedLock)
                {
                    playingStartedHandler -= value;
                }
            }
        }

        public event EventHandler PlayingStopped
        {
            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                lock (playingStoppedLock)
                {
                    playingStoppedHandler += value;
                }
            }

            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                lock (playingStoppedLock)
                {
                    playingStoppedHandler -= value;
                }
            }
        }

        public event EventHandler PlayingCompleted
        {
            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                lock (playingCompletedLock)
                {
                    playingCompletedHandler += value;
                }
            }

            [System.Runtime.CompilerServices.MethodImpl
                (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                lock (playingCompletedLock)
                {
                    playingCompletedHandler -= value;
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPlayingStarted(EventArgs args)
        {
            lock (playingStartedLock)
            {
                // The handler runs while the lock is held, so adding or removing a PlayingStarted
                // handler from another thread waits until the invocation ends.
                playingStartedHandler?.Invoke(this, args);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPlayingStopped(EventArgs args)
        {
            lock (playingStoppedLock)
            {
                // Invoked under playingStoppedLock, which serializes it with subscription changes
                // to PlayingStopped.
                playingStoppedHandler?.Invoke(this, args);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl
            (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPlayingCompleted(EventArgs args)
        {
            lock (playingCompletedLock)
            {
                // Invoked under playingCompletedLock, which serializes it with subscription
                // changes to PlayingCompleted.
                playingCompletedHandler?.Invoke(this, args);
            }
        }
    }
}
