/*
 * Turns calendar items from an Exchange account into ManicTime activities. GetEvents picks the
 * connection. Stored user name and password go through the legacy Exchange web service, and every
 * item lands in one "All" group. Otherwise an Office 365 access token fetches the chosen calendars
 * and the account time zone, and each calendar is mapped into its own group. Both mappers get a
 * fetch range moved by resource offsets. They keep all-day items only when they start at the
 * shifted from time, and they stretch those over the whole window.
 */
using Exchange365WS;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Legacy credentials win over an access token: when both the password and user name
        /// properties exist, the token is never read. The from and to values go to the mappers
        /// unchanged, and only the fetch range is moved by the resource offsets.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue(Constants.Exchange365PropertyPassword, out var passwordObject)
                && timeline.Properties.TryGetValue(Constants.Exchange365PropertyUserName, out var usernameObject))
            {
#pragma warning disable CS0618 // Type or member is obsolete
                // The stored password passes through decryptPassword just for this call, and the
                // obsolete-API warning is silenced only around it.
                var calendarItems = ExchangeCalendarService.GetCalendarItems(
                    (string)usernameObject,
                    decryptPassword((string)passwordObject),
                    from.AddDays(ResourceConstants.GetDouble(0)),
                    to.AddDays(ResourceConstants.GetDouble(1)));
#pragma warning restore CS0618 // Type or member is obsolete

                return GetEventsInternal(
                    getNewActivity,
                    getNewGroup,
                    calendarItems.ToArray(),
                    from,
                    to,
                    dayStartShift);
            }
            if (timeline.AccessToken is not null)
            {
                // The calendar fetch starts before the time zone request so both can run at once.
                // Each is then waited on with .Result, which blocks the calling thread and
                // surfaces a failure as an AggregateException.
                var task = office365CalenderService
                    .GetSelectedCalendarsWithItems(from.AddDays(ResourceConstants.GetDouble(0)), to.AddDays(ResourceConstants.GetDouble(1)),
                        timeline)
                    .ToArrayAsync()
                    .AsTask();
                var timezoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;
                var calendars = task.Result;
                // When no calendars are selected, every returned calendar is shown under the same
                // default group instead of its own name and color.
                var noCalendarSelected = timeline.SelectedCalendars.IsNullOrEmpty();
                return GetEventsInternal(getNewActivity, getNewGroup, calendars, from, to, dayStartShift, timezoneSetting, noCalendarSelected);
            }
            // Reached when the timeline has neither both credential properties nor an access
            // token.
            throw new Exception("Unknown connection type invalid times");
        }

        /// <summary>
        /// Office 365 mapper. Item times are read in the account's time zone, so an unknown time
        /// zone id makes FindSystemTimeZoneById throw before any item is looked at.
        /// </summary>
        private static Activity[] GetEventsInternal(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendars, DateTime @from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timezoneSetting, bool noCalendarSelected)
        {
            var resultList = new List<Activity>();
            var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);
            foreach (var calendarWithItems in calendars)
            {
                // getNewGroup runs once per calendar, so each calendar gets its own Group object
                // even when all of them carry the default name.
                var group = noCalendarSelected
                    ? getNewGroup().UpdateForDefaultCalendar()
                    : getNewGroup().UpdateForCalendar(calendarWithItems.Calendar.Name, calendarWithItems.Calendar.Color);
                var items = calendarWithItems.Items;
                for (var i = 0; i < items.Length; i++)
                {
                    var calendarItem = items[i];
                    // An all-day item is kept only when its start equals from shifted by
                    // dayStartShift, so any query whose shifted start differs leaves it out.
                    if(calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime) continue;

                    // GetTimes is given the shifted window. A null result drops a timed item,
                    // while all-day items ignore the result.
                    var times = CalendarItemService.GetTimes(calendarItem, timezoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                    if(!calendarItem.IsAllDay && times == null) continue;
                    
                    var activity = getNewActivity();
                    activity.SourceId = calendarItem.Id;
                    // For example, subject "Standup", location "Room 1" and categories Work and
                    // Team give "Standup (Location: Room 1) (Category: Work, Team)". An empty
                    // location or category list adds nothing.
                    activity.DisplayName = calendarItem.Subject
                                           + (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" :  " (Location: " + calendarItem.Location.DisplayName + ")")
                                           + (calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? " (Category: " + string.Join(", ", calendarItem.Categories) + ")" : "");
                    var description = calendarItem.Subject;
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                    // All-day items span the whole requested window and are marked inactive,
                    // taking no times from the item itself.
                    if (calendarItem.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                        activity.Group = group;
                        resultList.Add(activity);
                        continue;
                    }
                    activity.StartTime = times.StartTime;
                    activity.EndTime = times.EndTime;
                    activity.Group = group;
                    resultList.Add(activity);
                }
            }
            return resultList.ToArray();
        }

        #region Helpers

        /// <summary>
        /// Default group: display name, key and source id all come from the same resource string,
        /// and the color comes from three resource byte values.
        /// </summary>
        private static Group UpdateForDefaultCalendar(this Group g)
        {
            g.DisplayName = ResourceStrings.GetString(11754);
            g.DisplayKey = g.DisplayName;
            g.SourceId = ResourceStrings.GetString(11754);
            g.Color = ColorHelper.RgbValuesToColor((byte)ResourceConstants.GetInt(4), (byte)ResourceConstants.GetInt(5), (byte)ResourceConstants.GetInt(6));
            return g;
        }

        /// <summary>
        /// Group named after the calendar, with SourceId set to the name, so two calendars with the
        /// same name share a source id. A null color falls back to the default group color.
        /// </summary>
        private static Group UpdateForCalendar(this Group g, string name, string color)
        {
            g.DisplayName = name;
            g.DisplayKey = g.DisplayName;
            g.Color = color == null ? ColorHelper.RgbValuesToColor((byte)ResourceConstants.GetInt(4), (byte)ResourceConstants.GetInt(5), (byte)ResourceConstants.GetInt(6)) : ColorHelper.ToRgb(color);
            g.SourceId = name;
            return g;
        }

        /// <summary>
        /// Legacy mapper: every item goes into one group whose name and source id are "All". Item
        /// times are turned to local time with ToLocalTime before any comparison.
        /// </summary>
        private static Activity[] GetEventsInternal(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.DisplayName = "All";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor((byte)ResourceConstants.GetInt(4), (byte)ResourceConstants.GetInt(5), (byte)ResourceConstants.GetInt(6));
            group.SourceId = "All";
            var resultList = new List<Activity>();
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item.IsAllDayEvent)
                {
                    // Same all-day rule as the Office 365 path, but the comparison uses the item
                    // start in local time.
                    if (from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime()) continue;
                }
                // A timed item from the widened fetch that lies wholly outside [from, to] is left out.
                else if (item.End.ToLocalTime() <= from || item.Start.ToLocalTime() >= to) continue;

                var newActivity = getNewActivity();
                newActivity.SourceId = item.ItemId.Id;
                newActivity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location) ? "" : " (Location: " + item.Location + ")") +
                                          (item.Categories == null || item.Categories.Length == 0
                                              ? ""
                                              : " (Category: " + string.Join(", ", item.Categories) + ")");
                var description = item.Subject;
                newActivity.DetailsDescription = newActivity.DisplayName.GetPluginDetailsDescription(description);
                newActivity.TooltipDescription = newActivity.DisplayName.GetPluginTooltipDescription(description);

                if (item.IsAllDayEvent)
                {
                    newActivity.StartTime = from;
                    newActivity.EndTime = to;
                    newActivity.IsActive = false;
                    newActivity.Group = group;
                    resultList.Add(newActivity);
                    continue;
                }
                // Timed items are clipped to the window: with from 09:00, to 17:00 and an item
                // from 08:00 to 10:00, the activity runs from 09:00 to 10:00.
                newActivity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                newActivity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                newActivity.Group = group;
                resultList.Add(newActivity);
            }

            return resultList.ToArray();
        }

        #endregion
    }
}
