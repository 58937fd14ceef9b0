/*
 * Converts the mixed WAV recording in a directory into an AAC file with a fixed name in the same
 * directory, using Media Foundation, and returns that name with its MIME type.
 */
namespace Welsavio.Windows.Recording;

using System.IO;
using Welsavio.Core.Recording;
using NAudio.MediaFoundation;
using NAudio.Wave;

/// Encodes the mixed recording as AAC in an MP4 container beside it.
internal sealed class AacEncoder : IPlayableEncoder
{
    private const string FileName = "conversation.m4a";
    private const int Bitrate = 96000;

    public PlayableFile Encode(string directory, string mixedWavFile)
    {
        MediaFoundationApi.Startup();
        var output = Path.Combine(directory, FileName);
        using (var reader = new WaveFileReader(Path.Combine(directory, mixedWavFile)))
        {
            MediaFoundationEncoder.EncodeToAac(reader, output, Bitrate);
        }

        // Output that is missing or empty counts as a failure and raises IOException instead of
        // returning a playable file.
        if (!File.Exists(output) || new FileInfo(output).Length == 0)
        {
            throw new IOException("The AAC encoder produced no output.");
        }

        return new PlayableFile(FileName, "audio/mp4");
    }
}
