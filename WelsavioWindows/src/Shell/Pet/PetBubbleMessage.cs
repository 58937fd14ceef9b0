using System.Windows.Media;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>What one speech bubble says: kicker, title and detail, an optional action, and how
/// long it stays before it dismisses itself.</summary>
internal sealed class PetBubbleMessage
{
    /// <param name="lifetime">The countdown; null keeps the bubble until dismissed.</param>
    /// <param name="progressEnds">Overrides the lifetime as the countdown's end.</param>
    public PetBubbleMessage(
        string title,
        string? detail,
        PetBubbleAction? action,
        Action onDismissed,
        TimeSpan? lifetime,
        DateTimeOffset shownAt,
        ImageSource? icon = null,
        DateTimeOffset? progressEnds = null,
        string kicker = "Welsavio")
    {
        Title = title;
        Detail = detail;
        Action = action;
        OnDismiss = onDismissed;
        AutoDismiss = lifetime;
        ShownAt = shownAt;
        KickerIcon = icon;
        ProgressEndsAt = progressEnds;
        Kicker = kicker;
    }

    public string Title { get; }
    public string? Detail { get; }
    public PetBubbleAction? Action { get; }
    public Action OnDismiss { get; }
    public TimeSpan? AutoDismiss { get; }
    public DateTimeOffset ShownAt { get; }
    public ImageSource? KickerIcon { get; }
    public DateTimeOffset? ProgressEndsAt { get; }
    public string Kicker { get; }
}
