/*
 * Wires the Google Calendar source into the host by having one constructor fill the timeline type
 * registry and the source type registry. Every entry is keyed by SourceTypeName, so that string is
 * what links the wizard, fetcher, day view loader and entity factory to the same timelines. The
 * loader and fetcher arrive already built and are only handed over.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Activities;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Both constants hold the same string. The registries below are keyed by SourceTypeName,
        /// while TimelineTypeName is only passed to each new GoogleCalendarTimeline.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";

        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        /// <summary>
        /// The lookup of this key is wrapped in lambdas, so the translation happens when a name is
        /// requested, not at registration.
        /// </summary>
        private const string nameKey = "ManicTime.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// Registers the timeline type, its factories, the wizard, the fetcher and the day view loader
        /// under the source type name when the plugin is constructed.
        /// </summary>
        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // The type is marked as allowing multiple instances, so several Google Calendar
            // timelines can exist side by side.
            var timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(nameKey))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new timeline takes its default display name from the timeline type.
            timelineTypeRegistry.RegisterTimelineFactory(SourceTypeName,
                () => new GoogleCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));
            // Entities for these timelines are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            // The source type goes in last, with its display name and help topic.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(nameKey))
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        }
    }
}
