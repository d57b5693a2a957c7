namespace ClientPlugins.Timelines.GoogleCalendar.Wizard._ux._i_18
{
  /// <summary>
  /// Translation keys of the wizard page.
  /// </summary>
  internal static class LocId
  {
    public const string DefaultNameGoogleCalendar = "NewTimeline.GoogleCalendar.DefaultTimelineName";
    public const string NoCalendarsSelected = "NewTimeline.GoogleCalendar.NoCalendarsSelected";
  }
}
