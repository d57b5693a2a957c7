namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
  public partial class AddGoogleCalendarTimelineViewModel
  {
    /// <summary>
    /// The source type that new timelines are created and registered under; it also keys the page's
    /// translated name.
    /// </summary>
    private const string TimelineName = GoogleCalendarPlugin.SourceTypeName;

    private const string CalendarTimelineType = GoogleCalendarPlugin.TimelineTypeName;
  }
}
