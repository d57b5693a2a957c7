using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Keeps the answer for one window (its process and title): asking about another window clears it.
/// Jump-list misses are counted for the window, and once they pass the limit a miss may be kept too.
/// </summary>
public class RecentFileCache
{
    private const int MaxJumpListFileRetries = 3;

    private (int? ProcessId, string WindowTitle) window;
    private DocumentInfo document;
    private int jumpListFileRetries;

    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        var asked = (application.ProcessId, application.WindowTitle);
        if (window == asked)
            return document;

        window = asked;
        document = null;
        jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
    {
        window = (application.ProcessId, application.WindowTitle);
        document = documentInfo;
    }

    /// <summary>Counts one more miss when asked to, and tells whether the misses passed the limit.</summary>
    public bool CheckJumpListFileRetryExceeded(bool countMiss)
    {
        if (countMiss)
            jumpListFileRetries++;
        return jumpListFileRetries > MaxJumpListFileRetries;
    }
}
