/*
 * A calendar timeline whose settings live in the base class's Properties collection rather than in
 * fields. Each property writes under its own nameof key and reads back through
 * GetPropertyValueOrDefault with the same key and type. Renaming a property therefore changes the
 * key its value is stored under.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(nameof(Color));
            set => Properties[nameof(Color)] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => Properties[nameof(AccessToken)] = value;
        }

        /// <summary>
        /// The token cache is kept as an int array. SerializedTokenCacheFormat beside it records
        /// which serialization format the content uses.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => Properties[nameof(SerializedTokenCache)] = value;
        }

        /// <summary>
        /// Kept as a string rather than a DateTime, so whoever writes and reads it must agree on
        /// the text format.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
            set => Properties[nameof(ValidUntilUtc)] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
            set => Properties[nameof(SerializedTokenCacheFormat)] = value;
        }

        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
            set => Properties[nameof(ExchangeCalendarId)] = value;
        }

        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
            set => Properties[nameof(SelectedCalendars)] = value;
        }

        /// <summary>
        /// Adds no behaviour of its own and passes every argument straight to the base Timeline
        /// constructor.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(
                timelineType: timelineType,
                typeName: typeName,
                genericTypeName: genericTypeName,
                getDefaultDisplayName: getDefaultDisplayName)
        {
        }
    }
}
