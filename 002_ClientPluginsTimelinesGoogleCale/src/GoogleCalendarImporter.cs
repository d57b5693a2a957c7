/*
 * Turns Google Calendar events into ManicTime activities for a requested time range. GetEvents
 * fetches grouped events from GoogleCalendarService and builds one Group per event group and one
 * Activity per kept event. All the activities come back flattened into a single array, each
 * pointing at its group.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;

        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // Result blocks the caller until the fetch completes, and a failed fetch surfaces here
            // as an exception wrapped in AggregateException.
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(delegate(CalendarEventGroup a)
                {
                    // The shift is read once per event group, so every event in that group is
                    // filtered against the same day start.
                    Finkit.ManicTime.Shared.Time.DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                    Group group = createGroup();
                    group.DisplayName = a.Title;
                    group.SourceId = a.Id;
                    group.Color = a.Color;
                    group.DisplayKey = group.DisplayName;
                    // Timed events pass without filtering. All-day events are kept only when they
                    // overlap from..to, after both bounds are moved to their shifted day start.
                    return a.CalendarEvents
                        .Where(e => !e.IsAllDay || (e.EndTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate((TimeSpan)dayStartShift) && e.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate((TimeSpan)dayStartShift)))
                        .Select(delegate(CalendarEvent ev)
                        {
                            Activity activity = createActivity();
                            // GroupId is not assigned in this method, so its value comes from
                            // whatever createGroup returns.
                            activity.SourceId = $"{group.GroupId}-{ev.Id}";
                            // For example, a summary of Standup with location Room 4 gives
                            // "Standup (Room 4)", while a null or empty location gives just
                            // "Standup".
                            activity.DisplayName = $"{ev.Summary}{(string.IsNullOrEmpty(ev.Location) ? "" : $" ({ev.Location})")}";
                            string description = ev.Description;
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                            activity.Group = group;
                            // All-day events stretch across the whole requested range and are
                            // marked inactive.
                            if (ev.IsAllDay)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed events are clipped to the range. For example, with from
                                // 09:00 and to 17:00, an event from 08:00 to 10:00 becomes 09:00
                                // to 10:00.
                                activity.StartTime = (from > ev.StartTime.DateTime) ? from : ev.StartTime.DateTime;
                                activity.EndTime = ((to < ev.EndTime.DateTime) ? to : ev.EndTime.DateTime);
                            }

                            return activity;
                        });
                })
                .ToArray();
        }
    }
}
