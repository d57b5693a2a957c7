/*
 * Loads Outlook calendar events for the day view inside a queued work item and reports them
 * through onLoadComplete. Each timeline key gets its own callback with a one-entry dictionary, so
 * the caller can receive results piecemeal. The dictionary values are never read. A failure on one
 * timeline is logged and reported as a null result with its exception, and the loop then moves on
 * to the remaining timelines.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Collections.Generic;
using System.Linq;
using System;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.OutlookCalendar
{
   public class OutlookCalendarDayViewLoader : IDayViewLoader
   {
      private readonly ITimelineEntityFactory _timelineEntityFactory;
      private readonly GlobalAppSettings _globalAppSettings;

      public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
      {
         _timelineEntityFactory = timelineEntityFactory;
         _globalAppSettings = globalAppSettings;
      }

      public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
      {
         // BeginLoad only queues this delegate. All loading and every callback happen inside it.
         ThreadHelper.QueueUserWorkItem(() =>
         {
            try
            {
               foreach (var timeline in timelinesWithTimestamps.Keys)
               {
                  try
                  {
                     // A timeline of any other type throws here. The inner catch reports that
                     // error for this timeline only.
                     var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                     // A null exception argument marks success. Unlike the fetcher, the whole
                     // from-to range goes to the importer in one call, and the day-start shift is
                     // read fresh for each timeline.
                     onLoadComplete(new[] { timeline }.ToDictionary(
                         a => a,
                         a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                             outlookCalendarTimeline.OutlookCalendars,
                             outlookCalendarTimeline.UseCategories,
                             () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                             () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                             fromLocalTime,
                             toLocalTime,
                             (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift()),
                             new Folder[0],
                             null)), 
                         null);
                  }
                  catch (Exception e)
                  {
                     ApplicationLog.WriteError(e);
                     // If this callback throws, control falls to the outer catch.
                     onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult) null), e);
                  }
               }
            }
            catch (Exception e)
            {
               // Reached when key enumeration or a callback inside the inner catch fails. Every
               // timeline, including any already reported, is then reported again as null with
               // this error.
               ApplicationLog.WriteError(e);
               onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
            }
         });
      }
   }
}
