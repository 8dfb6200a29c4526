/*
 * The surface a host uses to drive a player: validating, loading and unloading a file, playing it
 * for a number of seconds, stopping, resetting the duration, volume, and events for start, stop
 * and completion.
 */
using System;
using System.IO;

namespace AudioPlayerContract
{
    public interface IAudioPlayer : IDisposable
    {
        void LoadAudioFile(FileInfo audioFile);

        void LoadAudioFile(String audioFile);

        void UnloadAudioFile();

        void PlayAudio(Int32 durationInSeconds);

        void StopAudio();

        Boolean IsAudioFileValid(FileInfo audioFile);

        Boolean IsAudioFileValid(String audioFile);

        void ResetPlayDuration();

        Int32 Volume { get; set; }

        event EventHandler PlayingStarted;

        event EventHandler PlayingStopped;

        event EventHandler PlayingCompleted;
    }
}
