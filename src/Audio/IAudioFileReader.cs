/*
 * Contract for loading an audio file into AudioFileData at a requested sample rate.
 */
namespace StageMaster.Audio;

public interface IAudioFileReader
{
    AudioFileData Read(string path, double targetSampleRate);
}
