/*
 * Data for one due meeting reminder, produced by UpcomingMeetingWatcher.Tick.
 */
namespace Welsavio.Core.Meetings;
public sealed record UpcomingMeetingReminder(string EventId, string Title, DateTimeOffset StartAt, DateTimeOffset? EndAt, Uri JoinUrl, CalendarEvent Event);
