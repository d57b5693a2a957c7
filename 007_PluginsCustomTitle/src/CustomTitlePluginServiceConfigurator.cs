/*
 * Registers the title and jump-list retrievers as singletons. The title retriever is built from
 * the plugin's assembly and content folders and holds the same jump-list retriever instance that
 * the container hands out.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetreiver = new CustomTitleRetreiver(
            pluginContext.AssemblyDir,
            pluginContext.ContentDir,
            jumpListRecentFileRetriever);
        // One object is registered under both IDocumentRetreiver and its concrete type, so
        // resolving either type yields this single instance.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(jumpListRecentFileRetriever);
        services.AddSingleton(customTitleRetreiver);
    }
}
