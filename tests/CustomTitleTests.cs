using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public sealed class CustomTitleTests : IDisposable
{
    private const string LocalFile = "CustomTitle.Rules.CSV";
    private readonly string dataDir = Directory.CreateTempSubdirectory().FullName;
    private readonly string assemblyDir = Directory.CreateTempSubdirectory().FullName;
    private readonly GlobalAppSettings settings;
    private CustomTitlePlugin plugin;
    private IDocumentRetreiver retriever;

    public CustomTitleTests() => settings = new GlobalAppSettings(dataDir);

    /// <summary>Loads the plug-in as the host does: its configurator, then its [Plugin] class.</summary>
    private void Load()
    {
        var services = new ServiceCollection();
        new CustomTitlePluginServiceConfigurator(new PluginContext { AssemblyDir = assemblyDir, ContentDir = dataDir }).ConfigureServices(services);
        var provider = services.BuildServiceProvider();
        plugin = new CustomTitlePlugin(settings, provider.GetRequiredService<JumpListRecentFileRetriever>(), provider.GetRequiredService<CustomTitleRetreiver>());
        retriever = provider.GetRequiredService<IDocumentRetreiver>();
    }

    private static string Rule(string process, string groupPattern, string namePattern = "", string nameReplacement = "", string groupReplacement = "") =>
        string.Join('\t', process, groupPattern, "", "", namePattern, "", nameReplacement, groupReplacement);

    private static void WriteRules(string path, params string[] rules) => File.WriteAllText(path, string.Join(Environment.NewLine, rules));

    private DocumentInfo Ask(string process, string title, int processId = 1) =>
        retriever.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = processId, WindowTitle = title });

    private static string Answer(DocumentInfo d) => d == null ? "none" : $"{d.DocumentGroupName}|{d.DocumentName}|{d.DocumentType}";

    [Fact]
    public void TitlesAreAnsweredByTheFirstRuleThatYieldsAGroup()
    {
        Load();
        WriteRules(Path.Combine(dataDir, LocalFile),
            Rule("notepad", @"^(.*) - Notepad$"),
            Rule("code", @"^(.*) - (.*) - Code$", @"^(.*) - (.*) - Code$", "$2/$1", "[$2]"),
            Rule("code", @"^(.*)$"),
            Rule("word", @"^(.*) - Word$", @"(.*)"),
            Rule("word", @"^(.*)$"));
        WriteRules(Path.Combine(assemblyDir, "Plugins.CustomTitle.Rules.CSV"),
            Rule("notepad", @"^(.*)$"),
            Rule("excel", @"^(.*) - Excel$"));

        Assert.Equal("a.txt|a.txt|Title", Answer(Ask("Notepad", "a.txt - Notepad")));
        Assert.Equal("[app]|app/main.cs|Title", Answer(Ask("code", "main.cs - app - Code", 2)));
        Assert.Equal("readme - Code|readme - Code|Title", Answer(Ask("code", "readme - Code", 3)));
        Assert.Equal("- Word|- Word|Title", Answer(Ask("word", " - Word", 4)));
        Assert.Equal("book|book|Title", Answer(Ask("excel", "book - Excel", 5)));
        Assert.Equal("none", Answer(Ask("calc", "Calculator", 6)));
    }

    [Fact]
    public void ASavedRulesFileIsReadAgain()
    {
        var rules = Path.Combine(dataDir, LocalFile);
        Load();
        WriteRules(rules, Rule("notepad", @"^(.*) - Notepad$"));
        Assert.Equal("a.txt", Ask("notepad", "a.txt - Notepad").DocumentGroupName);

        WriteRules(rules, Rule("notepad", @"^(.*)\.txt - Notepad$"));
        // Each ask is another window, since an answer is kept for its window.
        var (deadline, processId, group) = (DateTime.UtcNow.AddSeconds(10), 2, "");
        while (group != "b" && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
            group = Ask("notepad", "b.txt - Notepad", processId++).DocumentGroupName;
        }
        Assert.Equal("b", group);
    }

    [Fact]
    public void StartWritesTheDefaultRulesFileOnlyWhereThereIsNone()
    {
        Load();
        var written = File.ReadAllText(Path.Combine(dataDir, LocalFile));
        Assert.StartsWith("#", written);
        Assert.Null(Ask("notepad", "a.txt - Notepad"));

        WriteRules(Path.Combine(dataDir, LocalFile), Rule("notepad", "(.*)"));
        plugin.Dispose();
        Load();
        Assert.NotEqual(written, File.ReadAllText(Path.Combine(dataDir, LocalFile)));
    }

    [Fact]
    public void StartMovesAnEditedRulesFileFromTheOldPlace()
    {
        var oldFile = Path.Combine(dataDir, AppConstants.UserDataFolder, LocalFile);
        Directory.CreateDirectory(Path.GetDirectoryName(oldFile));
        WriteRules(oldFile, Rule("notepad", @"^(.*) - Notepad$"));

        Load();

        Assert.False(File.Exists(oldFile));
        Assert.Equal("a.txt", Ask("notepad", "a.txt - Notepad").DocumentGroupName);
    }

    [Fact]
    public void StartKeepsAnEditedLocalFileAndDropsAnOldFileThatIsTheDefault()
    {
        var oldFile = Path.Combine(dataDir, AppConstants.UserDataFolder, LocalFile);
        Directory.CreateDirectory(Path.GetDirectoryName(oldFile));
        WriteRules(oldFile, Rule("notepad", "(old)"));
        WriteRules(Path.Combine(dataDir, LocalFile), Rule("notepad", @"^(.*) - Notepad$"));
        Load();
        Assert.True(File.Exists(oldFile));
        Assert.Equal("a.txt", Ask("notepad", "a.txt - Notepad").DocumentGroupName);
        plugin.Dispose();

        File.WriteAllText(oldFile, Resource.DefaultConfig);
        Load();
        Assert.False(File.Exists(oldFile));
    }

    [Fact]
    public void WithRecentApplicationsOnAFileNameGetsItsPathFromTheJumpList()
    {
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataDir);
        try
        {
            var folder = Path.Combine(dataDir, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            Directory.CreateDirectory(folder);
            WriteJumpList(Path.Combine(folder, "1b4dd67f29cb1962.automaticDestinations-ms"),
                (@"C:\old\report.txt", new DateTime(2026, 1, 1)), (@"C:\Users\me\report.txt", new DateTime(2026, 12, 1)), (@"C:\x\other.txt", new DateTime(2026, 12, 2)));
            Load();
            WriteRules(Path.Combine(dataDir, LocalFile), Rule("notepad", @"^(.*) - Notepad$"));
            Assert.Equal("report.txt", Ask("notepad", "report.txt - Notepad").DocumentName);

            settings.Set(CustomTitleSettings.EnableRecentApplication, new JValue(true));

            Assert.Equal(@"C:\Users\me\report.txt", Ask("notepad", "report.txt - Notepad", 2).DocumentName);
            Assert.Equal("missing.txt", Ask("notepad", "missing.txt - Notepad", 3).DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }
    }

    private static void WriteJumpList(string path, params (string Path, DateTime LastModified)[] entries)
    {
        using var root = RootStorage.Create(path);
        using var writer = new BinaryWriter(root.CreateStream("DestList"));
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            var fixedPart = new byte[0x80];
            BitConverter.TryWriteBytes(fixedPart.AsSpan(0x60), entry.LastModified.ToFileTimeUtc());
            writer.Write(fixedPart);
            writer.Write((ushort)entry.Path.Length);
            writer.Write(Encoding.Unicode.GetBytes(entry.Path));
            writer.Write(0);
        }
    }

    public void Dispose()
    {
        plugin?.Dispose();
        Directory.Delete(dataDir, true);
        Directory.Delete(assemblyDir, true);
    }
}
