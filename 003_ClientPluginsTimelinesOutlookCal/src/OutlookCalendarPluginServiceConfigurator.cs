/*
 * Registers the plugin's services: the day view loader and activity fetcher as single shared
 * instances, and the wizard view model as a new instance on each resolve.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}
