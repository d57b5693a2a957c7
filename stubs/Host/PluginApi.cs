// Stand-in of the host application's plug-in API: what the host hands a plug-in (its context and
// service registration) and how it recognises a plug-in class. Not the host's code.
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Names the plug-in that a timeline type comes from.</summary>
    public class PluginSpec
    {
        public string Name { get; init; }
    }

    /// <summary>The folders the host gives a plug-in: where its assembly lies and where it keeps its content.</summary>
    public class PluginContext
    {
        public string AssemblyDir { get; init; }
        public string ContentDir { get; init; }
        public PluginSpec Spec { get; init; }
    }

    public static class HostServices
    {
        /// <summary>The services the host hands every plug-in.</summary>
        public static IServiceCollection AddHostServices(this IServiceCollection services, PluginContext context,
            GlobalAppSettings settings, TimelineRegistry registry) =>
            services
                .AddSingleton(context)
                .AddSingleton(settings)
                .AddSingleton<ITranslator, Translator>()
                .AddSingleton<IPE, StoredPasswordDecoder>()
                .AddSingleton<ITimelineTypeRegistry>(registry)
                .AddSingleton<ITimelineFactory>(registry)
                .AddSingleton<ITimelineEntityFactory>(registry)
                .AddSingleton<ISourceTypeRegistry>(registry)
                .AddSingleton<TimelinesMessageClient>();
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates from its service container when it loads the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}
