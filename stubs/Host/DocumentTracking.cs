// Stand-in of the host's document and status tracking API: the host asks every document retriever
// about the active window and every status provider about the active process. Not the host's code.
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None,
        CacheByWindowTitle,
        CacheByApplicationAndWindowTitle,
        OneDocumentForAllWindows,
        UntilApplicationExits
    }

    /// <summary>How the host caches a retriever's answers, and where it stands among the retrievers (lower first).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        Constants.ApplicationStatus? GetApplicationStatus(Finkit.ManicTime.Shared.Interfaces.ActiveProcess process, nint windowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>
    /// Asks CheckForProcess, then GetDocumentInfo. Like the host, it logs a retriever's failure and
    /// answers none, so one failing retriever does not stop the others.
    /// </summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            try
            {
                return CheckForProcess(application) ? GetDocumentInfo(application) : null;
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Constants
{
    public enum ApplicationStatus
    {
        PublicMode,
        PrivateMode
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatusPriority
    {
        Low,
        Normal,
        High
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}

namespace Finkit.ManicTime.Shared.Interfaces
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>The document types the host knows by name.</summary>
    public static class DocumentType
    {
        public const string Url = "Url";
        public const string File = "File";
    }
}
