using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

/// <summary>The host's services as the example host builds them, with one part's configurator run.</summary>
public sealed class TestHost
{
    public TestHost(string contentDir, IServiceConfigurator configurator)
    {
        Context = new PluginContext { AssemblyDir = contentDir, ContentDir = contentDir, Spec = new PluginSpec() };
        var services = new ServiceCollection().AddHostServices(Context, new GlobalAppSettings(contentDir), Registry);
        configurator.ConfigureServices(services);
        Provider = services.BuildServiceProvider();
    }

    public PluginContext Context { get; }
    public TimelineRegistry Registry { get; } = new();
    public ServiceProvider Provider { get; }

    public T Get<T>() => Provider.GetRequiredService<T>();

    /// <summary>A timeline from the factory registered for the source type, with the settings in its properties.</summary>
    public Timeline Timeline(string sourceTypeName, string settingsJson)
    {
        var timeline = Registry.Create(sourceTypeName, sourceTypeName);
        PropertyValue.CopyJson(settingsJson, timeline.Properties);
        return timeline;
    }

    public Activity[] Fetch(string sourceTypeName, Timeline timeline, int start, int end) =>
        Registry.GetActivityFetcher(sourceTypeName).Enumerate(timeline, start, end, null, DefaultNodeBehavior.None).ToArray();

    /// <summary>What the day-view loader's callback receives first.</summary>
    public (DayViewLoadResult Result, Exception Error) Load(string sourceTypeName, Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        Registry.GetDayViewLoader(sourceTypeName).BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
            (results, error) => done.TrySetResult((results?[timeline], error)));
        return done.Task.WaitAsync(TimeSpan.FromMinutes(1)).Result;
    }
}
