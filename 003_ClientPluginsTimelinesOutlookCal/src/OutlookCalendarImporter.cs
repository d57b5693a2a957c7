/*
 * Reads appointments from Outlook through late-bound COM calls made with reflection, and turns
 * those that fall in a time window into Activity objects; it also lists the calendar folders that
 * can be chosen. GetEvents attaches to a running Outlook or starts one, and builds one group per
 * Outlook category. For each requested calendar it then narrows the items to those overlapping the
 * window, walks them with GetFirst/GetNext, and clips each kept appointment to the window.
 * Activities are grouped either by their first category through OutlookGroups or by subject.
 * GetAllCalendarFolders starts Outlook and passes the folder tree to the recursive
 * GetCalendarFolders, which collects folder paths and entry IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using DateTimeHelper = Finkit.ManicTime.Common.DateTimeHelper;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns the activities from all the given calendars in one array. The two factories supply
    /// fresh Group and Activity objects. useCategories chooses between category groups and subject
    /// groups, and dayStartShift is used only to place all-day events.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        // Declared outside the try so the finally block can release whatever Outlook instance was
        // obtained, even if a later call throws.
        object? outlookApplication = null;

        try
        {
            try
            {
                try
                {
                    outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException fnfex)
                {
                    // A FileNotFoundException is absorbed only when its message carries the
                    // class-not-registered HRESULT; it is logged and the same lookup is tried once
                    // more. Any other FileNotFoundException is rethrown.
                    if (!fnfex.Message.Contains("HRESULT: 0x80040154 (REGDB_E_CLASSNOTREG)")) // 0x80040154 (REGDB_E_CLASSNOTREG)
                        throw;

                    ApplicationLog.WriteError(fnfex);

                    outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException cex)
            {
                // If attaching fails with a COMException, from either attempt, the error is logged
                // and a new Outlook instance is created from the ProgID instead.
                ApplicationLog.WriteError(cex);

                var oApp = System.Type.GetTypeFromProgID("Outlook.Application");
                outlookApplication = Activator.CreateInstance(oApp!);
            }

            // The session is used later to open calendars by their id, and the MAPI namespace is
            // used for the categories and the default folder.
            var session = outlookApplication!.GetType().InvokeMember("Session",
                System.Reflection.BindingFlags.GetProperty, null,
                outlookApplication, Array.Empty<object>())!;

            var activities = new List<Activity>();
            var outlookGroups = new OutlookGroups();

            var outlookNamespace = outlookApplication.GetType().InvokeMember("GetNamespace",
                System.Reflection.BindingFlags.InvokeMethod, null,
                outlookApplication, ["MAPI"])!;

            try
            {
                // Category groups are built once and shared by every calendar. If reading the
                // categories throws a COMException, the list stays empty and GetGroup falls back
                // to the calendar's default group for every appointment.
                var categories = (System.Collections.IEnumerable)outlookNamespace.GetType().InvokeMember("Categories",
                    System.Reflection.BindingFlags.GetProperty, null, outlookNamespace, Array.Empty<object>())!;

                foreach (var category in categories)
                {
                    var group = getNewGroup.Invoke();
                    // MapOutlookColorToColor throws ArgumentOutOfRangeException for an index
                    // outside 0 to 25. That is not a COMException, so it is not swallowed by the
                    // catch below and leaves GetEvents.
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color",
                        System.Reflection.BindingFlags.GetProperty, null, category, Array.Empty<object>())!);
                    group.DisplayName = category.GetType().InvokeMember("Name",
                        System.Reflection.BindingFlags.GetProperty, null, category, Array.Empty<object>())!.ToString();
                    // The category name is used as display name, key and source id, so GetGroup
                    // can match it against the text of an appointment's Categories.
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = group.DisplayName;
                    outlookGroups.Add(group);
                }

                Marshal.ReleaseComObject(categories);
            }
            catch (COMException)
            {
            }

            var timeFormat = ResourceStrings.GetString(34104);
            // Keeps items that overlap the window: they start no later than to and end no earlier
            // than from. Both bounds are formatted with the same resource format string.
            var restrictString = "[Start] <= '" + to.ToString(timeFormat) + "' AND [End] >= '" + @from.ToString(timeFormat) + "'";

            foreach (var outlookCalendar in outlookCalendars)
            {
                // A null OutlookCalendarId opens the default folder through GetDefaultFolder(9);
                // otherwise the folder is looked up on the session by its id.
                var calendarFolder = outlookCalendar.OutlookCalendarId == null
                    ? outlookNamespace.GetType().InvokeMember("GetDefaultFolder",
                        System.Reflection.BindingFlags.InvokeMethod, null,
                        outlookNamespace, [9])!
                    : session.GetType().InvokeMember(ResourceStrings.GetString(34079),
                        System.Reflection.BindingFlags.InvokeMethod, null,
                        session, [outlookCalendar.OutlookCalendarId])!;

                var items = calendarFolder.GetType().InvokeMember("Items",
                    System.Reflection.BindingFlags.InvokeMethod, null, calendarFolder, null)!;

                // Each calendar gets its own default group, named and coloured from the
                // OutlookCalendar. SetDefaultGroup replaces the previous calendar's default, so an
                // appointment with no usable category lands in the calendar being read.
                var calendarGroup = getNewGroup.Invoke();
                calendarGroup.Color = outlookCalendar.Color;
                calendarGroup.DisplayName = outlookCalendar.Name;
                calendarGroup.DisplayKey = calendarGroup.DisplayName;
                calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
                outlookGroups.SetDefaultGroup(calendarGroup);

                // The items are sorted and recurrences are included before Restrict runs. The order
                // matters because recurring occurrences are only expanded on a sorted collection
                // with IncludeRecurrences set.
                items.GetType().InvokeMember(ResourceStrings.GetString(34053),
                    System.Reflection.BindingFlags.InvokeMethod, null, items, [ResourceStrings.GetString(34168), false]);
                items.GetType().InvokeMember("IncludeRecurrences",
                    System.Reflection.BindingFlags.SetProperty, null, items, [true]);
                var foundItems = items.GetType().InvokeMember("Restrict",
                    System.Reflection.BindingFlags.InvokeMethod, null, items, [restrictString])!;
                // Takes the first item of the restricted collection; a null result means nothing
                // matched and the loop does not run.
                var appointmentItem = foundItems.GetType().InvokeMember(ResourceStrings.GetString(34160),
                    System.Reflection.BindingFlags.InvokeMethod, null, foundItems, null);

                // Subject groups are keyed by the lower-cased subject and recreated for each
                // calendar. "Standup" and "standup" therefore share one group, named after
                // whichever came first, while the same subject in two calendars yields two groups.
                var subjectGroups = new Dictionary<string, Group>();

                while (appointmentItem != null)
                {
                    var start = (DateTime)appointmentItem.GetType().InvokeMember("Start", 
                        System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!;
                    var end = (DateTime)appointmentItem.GetType().InvokeMember("End",
                        System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!;
                    
                    var allDayEvent = (bool)appointmentItem.GetType().InvokeMember("AllDayEvent",
                        System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!;

                    // Timed items are checked again against the window and must have positive
                    // length. With a window of 09:00 to 17:00, an 08:30–10:00 item passes but a
                    // 10:00–10:00 item does not. All-day items pass when their unshifted start is
                    // on or before the start date of from under the day start shift; their end is
                    // not checked.
                    var isInRange = !allDayEvent && start <= to && end >= from && start < end;
                    var isAllDayInRange = allDayEvent &&
                        DateTimeHelper.FromUnshiftedDateTime(start) <= DayStartShiftAppSettingsExtensions.AsStartDate(from, dayStartShift);
                    if (isInRange || isAllDayInRange)
                    {
                        var subject = appointmentItem.GetType().InvokeMember("Subject",
                            System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!.ToString();

                        var detailsTitle = appointmentItem.GetType().InvokeMember(ResourceStrings.GetString(34212),
                            System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!.ToString();

                        var location = appointmentItem.GetType().InvokeMember("Location",
                            System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!.ToString();

                        var entryId = appointmentItem.GetType().InvokeMember("EntryID",
                            System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!.ToString();

                        var detailsText = appointmentItem.GetType().InvokeMember(ResourceStrings.GetString(34206),
                            System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!.ToString();

                        var activity = getNewActivity.Invoke();
                        activity.SourceId = entryId;
                        // The location is appended in brackets when present, e.g. subject "Review"
                        // at "Room 2" becomes "Review [Room 2]".
                        activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : " [" + location + "]");

                        var appointmentCategories = appointmentItem.GetType().InvokeMember("Categories",
                            System.Reflection.BindingFlags.GetProperty, null, appointmentItem, null)!.ToString();

                        if (useCategories)
                        {
                            // The whole Categories string goes to GetGroup, which uses only its
                            // first entry.
                            activity.Group = outlookGroups.GetGroup(appointmentCategories);
                        }
                        else
                        {
                            var groupName = subject;
                            if (!subjectGroups.ContainsKey(groupName.ToLower()))
                            {
                                var subjectGroup = getNewGroup.Invoke();
                                subjectGroup.DisplayName = groupName;
                                subjectGroup.DisplayKey = subjectGroup.DisplayName;
                                subjectGroup.Color = RandomColorGenerator.GetRandomColor(groupName);
                                subjectGroup.SourceId = groupName;
                                subjectGroups.Add(groupName.ToLower(), subjectGroup);
                            }

                            activity.Group = subjectGroups[groupName.ToLower()];
                        }

                        string description;
                        // With both a title and text, the description is the resource prefix, the
                        // title, a newline and the text. With a title only, it is the prefix and
                        // the title. With text only, it is the text alone, and with neither it is
                        // empty.
                        if (string.IsNullOrEmpty(detailsTitle) && string.IsNullOrEmpty(detailsText))
                            description = "";
                        else if (!string.IsNullOrEmpty(detailsTitle))
                            description = !string.IsNullOrEmpty(detailsText)
                                ? ResourceStrings.GetString(34184) + detailsTitle + Environment.NewLine + detailsText
                                : ResourceStrings.GetString(34184) + detailsTitle;
                        else
                            description = detailsText;

                        activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
                        activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);

                        // All-day events cover the whole window and are marked inactive. Timed
                        // events are clipped to the window: an 08:30–10:00 item in a 09:00–17:00
                        // window becomes 09:00–10:00.
                        if (allDayEvent)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            activity.StartTime = from > start ? from : start;
                            activity.EndTime = to < end ? to : end;
                        }

                        activities.Add(activity);
                    }

                    // Each appointment is released before GetNext moves on, so only one item is
                    // held at a time during the walk.
                    Marshal.ReleaseComObject(appointmentItem);
                    appointmentItem = foundItems.GetType().InvokeMember("GetNext",
                        System.Reflection.BindingFlags.InvokeMethod, null, foundItems, null);
                }

                Marshal.ReleaseComObject(items);
                Marshal.ReleaseComObject(calendarFolder);
            }

            Marshal.ReleaseComObject(outlookNamespace);
            Marshal.ReleaseComObject(session);

            return activities.ToArray();
        }
        finally
        {
            if (outlookApplication != null)
                Marshal.ReleaseComObject(outlookApplication);
        }
    }

    /// <summary>
    /// Creates a new Outlook instance from the ProgID rather than attaching to a running one. It
    /// throws InvalidOperationException with a resource message when the ProgID is not registered,
    /// and returns calendar folders as a flat list whose names are " / "-joined paths.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object? outlookApplication = null;
        List<OutlookCalendarFolder> calendarFolders;
        try
        {
            var oApp = Type.GetTypeFromProgID("Outlook.Application");
            if (oApp == null)
                throw new InvalidOperationException(ResourceStrings.GetString(33606));
            outlookApplication = Activator.CreateInstance(oApp)!;
            var session = outlookApplication.GetType().InvokeMember("Session",
                System.Reflection.BindingFlags.GetProperty, null,
                outlookApplication, Array.Empty<object>())!;
            var folder = session.GetType().InvokeMember("Folders", 
                System.Reflection.BindingFlags.GetProperty, null, session, [])!;
            calendarFolders = [];
            // The walk starts at level 0 with the session's top-level folder collection and an
            // empty path.
            GetCalendarFolders(calendarFolders, "", folder, 0);
            Marshal.ReleaseComObject(session);
            Marshal.ReleaseComObject(folder);
        }
        finally
        {
            if (outlookApplication != null)
                Marshal.ReleaseComObject(outlookApplication);
        }

        return calendarFolders;
    }

    /// <summary>
    /// Walks one Folders collection with GetFirst/GetNext, adding calendar-type folders to list and
    /// recursing into chosen subfolders. Level is the depth of the folders being walked.
    /// </summary>
    private static void GetCalendarFolders(List<OutlookCalendarFolder> list, string path, object? folders,
        int level)
    {
        var folder = folders!.GetType().InvokeMember("GetFirst",
            System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
        while (folder != null)
        {
            try
            {
                var folderType = folder.GetType().InvokeMember("DefaultItemType",
                    System.Reflection.BindingFlags.GetProperty, null, folder, []);
                var name = folder.GetType().InvokeMember("Name",
                        System.Reflection.BindingFlags.GetProperty, null, folder, [])!;
                // Folders whose DefaultItemType is 1 are recorded, named by their path, e.g.
                // "Mailbox / Calendar".
                if (folderType is 1)
                {
                    var entryId = folder.GetType().InvokeMember("EntryID",
                            System.Reflection.BindingFlags.GetProperty, null, folder, [])!;
                    list.Add(new ()
                    {
                        Name = string.IsNullOrEmpty(path) ? name.ToString() : path + " / " + name,
                        Id = entryId.ToString()
                    });
                }

                var subFolders = folder.GetType().InvokeMember("Folders",
                    System.Reflection.BindingFlags.GetProperty, null, folder, []);
                // Levels 0 and 1 are always descended; deeper levels are descended only under
                // folders whose type is 1. For example, "Mailbox / Calendar / Team" is found
                // because Calendar has type 1, but folders below a level-2 mail folder are not
                // visited.
                if (folderType is 1 || level <= 1)
                    GetCalendarFolders(list, string.IsNullOrEmpty(path) ? name.ToString() : path + " / " + name,
                        subFolders, level + 1);
                Marshal.ReleaseComObject(subFolders!);
            }
            catch (Exception ex)
            {
                // An error on one folder is logged and that folder is skipped.
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Releasing and advancing run in finally so that a failing folder still moves the
                // loop to the next sibling.
                Marshal.ReleaseComObject(folder);
                folder = folders.GetType().InvokeMember("GetNext",
                    System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
            }
        }
    }
}
