/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed. The
 * constructor builds one timeline type and uses it in the timeline factory. It then registers the
 * add-timeline view model factory, the activity fetcher, the day view loader and the source type,
 * all under the same source type name. Display names, help and description texts are fetched
 * through the translator only when their lambdas are called, not at registration.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Activities;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;
using static ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarLoaderPluginConstants;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string DisplayNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so more than one Exchange calendar timeline can
            // exist, each made by the factory registered below.
            var timelineType = new TimelineType(pluginContext.Spec,
                    SourceTypeName,
                    () => translator.GetTranslation(DisplayNameKey))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // The factory gets SourceTypeName and TimelineTypeName, which hold the same string.
            // Each new timeline takes its default display name from the timeline type.
            timelineTypeRegistry.RegisterTimelineFactory(SourceTypeName,
                () => new ExchangeCalendarTimeline(timelineType, SourceTypeName,
                    TimelineTypeName, timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

            // The view model factory, fetcher and loader are all keyed by SourceTypeName, matching
            // the timeline registration above.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName,
                createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, exchangeCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            // The source type ties help text, a help topic, a 32-pixel icon and a translated
            // description to the same name.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                    () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Help"),
                    ResourceConstants.GetInt(7))
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("Images/Plugin/Icon-32.png")
                .WithGetDescription(()=> translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Name64"))
            );
        }
    }
}
