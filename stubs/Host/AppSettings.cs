// Stand-in of the host's application settings and day arithmetic. Settings are kept in memory,
// changed by the example host's "set" command, and handed out as snapshots. Not the host's code.
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared.Time;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The setting's value, or the type's default when it is not set.</summary>
        T Get<T>(string name);

        string DataDir();

        DayStartShift GetDayStartShift();
    }

    public class AppSetting<T>(T value)
    {
        public T Value { get; } = value;
    }

    public class GlobalAppSettings(string dataDir) : IObservable<IGlobalAppSettingsSnapshot>
    {
        private readonly ConcurrentDictionary<string, object> values = new();
        private readonly List<IObserver<IGlobalAppSettingsSnapshot>> observers = [];

        public AppSetting<DayStartShift?> DayStartShift =>
            new(GetSnapshot().Get<TimeSpan?>(nameof(DayStartShift)) is { } shift ? new DayStartShift(shift) : null);

        public IGlobalAppSettingsSnapshot GetSnapshot(object scope = null, bool refresh = false) =>
            new Snapshot(new Dictionary<string, object>(values), dataDir);

        public DayStartShift GetDayStartShift() => GetSnapshot().GetDayStartShift();

        /// <summary>Changes a setting and hands every subscriber the new snapshot.</summary>
        public void Set(string name, object value)
        {
            values[name] = value;
            IObserver<IGlobalAppSettingsSnapshot>[] current;
            lock (observers)
                current = observers.ToArray();
            foreach (var observer in current)
                observer.OnNext(GetSnapshot());
        }

        public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer)
        {
            lock (observers)
                observers.Add(observer);
            return new Unsubscriber(() =>
            {
                lock (observers)
                    observers.Remove(observer);
            });
        }

        private class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private class Snapshot(Dictionary<string, object> values, string dataDir) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string name) => values.TryGetValue(name, out var value) ? PropertyValue.As<T>(value) : default;

            public string DataDir() => dataDir;

            public DayStartShift GetDayStartShift() =>
                Get<TimeSpan?>(nameof(DayStartShift)) is { } shift ? new DayStartShift(shift) : Time.DayStartShift.Default;
        }
    }

    /// <summary>Settings and timeline properties hold plain values, or JSON arrays and objects as read.</summary>
    public static class PropertyValue
    {
        public static T As<T>(object value) => value switch
        {
            T typed => typed,
            null => default,
            _ => (value as JToken ?? JToken.FromObject(value)).ToObject<T>()
        };

        /// <summary>Copies a JSON object's values into the properties: plain values as they are, the rest as JSON.</summary>
        public static void CopyJson(string json, IDictionary<string, object> properties)
        {
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            foreach (var property in JObject.Load(reader).Properties())
                properties[property.Name] = property.Value is JValue plain ? plain.Value : property.Value;
        }
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>The time of day at which the user's day begins.</summary>
    public readonly struct DayStartShift(TimeSpan offset)
    {
        public static readonly DayStartShift Default = new(TimeSpan.Zero);

        public static implicit operator TimeSpan(DayStartShift shift) => shift.Offset;

        private TimeSpan Offset { get; } = offset;
    }

    /// <summary>A local time as whole minutes since Origin.</summary>
    public readonly struct Minute(int value)
    {
        public static readonly DateTime Origin = new(1900, 1, 1);

        public DateTime ToDateTime() => Origin.AddMinutes(value);
    }

    /// <summary>A local day as whole days since Minute.Origin.</summary>
    public readonly struct DayKey(int day)
    {
        private int Day { get; } = day;

        public static DayKey FromMinute(int minute) => new((int)Math.Floor(minute / 1440.0));

        public static bool operator >=(DayKey a, DayKey b) => a.Day >= b.Day;

        public static bool operator <=(DayKey a, DayKey b) => a.Day <= b.Day;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.Time;

    public static class DayStartShiftAppSettingsExtensions
    {
        /// <summary>The day a moment belongs to when days begin at the shift: 03:00 with a 04:00 shift belongs to the day before.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The moment moved back by the shift, so that a shifted day begins at midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    public static class WindowsDayStartShiftHelper
    {
        /// <summary>Where a day number's day begins in local time (days counted from Minute.Origin).</summary>
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => Minute.Origin.AddDays(day) + dayStartShift;

        /// <summary>Where a day number's day ends: where the next one begins.</summary>
        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The day of a time that is not shifted by the day start, such as an all-day item's start.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}
