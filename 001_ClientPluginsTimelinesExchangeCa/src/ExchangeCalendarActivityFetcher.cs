/*
 * Streams calendar activities for one timeline over a range given in minutes. The range is turned
 * into UTC times, and day keys decide whether any whole day is covered. A group is created for the
 * timeline and handed to the factory's Exchange calendar query. The credentials, calendar service,
 * pe and settings passed at construction are also handed to that query.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE pe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, 
            Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            office365CalendarService = office365CalenderService;
            pe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Because this is an iterator, nothing here runs until the caller enumerates it. The
        /// query's activities are passed through one by one, not collected first.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var group = timelineEntityFactory.Create<Group>(timeline);

            // startDate and endDate are minute values, not dates. They go through Minute to a
            // local DateTime and then to UTC, because the calendar query takes UTC bounds.
            var from = new Minute(startDate).ToDateTime().ToUniversalTime();
            var to = new Minute(endDate).ToDateTime().ToUniversalTime();

            group.Name = "Window title";

            var startDayKey = DayKey.FromMinute(startDate);
            var endDayKey = DayKey.FromMinute(endDate);

            // A range that starts and ends within the same day has equal day keys, so it yields no
            // activities at all.
            if (startDayKey >= endDayKey)
            {
                yield break;
            }

            // When the setting holds no value, DayStartShift.Default is used, so the query always
            // gets a shift.
            DayStartShift dayStartShift = globalAppSettings.DayStartShift.Value.GetValueOrDefault(DayStartShift.Default);

            foreach (var activity in timelineEntityFactory.GetExchangeCalendarActivities(credentials, office365CalendarService, timeline, group, from, to, pe, dayStartShift))
            {
                yield return activity;
            }
        }
    }
}
