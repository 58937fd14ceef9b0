/*
 * Reports the current microphone uses as a read-only list of MicrophoneUse.
 */
namespace Welsavio.Core.Meetings;

public interface IMicrophoneUsage
{
    IReadOnlyList<MicrophoneUse> InUse();
}
