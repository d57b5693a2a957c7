// The example host: does the host's part for the plug-ins and no more. It loads the plug-in
// assembly, runs its service configurators, creates its [Plugin] classes and then reads commands
// from standard input (see README).
using System.Globalization;
using System.Reflection;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Interfaces;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

public static class Program
{
    public static void Main(string[] args)
    {
        var contentDir = Path.GetFullPath(args.Length > 0 ? args[0] : "host-data");
        var pluginPath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "Plugins.dll"));
        Directory.CreateDirectory(contentDir);
        var assembly = Assembly.LoadFrom(pluginPath);
        var types = LoadableTypes(assembly);

        var context = new PluginContext
        {
            AssemblyDir = Path.GetDirectoryName(pluginPath),
            ContentDir = contentDir,
            Spec = new PluginSpec { Name = assembly.GetName().Name }
        };
        var settings = new GlobalAppSettings(contentDir);
        var registry = new TimelineRegistry();
        var services = new ServiceCollection().AddHostServices(context, settings, registry);
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            ((IServiceConfigurator)Create(type, _ => context)).ConfigureServices(services);
        var provider = services.BuildServiceProvider();

        foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
        {
            Create(type, parameterType => Resolve(provider, parameterType));
            Console.WriteLine($"plugin {type.FullName}");
        }
        var retrievers = provider.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0).ToList();
        retrievers.ForEach(r => Console.WriteLine($"document retriever {r.GetType().FullName}"));
        var statusProviders = provider.GetServices<IApplicationStatusProvider>().ToList();
        statusProviders.ForEach(p => Console.WriteLine($"status provider {p.GetType().FullName}"));
        registry.SourceTypes.ForEach(s => Console.WriteLine($"source type {s.Name} ({s.DisplayName})"));

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "document":
                        var application = new ApplicationInfo
                        {
                            ProcessName = words[1],
                            ProcessId = int.Parse(words[2]),
                            ProductMajorPart = words[3] == "-" ? null : int.Parse(words[3]),
                            WindowTitle = words.Length > 4 ? words[4] : ""
                        };
                        foreach (var retriever in retrievers)
                            Print(retriever.GetType().Name, () => retriever.GetDocument(application) is { } d
                                ? $"group={d.DocumentGroupName} name={d.DocumentName} type={d.DocumentType} title={d.Title}"
                                : "none");
                        break;
                    case "status":
                        var process = new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) };
                        foreach (var statusProvider in statusProviders)
                            Print(statusProvider.GetType().Name, () => statusProvider.GetApplicationStatus(process, 0)?.ToString() ?? "none");
                        break;
                    case "activities":
                        Activities(registry, words[1], words[2], words[3], words[4]);
                        break;
                    case "set":
                        settings.Set(words[1], JToken.Parse(words[2]));
                        Console.WriteLine($"{words[1]} = {words[2]}");
                        break;
                    case null:
                        break;
                    default:
                        Console.WriteLine("commands: document <process> <id> <major|-> <title> | status <process> <id> | activities <source type> <settings file> <start> <end> | set <setting> <json value>");
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException or FormatException or IOException or Newtonsoft.Json.JsonException or InvalidOperationException)
            {
                Console.WriteLine($"bad command: {e.Message}");
            }
        }
    }

    /// <summary>
    /// A date (2026-12-14) is handed to the fetcher as a day number, a date and time (2026-12-14T00:00)
    /// as a minute number, both counted from Minute.Origin; the day-view loader gets the local times.
    /// </summary>
    private static void Activities(TimelineRegistry registry, string sourceTypeName, string settingsFile, string start, string end)
    {
        var timeline = registry.Create(sourceTypeName, sourceTypeName);
        timeline.SourceTypeName = sourceTypeName;
        PropertyValue.CopyJson(File.ReadAllText(settingsFile), timeline.Properties);
        var (from, to) = (DateTime.Parse(start, CultureInfo.InvariantCulture), DateTime.Parse(end, CultureInfo.InvariantCulture));
        int AsInt(string text, DateTime time) => text.Contains('T')
            ? (int)(time - Minute.Origin).TotalMinutes
            : (time - Minute.Origin).Days;

        Print("fetcher", () => string.Concat(registry.GetActivityFetcher(sourceTypeName)
            .Enumerate(timeline, AsInt(start, from), AsInt(end, to), null, DefaultNodeBehavior.None)
            .Select(a => Environment.NewLine + "  " + Describe(a))));

        var done = new TaskCompletionSource<string>();
        registry.GetDayViewLoader(sourceTypeName).BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
            (results, error) => done.TrySetResult(error != null
                ? "threw " + error.GetType().Name + ": " + error.Message
                : string.Concat(results[timeline].Activities.Select(a => Environment.NewLine + "  " + Describe(a)))));
        Print("day-view loader", () => done.Task.Wait(TimeSpan.FromMinutes(2)) ? done.Task.Result : "no answer");
    }

    private static string Describe(Activity a) =>
        $"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm} [{a.Group?.DisplayName}] {a.DisplayName}{(a.IsActive ? "" : " (inactive)")}";

    private static void Print(string who, Func<string> answer)
    {
        string text;
        try
        {
            text = answer();
        }
        catch (Exception e)
        {
            text = "threw " + e.GetType().Name + ": " + e.Message;
        }
        Console.WriteLine($"{who}: {text}");
    }

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // The WPF views cannot load here; the other types can.
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    private static object Create(Type type, Func<Type, object> resolve)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        return constructor.Invoke(constructor.GetParameters().Select(p => resolve(p.ParameterType)).ToArray());
    }

    private static object Resolve(IServiceProvider provider, Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>)
            ? typeof(Program).GetMethod(nameof(Resolver), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [provider])
            : provider.GetRequiredService(type);

    private static Func<T> Resolver<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();
}
