/*
 * Defines a timeline type that keeps two settings, a group colour as an int and a list of calendar
 * entries as a string array, in the base timeline's Properties store. Each setting is keyed by a
 * looked-up resource string, so its getter and setter share the same key.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            // The getter and setter both use the same key, so a value written here is read back
            // from that same Properties entry.
            get => GetPropertyValueOrDefault<int>( ResourceStrings.Lookup(21735));
            set => Properties[ ResourceStrings.Lookup(21735)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>( ResourceStrings.Lookup(22435));
            set => Properties[ ResourceStrings.Lookup(22435)] = value;
        }

        /// <summary>
        /// All four arguments pass unchanged to the base constructor, which adds no setup of its
        /// own.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string>
            getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
