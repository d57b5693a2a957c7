/*
 * Loads calendar activities for several timelines on a worker thread and reports back through one
 * callback. Each timeline gets its own group, and its activities are fetched in full into a
 * DayViewLoadResult with no folders. The callback receives either the complete dictionary or the
 * exception that stopped the load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE pe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            office365CalendarService = office365CalenderService;
            pe = iIpe;
            this.globalAppSettings = globalAppSettings;

        }

        /// <summary>
        /// Returns at once, and onLoadComplete later runs on the worker thread. Only the
        /// dictionary's keys are used; the timestamp values are ignored. Local bounds are converted
        /// to UTC before querying.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(delegate
            {
                // Both arrays hold the same timelines in the same order; the second one only
                // drives the rebuild below.
                var iTimelines = timelinesWithTimestamps.Keys.Select(a => a).ToArray();
                var iTimelines1 = timelinesWithTimestamps.Keys.Select(a => a).ToArray();
                try
                {
                    // ToArray forces each timeline's query to finish inside the try. If any
                    // timeline throws, no partial results are reported; the callback gets only the
                    // exception.
                    var results = iTimelines.ToDictionary(timeline => timeline,
                        timeline =>
                        {
                            var group = timelineEntityFactory.Create<Group>(timeline);
                            // Unlike the fetcher, the day start shift is read through
                            // GetDayStartShift, once for each timeline.
                            var activities = timelineEntityFactory.GetExchangeCalendarActivities(credentials, office365CalendarService, timeline, group, fromLocalTime.ToUniversalTime(), toLocalTime.ToUniversalTime(), pe, globalAppSettings.GetDayStartShift()).ToArray();
                            return new DayViewLoadResult(activities, new Folder[0], null);
                        }
                    );

                    // Holds the same keys mapped to the same results as results.
                    var resultsToDictionary = iTimelines1.ToDictionary(timeline => timeline, timeline => 
                    results[timeline]);
                    onLoadComplete(resultsToDictionary, null);
                }
                catch (Exception ex)
                {
                    // On failure the result dictionary is null, so the callback must check the
                    // exception first.
                    onLoadComplete(null, ex);
                }
            });
        }
    }
}
