using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoCAD;

/// <summary>
/// Registered as a singleton, so one retriever instance serves the whole client.
/// </summary>
public class AutoCADPluginServiceConfigurator : IServiceConfigurator
{
	/// <inheritdoc />
	public void ConfigureServices(IServiceCollection services) => services.AddSingleton<IDocumentRetreiver, AutoCADRetriever>();
}
