/*
 * Registers the Google Calendar plugin's services with the dependency injection container, using
 * the plugin context given at construction.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built here rather than by the container because it needs the plugin's content directory;
        // every resolve returns this one instance.
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each resolve gets a fresh view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
