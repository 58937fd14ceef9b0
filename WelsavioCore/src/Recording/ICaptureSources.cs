/*
 * Defines two capture sides and an encoder turning a mixed WAV into a PlayableFile.
 */
namespace Welsavio.Core.Recording;

public enum CaptureSide { Microphone, SystemAudio }

public interface IPlayableEncoder
{
    PlayableFile Encode(string directory, string mixedWavFile);
}
