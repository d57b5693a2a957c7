using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Xunit;

namespace Plugins.Tests;

public sealed class ExchangeCalendarTests : IDisposable
{
    private const string Name = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
    private static readonly DateTime From = new(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime To = From.AddDays(2);
    private readonly string contentDir = Directory.CreateTempSubdirectory().FullName;
    private readonly TestHost host;

    public ExchangeCalendarTests()
    {
        File.WriteAllText(Path.Combine(contentDir, "office365-calendar.json"), """
            { "TimeZone": "UTC", "Calendars": [
              { "Id": "work", "Name": "Work", "Color": "#3366FF", "IsDefault": true, "Items": [
                { "Id": "i1", "Subject": "Offsite", "IsAllDay": true, "Start": { "DateTime": "2026-12-14T00:00:00" }, "End": { "DateTime": "2026-12-15T00:00:00" } },
                { "Id": "i2", "Subject": "Release", "Start": { "DateTime": "2026-12-15T22:00:00" }, "End": { "DateTime": "2026-12-16T03:00:00" },
                  "Location": { "DisplayName": "Room 2" }, "Categories": [ "Red", "Blue" ] },
                { "Id": "i3", "Subject": "Later", "IsAllDay": true, "Start": { "DateTime": "2026-12-15T00:00:00" }, "End": { "DateTime": "2026-12-16T00:00:00" } },
                { "Id": "i4", "Subject": "Next week", "Start": { "DateTime": "2026-12-21T10:00:00" }, "End": { "DateTime": "2026-12-21T11:00:00" } } ] },
              { "Id": "home", "Name": "Home", "Items": [
                { "Id": "i5", "Subject": "Dentist", "Start": { "DateTime": "2026-12-13T23:00:00" }, "End": { "DateTime": "2026-12-14T01:00:00" } } ] },
              { "Id": "other", "Name": "Other", "Items": [
                { "Id": "i6", "Subject": "Not chosen", "Start": { "DateTime": "2026-12-14T12:00:00" }, "End": { "DateTime": "2026-12-14T13:00:00" } } ] } ] }
            """);
        host = new TestHost(contentDir, new ExchangeCalendarPluginServiceConfigurator());
        _ = new ExchangeCalendarPlugin(host.Get<ITranslator>(), host.Registry, host.Registry, host.Context, host.Get<ExchangeCalendarDayViewLoader>(),
            () => host.Get<AddExchangeCalendarSourceTimelineViewModel>(), host.Get<ExchangeCalendarActivityFetcher>());
    }

    private ExchangeCalendarTimeline Timeline(string settings) => (ExchangeCalendarTimeline)host.Timeline(Name, settings);

    private static string SignedIn(string selectedCalendars) =>
        $$"""{ "AccessToken": "token", "ValidUntilUtc": "{{DateTime.UtcNow.AddDays(1):o}}", "SerializedTokenCache": [ 1, 2 ], "SelectedCalendars": {{selectedCalendars}} }""";

    private static string Describe(Activity a) =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName}: {a.DisplayName}{(a.IsActive ? "" : " (inactive)")}";

    /// <summary>The importer, with the timeline's token in the credentials as the fetcher puts it there.</summary>
    private Activity[] GetEvents(ExchangeCalendarTimeline timeline)
    {
        if (timeline.AccessToken != null)
            host.Get<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);
        return ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), From, To,
            host.Get<Office365CalendarService>(), null, TimeSpan.Zero);
    }

    [Fact]
    public void FetcherAndLoaderListTheChosenCalendarsItems()
    {
        string[] expected = [
            "14 00:00-16 00:00 Work: Offsite (inactive)",
            "15 22:00-16 00:00 Work: Release (Location: Room 2) (Category: Red, Blue)",
            "14 00:00-14 01:00 Home: Dentist"];
        var timeline = Timeline(SignedIn("""[ "work", "home" ]"""));

        var fetched = host.Fetch(Name, timeline, (int)(From - Minute.Origin).TotalMinutes, (int)(To - Minute.Origin).TotalMinutes);
        var (loaded, error) = host.Load(Name, timeline, From.ToLocalTime(), To.ToLocalTime());

        Assert.Equal(expected, fetched.Select(Describe));
        Assert.Null(error);
        Assert.Equal(expected, loaded.Activities.Select(Describe));
        Assert.Equal(ColorHelper.ToRgb("#3366FF"), fetched[0].Group.Color);
    }

    [Fact]
    public void WithoutChosenCalendarsTheDefaultCalendarsGoToOneGroup()
    {
        var activities = GetEvents(Timeline(SignedIn("null")));

        Assert.Equal(["#11754"], activities.Select(a => a.Group.DisplayName).Distinct());
        Assert.Equal(["Offsite", "Release (Location: Room 2) (Category: Red, Blue)"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void StoredCredentialsChooseTheLegacyServiceAndNoneFail()
    {
        var mailbox = Path.Combine(contentDir, "mailbox.json");
        File.WriteAllText(mailbox, """
            { "UserName": "me", "Password": "secret", "Items": [
              { "ItemId": { "Id": "l1" }, "Subject": "Holiday", "IsAllDayEvent": true, "Start": "2026-12-14T00:00:00Z", "End": "2026-12-15T00:00:00Z" },
              { "ItemId": { "Id": "l2" }, "Subject": "Deploy", "Location": "Lab", "Start": "2026-12-14T23:00:00Z", "End": "2026-12-15T02:00:00Z" },
              { "ItemId": { "Id": "l3" }, "Subject": "Later", "Start": "2026-12-16T10:00:00Z", "End": "2026-12-16T11:00:00Z" } ] }
            """);
        Environment.SetEnvironmentVariable("EXCHANGE_WS_MAILBOX", mailbox);
        try
        {
            var day = From.AddDays(1);
            var legacy = Timeline(SignedIn("""[ "work" ]""").Replace("{", """{ "UserName": "me", "Password": "c2VjcmV0", """));
            var fetched = host.Fetch(Name, legacy, (int)(From - Minute.Origin).TotalMinutes, (int)(day - Minute.Origin).TotalMinutes);
            Assert.Equal(["14 00:00-15 00:00 All: Holiday (inactive)", "14 23:00-15 00:00 All: Deploy (Location: Lab)"], fetched.Select(Describe));

            var (result, error) = host.Load(Name, Timeline("""{ "UserName": "me", "Password": "d3Jvbmc=" }"""), From, day);
            Assert.Null(result);
            Assert.IsType<System.ServiceModel.Security.MessageSecurityException>(error);
        }
        finally
        {
            Environment.SetEnvironmentVariable("EXCHANGE_WS_MAILBOX", null);
        }
        Assert.Equal("Unknown connection type invalid times", Assert.Throws<Exception>(() => GetEvents(Timeline("{}"))).Message);
    }

    [Fact]
    public void AnUnreadableStoredExpiryCountsAsExpired()
    {
        var credentials = new Office365Credentials();
        var timeline = Timeline("""{ "ValidUntilUtc": "2026-12-14T10:00:00.0000000+00:00", "SerializedTokenCache": [ 1, 255 ] }""");

        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero), credentials.ValidUntilUtc);
        Assert.Equal(new byte[] { 1, 255 }, credentials.SerializedTokenCache);

        timeline.ValidUntilUtc = "soon";
        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntilUtc);
    }

    public void Dispose() => Directory.Delete(contentDir, true);
}
