/*
 * Loads Google Calendar activities for the day view one timeline at a time, and reports each
 * timeline through the completion callback as soon as it is done. The work runs inside a delegate
 * handed to ThreadHelper.QueueUserWorkItem. Each timeline is cast to GoogleCalendarTimeline so
 * that its key and chosen calendars can go to GoogleCalendarImporter.GetEvents, with groups and
 * activities made by the timeline entity factory.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;

        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    // Only the keys are read, and the timestamp values are ignored. A failure on
                    // one timeline is reported for that timeline alone, and the loop moves on to
                    // the next.
                    foreach (Timeline item in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Each success calls onLoadComplete with a single-entry dictionary, no
                            // folders and a null exception. A timeline that is not a
                            // GoogleCalendarTimeline throws at the cast and ends up in the catch
                            // below.
                            onLoadComplete(new Timeline[1] { item }.ToDictionary((Timeline timeline) => timeline, (Timeline timeline) => new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)item).TimelineKey, () => timelineEntityFactory.Create<Group>(item), () => timelineEntityFactory.Create<Activity>(item), ((GoogleCalendarTimeline)item).CalendarsToShow, fromLocalTime, toLocalTime), new Finkit.ManicTime.Plugins.Folders.Folder[0], (object?)null)), null);
                        }
                        catch (Exception ex)
                        {
                            // The failed timeline maps to a null result, passed with its
                            // exception.
                            onLoadComplete(new Timeline[1] { item }.ToDictionary((Timeline timeline) => timeline, (Timeline timeline) => (DayViewLoadResult?)null), ex);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached when something outside the per-timeline try throws, such as
                    // onLoadComplete inside the catch above. Every timeline then maps to null,
                    // including ones already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary((Timeline timeline) => timeline, (Timeline timeline) => (DayViewLoadResult?)null), exception);
                }
            });
        }
    }
}
