// Stand-in of the host's timeline plug-in API: timelines and their types, activities and groups,
// the registries a plug-in fills, and the fetchers and loaders the host asks. Not the host's code.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class DisplayDescriptionWithTemporalImage(string name, string description)
    {
        public string Name { get; } = name;
        public string Description { get; } = description;
    }

    public enum TimelineRetentionGroupingPolicy
    {
        Activities
    }

    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(PluginSpec spec, string name, Func<string> getDisplayName)
        {
            Name = name;
            this.getDisplayName = getDisplayName;
        }

        public TimelineType(DisplayDescriptionWithTemporalImage description, TimelineRetentionGroupingPolicy policy, Func<Timeline> getNewTimelineInstance)
        {
            getDisplayName = () => description.Name;
            GetNewTimelineInstance = getNewTimelineInstance;
        }

        public string Name { get; }

        public bool AllowMultipleInstances { get; private set; }

        /// <summary>Creates a timeline of this type, where the type was built with that function.</summary>
        public Func<Timeline> GetNewTimelineInstance { get; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    /// <summary>A timeline keeps its settings in its Properties bag.</summary>
    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        private string displayName;

        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey
        {
            get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
            set => Properties[nameof(TimelineKey)] = value;
        }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        public T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) ? PropertyValue.As<T>(value) : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string sourceTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string sourceTypeName, Func<Activity> createActivity);
    }

    public interface ITimelineFactory
    {
        Timeline Create(string sourceTypeName, string timelineTypeName);
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    public interface ITimelineEntityFactory
    {
        /// <summary>A new group or activity for the timeline.</summary>
        T Create<T>(Timeline timeline) where T : class;
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Holds no translations: every key stands for itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    /// <summary>
    /// The host's registries: timeline types and their factories, entity factories and source types,
    /// kept as registered and handed back by name.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory, Client.ActivityTimelines.ISourceTypeRegistry
    {
        private readonly ConcurrentDictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<Activity>> activityFactories = new();
        private readonly ConcurrentDictionary<string, IActivityFetcher> fetchers = new();
        private readonly ConcurrentDictionary<string, IDayViewLoader> loaders = new();
        private readonly ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> wizards = new();
        private int lastGroupId;

        public List<TimelineType> TimelineTypes { get; } = [];
        public List<global::Finkit.ManicTime.Activities.SourceType> SourceTypes { get; } = [];

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);
        public void RegisterTimelineFactory(string sourceTypeName, Func<Timeline> createTimeline) => timelineFactories[sourceTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string sourceTypeName, Func<Activity> createActivity) => activityFactories[sourceTypeName] = createActivity;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) => wizards[sourceTypeName] = createViewModel;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => fetchers[sourceTypeName] = fetcher;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => loaders[sourceTypeName] = loader;
        public void RegisterSourceType(global::Finkit.ManicTime.Activities.SourceType sourceType) => SourceTypes.Add(sourceType);

        public IActivityFetcher GetActivityFetcher(string sourceTypeName) => fetchers.GetValueOrDefault(sourceTypeName);
        public IDayViewLoader GetDayViewLoader(string sourceTypeName) => loaders.GetValueOrDefault(sourceTypeName);

        public Timeline Create(string sourceTypeName, string timelineTypeName) =>
            timelineFactories.TryGetValue(sourceTypeName, out var create)
                ? create()
                : throw new InvalidOperationException($"No timeline factory is registered for '{sourceTypeName}'.");

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return new Group { GroupId = Interlocked.Increment(ref lastGroupId) } as T;
            if (typeof(T) == typeof(Activity) && activityFactories.TryGetValue(timeline.TypeName, out var create))
                return create() as T;
            throw new InvalidOperationException($"No {typeof(T).Name} factory is registered for '{timeline.TypeName}'.");
        }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public int GroupId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Activities
{
    /// <summary>A kind of timeline source that the user can add.</summary>
    public class SourceType(string name, Func<string> getDisplayName, int order = 0)
    {
        public string Name { get; } = name;
        public string DisplayName => getDisplayName();
        public int Order { get; } = order;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ISourceTypeRegistry
    {
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterSourceType(global::Finkit.ManicTime.Activities.SourceType sourceType);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        None
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines to the host's store; this stand-in has none, so saving only gives a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp++;
            ApplicationLog.WriteInfo("Saved timeline '{0}'", timeline.DisplayName);
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        /// <summary>The text of the details pane: the description, or the name where there is none.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : description;

        /// <summary>The tooltip: the name, and the description below it where there is one.</summary>
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;
    }
}
