/*
 * Contract for playing a regular sound and an error sound, each returning a bool.
 */
namespace teltaRia.Core.Data
{
    public interface IAudio
    {
        bool PlayAudio();
        bool PlayAudioError();
    }
}
