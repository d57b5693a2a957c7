using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Time;
using System.ComponentModel;
using Finkit.ManicTime.Client.Main.Views;
using Xunit;

namespace Plugins.Tests;

public sealed class GoogleCalendarTests : IDisposable
{
    private const string Name = GoogleCalendarPlugin.SourceTypeName;
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly string contentDir = Directory.CreateTempSubdirectory().FullName;
    private readonly TestHost host;

    public GoogleCalendarTests()
    {
        File.WriteAllText(Path.Combine(contentDir, "google-calendar.json"), """
            [ { "Id": "work", "Title": "Work", "Color": 255, "CalendarEvents": [
                { "Id": "e1", "Summary": "Standup", "Location": "Room 4", "StartTime": "2026-12-14T09:00:00", "EndTime": "2026-12-14T09:30:00" },
                { "Id": "e2", "Summary": "Late review", "StartTime": "2026-12-14T22:00:00", "EndTime": "2026-12-15T02:00:00" } ] },
              { "Id": "home", "Title": "Home", "Color": 65280, "CalendarEvents": [
                { "Id": "e3", "Summary": "Holiday", "IsAllDay": true, "StartTime": "2026-12-15T00:00:00", "EndTime": "2026-12-16T00:00:00" } ] },
              { "Id": "other", "Title": "Other", "CalendarEvents": [
                { "Id": "e4", "Summary": "Hidden", "StartTime": "2026-12-14T10:00:00", "EndTime": "2026-12-14T11:00:00" } ] } ]
            """);
        host = new TestHost(contentDir, new GoogleCalendarPluginServiceConfigurator(new() { ContentDir = contentDir }));
        _ = new GoogleCalendarPlugin(host.Get<ITranslator>(), host.Registry, host.Registry, host.Context, host.Get<GoogleCalendarDayViewLoader>(),
            () => host.Get<AddGoogleCalendarTimelineViewModel>(), host.Get<GoogleCalendarActivityFetcher>());
        host.Get<GoogleCalendarService>().GetCredentialsAsync("signed-in", CancellationToken.None).Wait();
    }

    private static string Describe(Activity a) =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName}: {a.DisplayName}{(a.IsActive ? "" : " (inactive)")}";

    private GoogleCalendarTimeline Timeline(string key) =>
        (GoogleCalendarTimeline)host.Timeline(Name, $$"""{ "TimelineKey": "{{key}}", "{{ResourceStrings.Lookup(22435)}}": [ "work", "home" ] }""");

    [Fact]
    public void TheFetcherListsTheChosenCalendarsDayByDayNewestEndFirst()
    {
        var firstDay = (Day - Minute.Origin).Days;

        var activities = host.Fetch(Name, Timeline("signed-in"), firstDay, firstDay + 2);

        Assert.Equal([
            "14 22:00-15 00:00 Work: Late review",
            "14 09:00-14 09:30 Work: Standup (Room 4)",
            "15 00:00-16 00:00 Home: Holiday (inactive)",
            "15 00:00-15 02:00 Work: Late review"], activities.Select(Describe));
        Assert.Empty(host.Fetch(Name, Timeline("signed-in"), firstDay, firstDay));
    }

    [Fact]
    public void TheLoaderReportsTheRangeOrTheErrorOfAKeyThatNeverSignedIn()
    {
        var (result, error) = host.Load(Name, Timeline("signed-in"), Day, Day.AddDays(2));

        Assert.Null(error);
        Assert.Equal([
            "14 09:00-14 09:30 Work: Standup (Room 4)",
            "14 22:00-15 02:00 Work: Late review",
            "14 00:00-16 00:00 Home: Holiday (inactive)"], result.Activities.Select(Describe));

        (result, error) = host.Load(Name, Timeline("never"), Day, Day.AddDays(2));
        Assert.Null(result);
        Assert.Contains("has not signed in", error.InnerException?.Message);
    }

    [Fact]
    public void TheWizardShowsACalendarListThatFailsAndClearsTheFailureOnARetry()
    {
        var wizard = host.Get<AddGoogleCalendarTimelineViewModel>();
        wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline("never") };
        Settle(wizard, nameof(wizard.ConnectionSuccessful), () => wizard.OnViewLoaded(false));
        Assert.False(wizard.ConnectionSuccessful);

        var dataFile = Path.Combine(contentDir, "google-calendar.json");
        File.Move(dataFile, dataFile + ".away");
        wizard = host.Get<AddGoogleCalendarTimelineViewModel>();
        wizard.State = new TimelineEditorWizardState();
        Settle(wizard, "ConnectionStatusVisibility", wizard.AuthorizeCommand.Execute);
        Assert.False(wizard.ConnectionSuccessful);

        File.Move(dataFile + ".away", dataFile);
        Settle(wizard, "ConnectionStatusVisibility", wizard.AuthorizeCommand.Execute);
        Assert.True(wizard.ConnectionSuccessful);
        Assert.Equal(["work", "home", "other"], wizard.CalendarList.Select(c => c.Id));
    }

    /// <summary>Runs a wizard step and waits until the wizard raises the property's change.</summary>
    private static void Settle(INotifyPropertyChanged wizard, string property, Action step)
    {
        var raised = new TaskCompletionSource();
        wizard.PropertyChanged += (_, e) => { if (e.PropertyName == property) raised.TrySetResult(); };
        step();
        Assert.True(raised.Task.Wait(TimeSpan.FromSeconds(10)), property + " was not raised");
    }

    public void Dispose() => Directory.Delete(contentDir, true);
}
