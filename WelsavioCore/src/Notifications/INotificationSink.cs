/*
 * Posts notifications, withdraws batches by id, and toggles reminder and detection meeting
 * prompts.
 */
namespace Welsavio.Core.Notifications;

/// <summary>Where desktop notifications surface.</summary>
public interface INotificationSink
{
    void Post(DesktopNotification notification);

    void Withdraw(IReadOnlyList<string> ids);

    void SetMeetingPrompts(bool reminder, bool detection);
}
