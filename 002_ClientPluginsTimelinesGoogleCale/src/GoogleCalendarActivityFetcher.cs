/*
 * Supplies activities for a Google Calendar timeline by asking the importer for one day of events
 * at a time and streaming them out. Each day's bounds are shifted by the global day-start setting.
 * Factories passed to the importer create groups and activities tied to this timeline.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The cast throws InvalidCastException if a timeline of another type is passed.
            var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
            var dayStartShift = _globalAppSettings.GetDayStartShift();
            // The end day is exclusive, so startDate 10 and endDate 12 fetch days 10 and 11, and
            // equal values yield nothing.
            for (var day = startDate; day < endDate; day++)
            {
                var events = _googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey,
                    () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow,
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift));

                // Sorting happens within each day only, so days still come in ascending order.
                foreach (var item in events.OrderByDescending(a => a.EndTime))
                {
                    yield return item;
                }
            }
        }
    }
}
