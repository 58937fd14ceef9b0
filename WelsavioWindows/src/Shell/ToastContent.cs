using System.Windows.Media;

namespace Welsavio.Windows.Shell;

/// <summary>
/// The content of one rendered toast: icon or glyph, title, subtitle, optional action, lifetime
/// and timing.
/// </summary>
internal sealed record ToastContent(
    ImageSource? Icon, string Glyph, string Title, string Subtitle,
    string? ActionLabel, ImageSource? ActionIcon, string? ActionGlyph,
    TimeSpan Lifetime, DateTimeOffset ShownAt, DateTimeOffset? ProgressEndsAt = null);
