/*
 * Connects the calendar source to the host when the plugin is constructed. It builds one timeline
 * type with translated name and description, falling back to English text, and then registers that
 * type under a single string key. The same key is used for the timeline factory, the blank
 * activity factory, the wizard view model factory, the activity fetcher, the day view loader and
 * the source type entry. Each new timeline instance is bound back to the type that created it.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Activities;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    /// <summary>
    /// Translation key for the source type's display name, looked up each time the name is
    /// requested.
    /// </summary>
    private const string OutlookCalendarPluginDisplayNameTranslation = "ManicTime.Plugin.OutlookCalendar.Name";

    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    /// <summary>
    /// Equal to the source type name, so new timelines carry the same string as both their type
    /// name and generic type name.
    /// </summary>
    public const string TimelineTypeName = SourceTypeName;

    /// <summary>
    /// Creates a fresh, empty activity entity on every call for timelines of this source type.
    /// </summary>
    private static readonly Func<SingleGroupActivity> CreateAda = () => new SingleGroupActivity();

    /// <summary>
    /// A timeline's default display name is taken from its timeline type, not from settings stored
    /// on the timeline.
    /// </summary>
    private static readonly Func<Timeline, string> GetTimelineDefaultDisplayName =
        timeline => timeline.TimelineType.GetDefaultDisplayName();

    /// <summary>
    /// Registers the timeline type, its factories, the wizard, the fetcher and the day view loader
    /// under the source type name when the plugin is constructed.
    /// </summary>
    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // Built once per plugin instance, so every timeline the registered factory creates shares
        // this one type object.
        var timelineType = GetOutlookCalendarTimeline(translator);

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // The method group defers to the getNewTimelineInstance lambda, so each call returns a new
        // OutlookCalendarTimeline.
        timelineTypeRegistry.RegisterTimelineFactory(SourceTypeName, timelineType.GetNewTimelineInstance);
        timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, CreateAda);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName,
            createAddOutlookCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                () => translator.GetTranslation(OutlookCalendarPluginDisplayNameTranslation))
            .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
    }

    private static TimelineType GetOutlookCalendarTimeline(ITranslator translator)
    {
        // Assigned null first because the lambda below captures this local, and C# rejects
        // capturing an unassigned variable. The lambda only runs later, when the variable already
        // holds the finished type.
        TimelineType timelineType = null;
        timelineType = new TimelineType(
            new DisplayDescriptionWithTemporalImage(
                translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.TimelineSourceName") ??
                "Outlook Calendar",
                translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.TimelineSourceDescription") ??
                "Open Outlook Calendar events"),
            TimelineRetentionGroupingPolicy.Activities,
            getNewTimelineInstance: () => new OutlookCalendarTimeline(timelineType,
                SourceTypeName, TimelineTypeName, GetTimelineDefaultDisplayName));

        return timelineType;
    }
}
