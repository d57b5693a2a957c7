/*
 * Timeline subclass that stores its settings, the chosen calendars and a category flag, in the
 * base Properties dictionary under the property names.
 */
using System.Collections.Concurrent;
using System.Xml.Serialization;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // On the first read with nothing stored, an empty list is created and stored through
            // the setter. The caller gets that same reference, so adding to the returned list
            // changes the stored settings.
            var outlookCalendars = this.GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
            if (outlookCalendars == null)
            {
                outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
            }

            return outlookCalendars;
        }
        set => Properties[nameof(OutlookCalendars)] = value;
    }

    public bool UseCategories
    {
        // A missing or null entry reads as false.
        get => this.GetPropertyValueOrDefault<bool?>("UseCategories") ?? false;
        set => Properties[nameof(UseCategories)] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
