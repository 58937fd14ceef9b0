namespace Welsavio.Windows.Shell;

using System.Windows;
using Welsavio.Core.Notifications;
using Welsavio.Core.Pet;
using Welsavio.Windows.Platform;
using Welsavio.Windows.Shell.Pet;

/// <summary>
/// The page's notifications, each sent where NotificationRouting decides: the pet's bubble, the
/// system, or nowhere. Created before the windows it routes to, so those are bound afterwards.
/// </summary>
internal sealed class NotificationRouter : INotificationSink
{
    private readonly ISystemNotifications _system;
    private MainWindow? _main;
    private DesktopPetController? _pet;
    private RecorderSurfaces? _surfaces;

    public NotificationRouter(ISystemNotifications system)
    {
        _system = system;
    }

    public void Bind(MainWindow main, DesktopPetController pet, RecorderSurfaces surfaces)
    {
        _main = main;
        _pet = pet;
        _surfaces = surfaces;
    }

    public void Post(DesktopNotification notification)
    {
        // Looking at the main window: visible, active and not minimised.
        var looking = _main is { IsVisible: true, IsActive: true } main && main.WindowState != WindowState.Minimized;
        // Before Bind, no pet is showing and the main window reads as not looked at.
        switch (NotificationRouting.Decide(_pet?.IsShowing == true, looking))
        {
            case NotificationRoute.PetBubble:
                var id = notification.Id;
                // The null-forgiving _pet relies on Decide choosing PetBubble only when the pet
                // was reported showing.
                _pet!.ShowBubble(id, PetState.Waving, new PetBubbleMessage(
                    title: notification.Title,
                    detail: notification.Body.Length > 0 ? notification.Body : null,
                    action: new PetBubbleAction(notification.ActionTitle, PetBubbleGlyph.Open, () =>
                    {
                        // The bubble is dismissed before the page opens; if no main window is
                        // bound, the click only dismisses.
                        _pet.DismissBubble(id);
                        _main?.OpenPath(notification.Path);
                    }),
                    onDismissed: () => _pet.DismissBubble(id),
                    lifetime: null,
                    shownAt: DateTimeOffset.UtcNow,
                    kicker: notification.Kicker));
                break;
            case NotificationRoute.System:
                _system.Show(notification);
                break;
        }
    }

    public void Withdraw(IReadOnlyList<string> ids)
    {
        // The route taken for each id is not recorded, so every id is withdrawn from both the
        // system and the pet.
        _system.Withdraw(ids);
        foreach (var id in ids)
        {
            _pet?.DismissBubble(id);
        }
    }

    /// <summary>
    /// Before Bind this does nothing.
    /// </summary>
    public void SetMeetingPrompts(bool reminder, bool detection) => _surfaces?.ApplyMeetingPrompts(reminder, detection);
}
