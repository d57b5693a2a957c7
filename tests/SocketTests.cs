using Finkit.ManicTime.Shared.Interfaces;
using ManicTime.Client.Tracker.EventTracking.Constants;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Plugins.Tests;

/// <summary>The plug-in as the host loads it, with its WebSocket server listening.</summary>
public sealed class SocketPlugin
{
    public SocketPlugin()
    {
        var services = new ServiceCollection();
        new SocketPluginServiceConfigurator().ConfigureServices(services);
        var provider = services.BuildServiceProvider();
        Retriever = provider.GetRequiredService<IDocumentRetreiver>();
        Status = provider.GetRequiredService<IApplicationStatusProvider>();
    }

    public IDocumentRetreiver Retriever { get; }
    public IApplicationStatusProvider Status { get; }
}

public class SocketTests(SocketPlugin plugin) : IClassFixture<SocketPlugin>
{
    /// <summary>Sends the messages as a browser extension does, and waits until the server took the last.</summary>
    private void Send(params object[] messages)
    {
        using var socket = new WebSocket("ws://localhost:8126" + DocumentSocketServer.WebSocketPath);
        socket.Connect();
        foreach (var message in messages)
            socket.Send(JsonConvert.SerializeObject(message));
        socket.Send(JsonConvert.SerializeObject(new { ProcessName = "marker", Url = "https://marker.example/" + messages.Length }));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Answer("marker", null) != "marker.example|https://marker.example/" + messages.Length + "|Url|" && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
    }

    private string Answer(string processName, int? processId) =>
        plugin.Retriever.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId }) is { } d
            ? $"{d.DocumentGroupName}|{d.DocumentName}|{d.DocumentType}|{d.Title}"
            : "none";

    private ApplicationStatus? Status(string processName, int? processId) =>
        plugin.Status.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0);

    [Fact]
    public void APageIsAnsweredForTheBrowserWithItsPrivateMode()
    {
        Send(new { ProcessName = "chrome", Title = "A page", Url = "https://example.org/a/b", IsPrivate = true });

        Assert.Equal("example.org|https://example.org/a/b|Url|A page", Answer("chrome", 0));
        Assert.Equal("example.org|https://example.org/a/b|Url|A page", Answer("Google Chrome", 1));
        Assert.Equal(ApplicationStatus.PrivateMode, Status("chrome", 0));
    }

    [Fact]
    public void AProcessIdIsAnsweredBeforeTheProcessName()
    {
        Send(new { ProcessName = "firefox", ProcessId = 77, Url = "https://by-id.example/", IsPrivate = false },
            new { ProcessName = "firefox", Url = "https://by-name.example/" });

        Assert.Equal("by-id.example|https://by-id.example/|Url|", Answer("firefox", 77));
        Assert.Equal("by-name.example|https://by-name.example/|Url|", Answer("firefox", 78));
        Assert.Equal(ApplicationStatus.PublicMode, Status("whatever", 77));
        Assert.Null(Status("firefox", 78));
    }

    [Fact]
    public void DocumentTypesOtherThanUrlAreAnsweredFromTheDocument()
    {
        Send(new { ProcessName = "reader", DocumentType = "File", Document = "/home/me/plan.pdf" },
            new { ProcessName = "chat", DocumentType = "Channel", Document = "general", DocumentGroup = "team" },
            new { ProcessName = "opera", Url = "not a url" });

        Assert.Equal("plan.pdf|/home/me/plan.pdf|File|", Answer("reader", 1));
        Assert.Equal("team|general|Channel|", Answer("chat", 1));
        Assert.Equal("none", Answer("opera", 1));
        Assert.Equal("none", Answer("unknown", 1));
    }
}
