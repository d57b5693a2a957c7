using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Looks a file name up in the recent-files jump lists (automatic destinations) of the user's
/// applications. A jump-list file is read again only when it changed since it was last read.
/// </summary>
public class JumpListRecentFileRetriever
{
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new();

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled) => IsEnabled = isEnabled;

    private static string JumpListFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");

    /// <summary>
    /// RecentFilePath is the full path of the newest jump-list entry whose file name is the given one,
    /// or null; WasCached tells that no jump list had changed since it was last read. A jump list's
    /// file name is an application id that is not worked out from the process here, so every
    /// application's list is searched for the process.
    /// </summary>
    public (string RecentFilePath, bool WasCached) GetRecentFilePathDocument(string fileName, int processId)
    {
        var wasCached = true;
        var folder = JumpListFolder;
        foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.automaticDestinations-ms") : [])
        {
            var lastWrite = File.GetLastWriteTimeUtc(file);
            if (jumpLists.TryGetValue(file, out var known) && known.Timestamp == lastWrite)
                continue;

            wasCached = false;
            try
            {
                jumpLists[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), lastWrite);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        var newestEntry = jumpLists.Values
            .SelectMany(j => j.AutomaticDestination.DestListEntries)
            .Where(entry => string.Equals(entry.Path.Split('\\', '/').Last(), fileName, StringComparison.OrdinalIgnoreCase))
            .MaxBy(entry => entry.LastModified);
        return (newestEntry?.Path, wasCached);
    }
}
