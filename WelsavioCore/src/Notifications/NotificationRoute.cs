namespace Welsavio.Core.Notifications;

/// <summary>Where a notification is shown.</summary>
public enum NotificationRoute
{
    PetBubble,
    /// <summary>
    /// Nothing suppresses the notification.
    /// </summary>
    Nothing,
    System,
}
