using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Plugins.Tests;

public class OutlookCalendarTests
{
    private const string Name = OutlookCalendarPlugin.SourceTypeName;
    private readonly TestHost host = new(Path.GetTempPath(), new OutlookCalendarPluginServiceConfigurator());

    public OutlookCalendarTests() =>
        _ = new OutlookCalendarPlugin(host.Get<ITranslator>(), host.Registry, host.Registry, host.Get<OutlookCalendarDayViewLoader>(),
            () => host.Get<AddOutlookCalendarSourceTimelineViewModel>(), host.Get<OutlookCalendarActivityFetcher>());

    [Fact]
    public void TheRegisteredFactoryCreatesTimelinesOfTheRegisteredType()
    {
        var timelineType = Assert.Single(host.Registry.TimelineTypes);
        Assert.Equal(Name, Assert.Single(host.Registry.SourceTypes).Name);

        var timeline = Assert.IsType<OutlookCalendarTimeline>(host.Registry.Create(Name, Name));

        Assert.Same(timelineType, timeline.TimelineType);
        Assert.Empty(timeline.OutlookCalendars);
        Assert.IsType<SingleGroupActivity>(host.Registry.Create<Activity>(timeline));
    }

    [Fact]
    public void WithoutTheMailApplicationActivitiesEndInTheImportersError()
    {
        var timeline = host.Timeline(Name, """{ "OutlookCalendars": [ { "Name": "Work", "OutlookCalendarId": "AB" }, { "Name": "Home" } ] }""");
        using var log = new Log();

        Assert.Throws<ArgumentNullException>(() => host.Fetch(Name, timeline, 46000, 46001));
        var (result, error) = host.Load(Name, timeline, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));

        Assert.Null(result);
        Assert.IsType<ArgumentNullException>(error);
        Assert.Contains("COMException", log.Text);
    }

    private static Group NamedGroup(string name) => new() { DisplayName = name };

    [Fact]
    public void OnlyTheLatestDefaultGroupStaysBesideTheCategoryGroups()
    {
        var groups = new OutlookGroups { NamedGroup("Work"), NamedGroup("Travel") };
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        groups.SetDefaultGroup(NamedGroup("Calendar A"));
        var calendarB = NamedGroup("Calendar B");
        groups.SetDefaultGroup(calendarB);

        Assert.Equal(["Work", "Travel", "Calendar B"], groups.Select(g => g.DisplayName));
        Assert.Same(calendarB, groups.GetGroup(""));
    }

    [Fact]
    public void AnAppointmentGoesToItsFirstKnownCategoryOrElseToTheDefault()
    {
        var groups = new OutlookGroups { NamedGroup("Work"), NamedGroup("Travel") };
        var calendar = NamedGroup("Calendar");
        groups.SetDefaultGroup(calendar);

        Assert.Equal("Travel", groups.GetGroup(" Travel ; Work").DisplayName);
        Assert.Same(calendar, groups.GetGroup("Holiday; Work"));
        Assert.Same(calendar, groups.GetGroup("work"));
    }

    [Fact]
    public void OnlyTheMailApplicationsColourIndexesMap()
    {
        for (var index = 0; index <= 25; index++)
            OutlookGroups.MapOutlookColorToColor(index);
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
