namespace Welsavio.Core.Bridge;

public interface IInputLevelMeter
{
    void Start();
    void Stop();
    /// <summary>
    /// Picks up a capture device list change.
    /// </summary>
    void Reopen();
}
