/*
 * Holds the name and identifier of one Outlook calendar folder.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
   public class OutlookCalendarFolder
   {
      public string Name { get; set; }
      public string Id { get; set; }
   }
}
