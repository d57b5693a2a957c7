/*
 * Registers VisioRetriever as the single shared IDocumentRetreiver in the plugin's service
 * collection.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;


namespace Plugins.Visio
{
    public class VisioPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
        }
    }
}
