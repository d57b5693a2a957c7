// Replacement of the Office 365 calendar client library, whose server can't be had here. It serves
// one mailbox from office365-calendar.json in the plug-in's content folder: its time zone and its
// calendars with their items (times in the mailbox's time zone). A request without an access token
// is refused.
using System.IO;
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365Calendar
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool IsDefault { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    public class CalendarWithItems(Office365Calendar calendar, CalendarItem[] items)
    {
        public Office365Calendar Calendar { get; } = calendar;
        public CalendarItem[] Items { get; } = items;
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public class CalendarItemTimes(DateTime startTime, DateTime endTime)
    {
        public DateTime StartTime { get; } = startTime;
        public DateTime EndTime { get; } = endTime;
    }
}

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi(PluginContext pluginContext)
    {
        public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken) =>
            (await ReadMailbox(accessToken)).Calendars.ToArray<Models.Office365Calendar>();

        /// <summary>The calendar's items that overlap from..to (UTC).</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            var mailbox = await ReadMailbox(accessToken);
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(mailbox.TimeZone);
            foreach (var item in mailbox.Calendars.Where(c => c.Id == calendarId).SelectMany(c => c.Items))
                if (CalendarItemService.GetTimes(item, timeZone, from, to) != null)
                    yield return item;
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            new() { TimeZone = (await ReadMailbox(accessToken)).TimeZone };

        private async Task<Mailbox> ReadMailbox(string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken))
                throw new UnauthorizedAccessException("The calendar request has no access token.");
            return JsonConvert.DeserializeObject<Mailbox>(
                await File.ReadAllTextAsync(Path.Combine(pluginContext.ContentDir, "office365-calendar.json")));
        }

        private class Mailbox
        {
            public string TimeZone { get; set; }
            public List<MailboxCalendar> Calendars { get; set; } = [];
        }

        private class MailboxCalendar : Models.Office365Calendar
        {
            public CalendarItem[] Items { get; set; } = [];
        }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times, read in the mailbox's time zone, as UTC and clipped to from..to; null
        /// when the item lies outside the range.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), timeZone);
            var end = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), timeZone);
            if (end <= from || start >= to)
                return null;
            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }
    }
}
