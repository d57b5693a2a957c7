/*
 * Holds one calendar's name, integer color and identifier, kept in a timeline's calendar list.
 */
using System.Xml.Serialization;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }

    public string OutlookCalendarId
    {
        get;
        set;
    }
}
