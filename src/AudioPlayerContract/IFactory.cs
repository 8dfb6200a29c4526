/*
 * A plug-in's entry point; the tests expect a new player from each call.
 */
namespace AudioPlayerContract
{
    public interface IFactory
    {
        IAudioPlayer CreateAudioPlayer();
    }
}
