/*
 * Starts one timed play, then blocks the main thread on a ManualResetEvent until the player
 * reports that playback stopped or completed. Whichever of those two handlers runs first sets the
 * event, and the using block then disposes the player. A failed load, a non-numeric duration or
 * any other exception ends the run with exit code 1, and wrong arguments give exit code 2.
 */
using System;
using System.Threading;
using AudioPlayerContract;
using DSPlayerBasedAudioPlayer;

namespace Example
{
    // The host's part: plays a WAV file for a number of seconds; a line typed on standard input stops it early.
    internal static class Program
    {
        private static Int32 Main(String[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe <file.wav> <seconds>");
                return 2;
            }

            try
            {
                using (IAudioPlayer audioPlayer = Factory.Instance.CreateAudioPlayer())
                {
                    var playbackFinished = new ManualResetEvent(false);

                    Console.WriteLine("IsAudioFileValid: " + audioPlayer.IsAudioFileValid(args[0]));
                    audioPlayer.LoadAudioFile(args[0]);

                    // The handlers are attached before PlayAudio, so the events of this run are
                    // not missed.
                    audioPlayer.PlayingStarted += (sender, e) => Console.WriteLine("PlayingStarted");
                    audioPlayer.PlayingStopped += (sender, e) =>
                    {
                        Console.WriteLine("PlayingStopped");
                        playbackFinished.Set();
                    };
                    audioPlayer.PlayingCompleted += (sender, e) =>
                    {
                        Console.WriteLine("PlayingCompleted");
                        playbackFinished.Set();
                    };

                    // Int32.Parse throws FormatException for a non-numeric second argument, which
                    // the catch below turns into exit code 1.
                    audioPlayer.PlayAudio(Int32.Parse(args[1]));
                    // IsBackground lets the process exit while this thread is still blocked in
                    // ReadLine. A null line, meaning input was closed, does not stop playback.
                    new Thread(() =>
                    {
                        if (Console.ReadLine() != null)
                        {
                            audioPlayer.StopAudio();
                        }
                    }) { IsBackground = true }.Start();

                    playbackFinished.WaitOne();
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetType().FullName + ": " + ex.Message);
                return 1;
            }
        }
    }
}
