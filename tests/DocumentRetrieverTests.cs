using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Acrobat;
using Plugins.AutoCAD;
using Plugins.Visio;
using Xunit;

namespace Plugins.Tests;

public class DocumentRetrieverTests
{
    private static ApplicationInfo Window(string process, string title) =>
        new() { ProcessName = process, ProcessId = 1, WindowTitle = title };

    [Fact]
    public void OtherProcessesGetNoneWithoutReachingTheApplication()
    {
        using var log = new Log();
        foreach (var retriever in new IDocumentRetreiver[] { new AcrobatRetreiver(), new AutoCADRetriever(), new VisioRetriever() })
            Assert.Null(retriever.GetDocument(Window("notepad", "a.txt - Notepad")));
        Assert.Equal("", log.Text);
    }

    [Theory]
    [InlineData("acad", "AutoCAD.Application")]
    [InlineData("Visio", "Visio.Application")]
    public void ItsProcessReachesTheRunningApplication(string process, string progId)
    {
        using var log = new Log();
        IDocumentRetreiver retriever = process.StartsWith("V") ? new VisioRetriever() : new AutoCADRetriever();
        Assert.Null(retriever.GetDocument(Window(process, "Drawing1")));
        Assert.Contains($"No running object is registered for '{progId}'", log.Text);
    }

    [Fact]
    public void AcrobatAsksAgainOnlyWhenTheTitleChanges()
    {
        var retriever = new AcrobatRetreiver();
        using var log = new Log();
        retriever.GetDocument(Window("acrobat", "a.pdf"));
        var afterFirst = log.Text.Length;
        Assert.NotEqual(0, afterFirst);

        retriever.GetDocument(Window("Acrobat", "a.pdf"));
        Assert.Equal(afterFirst, log.Text.Length);

        retriever.GetDocument(Window("Acrobat", "b.pdf"));
        Assert.True(log.Text.Length > afterFirst);
    }

    [Fact]
    public void VisioKeepsNoAnswerForATitleWhoseLookupFailed()
    {
        var retriever = new VisioRetriever();
        using var log = new Log();
        retriever.GetDocument(Window("visio", "Diagram.vsdx"));
        retriever.GetDocument(Window("visio", "Diagram.vsdx"));
        Assert.Equal(2, log.Text.Split("Visio.Application").Length - 1);
    }

    [Fact]
    public void BluebeamReaderReadsTheRecordsOfTheStream()
    {
        var time = new DateTime(2026, 12, 13, 9, 30, 0);
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(7u);
            writer.Write(0L);
            writer.Write(2u);
            foreach (var (directory, name) in new[] { (@"C:\plans", "plan.pdf"), (@"D:\docs", "notes.pdf") })
            {
                writer.Write(0L);
                writer.Write(true);
                writer.Write(directory);
                writer.Write(name);
                writer.Write(time.Ticks);
                writer.Write(3);
                writer.Write("xmp");
                writer.Write(" history \n");
            }
        }
        stream.Position = 0;

        var entries = new BinaryReader(stream).ReadAll();

        Assert.Equal(2, entries.Length);
        Assert.Equal((@"D:\docs", "notes.pdf", time, 3, "xmp", "history"),
            (entries[1].Directory, entries[1].FileName, entries[1].LastWriteUtc, entries[1].Revision, entries[1].Author, entries[1].Title));
    }

    [Fact]
    public void BluebeamReaderFailsOnAShortStream()
    {
        using var stream = new MemoryStream(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 5, 0, 0, 0 });
        Assert.Throws<EndOfStreamException>(() => new BinaryReader(stream).ReadAll());
    }
}
