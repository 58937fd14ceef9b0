using System.Text.Json;
using Welsavio.Core.Bridge;

namespace Welsavio.Core.Screenshot;

/// <summary>
/// Holds the latest captured PNG until the page takes it through <c>consumeScreenshot</c>.
/// </summary>
public sealed class ScreenshotInbox
{
    /// <summary>
    /// Put runs on the UI thread and the bridge handler on the dispatch path, so both go through the lock.
    /// </summary>
    readonly object _lock = new();
    byte[]? _png;

    /// <summary>The envelope telling the page a screenshot is waiting; it carries no data.</summary>
    public static string ReadyMessage { get; } =
        JsonSerializer.Serialize(new { type = BridgeShim.ScreenshotReadyType });

    /// <summary>A newer capture replaces one the page has not taken yet.</summary>
    public void Put(byte[] png)
    {
        lock (_lock) _png = png;
    }

    /// <summary>
    /// The page gets the PNG once, as a data URL, and null when there is none.
    /// </summary>
    public void Register(BridgeDispatcher dispatcher) => dispatcher.Register("consumeScreenshot", _ =>
    {
        byte[]? png;
        lock (_lock) (png, _png) = (_png, null);
        return Task.FromResult<object?>(png is null ? null : "data:image/png;base64," + Convert.ToBase64String(png));
    });
}
