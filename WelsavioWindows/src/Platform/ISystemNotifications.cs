using Welsavio.Core.Notifications;

namespace Welsavio.Windows.Platform;

/// <summary>The operating system's own notifications: the router's System route.</summary>
internal interface ISystemNotifications
{
    /// <summary>Raised on the UI thread with the clicked notification's app path.</summary>
    event Action<string>? Clicked;

    void Show(DesktopNotification notification);

    void Withdraw(IReadOnlyList<string> ids);
}
