/*
 * Lazily yields Outlook calendar activities for a timeline, one day at a time from endDate back to
 * startDate. For each day it works out the local bounds of that day, shifted by the global
 * day-start shift, and asks OutlookCalendarImporter for the events in that range. It passes
 * factory delegates so that the groups and activities the importer creates belong to this
 * timeline. Within each day, events are yielded with the latest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
   public class OutlookCalendarActivityFetcher : IActivityFetcher
   {
      private readonly ITimelineEntityFactory _timelineEntityFactory;
      private readonly GlobalAppSettings _globalAppSettings;

      public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
      {
         _timelineEntityFactory = timelineEntityFactory;
         _globalAppSettings = globalAppSettings;
      }

      public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
      {
         // Because this is an iterator, this line runs on the first MoveNext, not at the call. The
         // shift is then reused for every day.
         var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

         // Walking downward yields the newest days first: startDate 10 and endDate 12 gives days
         // 12, 11 and 10. If endDate is below startDate, nothing is yielded.
         for (var date = endDate; date >= startDate; date--)
         {
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
            // Both bounds come from the same shift, so each range covers one shifted day, not one
            // calendar midnight-to-midnight day.
            var localStartDateTime = WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan)dayStartShift);
            var localEndDateTime = WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan)dayStartShift);
            var dayStartShiftTimeOfDay = (TimeSpan)dayStartShift;

            var activities = OutlookCalendarImporter.GetEvents(
                outlookCalendarTimeline.OutlookCalendars,
                outlookCalendarTimeline.UseCategories,
                () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                localStartDateTime,
                localEndDateTime,
                dayStartShiftTimeOfDay);

            // This sorts only one day's results, and the loop itself supplies the descending order
            // across days.
            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
               yield return activity;
         }
      }
   }
}
