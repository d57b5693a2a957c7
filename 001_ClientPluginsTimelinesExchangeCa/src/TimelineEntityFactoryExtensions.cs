using System;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class TimelineEntityFactoryExtensions
    {
        /// <summary>
        /// The timeline's meetings from..to: an access token stored on the timeline becomes the
        /// credentials the calendar service uses, then the importer reads the calendar and creates
        /// groups and activities through the entity factory. It makes a group for each calendar, so
        /// the caller's group is not used.
        /// </summary>
        public static Activity[] GetExchangeCalendarActivities(this ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalendarService, Timeline timeline,
            Group group, DateTime from, DateTime to, IPE pe, TimeSpan dayStartShift)
        {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeCalendarTimeline.AccessToken != null)
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

            return ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                from, to, office365CalendarService, pe.Decrypt, dayStartShift);
        }
    }
}
