/*
 * Drives a one-page wizard step that signs a user in to Google Calendar, lets them tick calendars,
 * and then adds a new calendar timeline or updates the one being edited. The authorize command
 * fetches a credential under a per-instance key and then loads the calendar list under that same
 * key. An edited timeline skips sign-in and loads its list under its stored key, with its saved
 * calendars already ticked. When the wizard moves on, CanMoveToNextPage builds the timeline from
 * the ticked calendars on the UI thread. Failures from sign-in and list loading, and an empty
 * selection, go through Error, which shows them and refreshes ConnectionSuccessful.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.GoogleCalendar.Wizard._ux._i_18;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
  public partial class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
  {
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;
    /// <summary>
    /// A new key for each view model. It is passed when requesting the credential and the first
    /// calendar list, and it becomes a new timeline's TimelineKey, so later edits load the list
    /// under the same key.
    /// </summary>
    private readonly string authorizationKey = Guid.NewGuid().ToString();
    /// <summary>
    /// Null until a sign-in returns a credential, and set back to null when sign-in throws.
    /// </summary>
    private UserCredential userCredential;

    private DelegateCommand authorizeCommand;

    public DelegateCommand AuthorizeCommand
    {
      get => authorizeCommand;
      private set => authorizeCommand = value;
    }

    private string title;
    public string Title
    {
      get => title;
      set
      {
        if (title == value)
          return;

        title = value;
        OnPropertyChanged(nameof(Title));
      }
    }

    private bool connectionStatusVisible;
    public bool ConnectionStatusVisible
    {
      get => connectionStatusVisible;
      set
      {
        if (connectionStatusVisible == value)
          return;

        connectionStatusVisible = value;

        // Raises change notices for the two visibility names rather than for this property's own
        // name.
        OnPropertyChanged("ConnectionProgressVisibility");
        OnPropertyChanged("ConnectionStatusVisibility");
      }
    }

    private Exception error;
    public Exception Error
    {
      get => error;
      set
      {
        if (error == value)
          return;
        error = value;

        // Each distinct new value is shown at once; setting the same exception again shows
        // nothing.
        ViewHelper.ShowError(WindowHost, error);

        OnPropertyChanged(nameof(ConnectionSuccessful));
      }
    }

    private GoogleCalendarListItem[] calendarList;
    public GoogleCalendarListItem[] CalendarList
    {
      get => calendarList;
      set
      {
        if (calendarList == value)
          return;
        calendarList = value;
        OnPropertyChanged(nameof(CalendarList));
      }
    }

    private bool calendarListVisible;
    public bool CalendarListVisible
    {
      get => calendarListVisible;
      set
      {
        if (calendarListVisible == value)
          return;
        calendarListVisible = value;
        OnPropertyChanged(nameof(CalendarListVisible));
      }
    }

    private string connectionErrorHelpTopic;
    public string ConnectionErrorHelpTopic
    {
      get => connectionErrorHelpTopic;
      set
      {
        if (connectionErrorHelpTopic == value)
          return;
        connectionErrorHelpTopic = value;
        OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
      }
    }

    public bool ConnectionSuccessful
    {
      get
      {
        // A new timeline counts as connected only once a credential exists. For example, a new
        // timeline with a credential and no error gives true, and an edited timeline with no error
        // gives true without any sign-in.
        if (State.EditedTimeline == null && userCredential == null)
          return false;

        return Error == null;
      }
    }

    public AddGoogleCalendarTimelineViewModel(
      ITimelineFactory timelineFactory,
      GoogleCalendarService googleCalendarService)
    {
      this.timelineFactory = timelineFactory;
      this.googleCalendarService = googleCalendarService;
      Name = Translation.Current[TimelineName];
      Title = Translation.Current[TimelineName];
      HelpTopic = WebTopics.HelpAddGoogleTimeline;
      AuthorizeCommand = new DelegateCommand(async () => await DefineDataTimeline());
      ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override async void OnViewLoaded(bool isReloaded)
    {
      base.OnViewLoaded(isReloaded);

      bool isNewTimeline = State.EditedTimeline == null;
      if (!isNewTimeline)
      {
        Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current[LocId.DefaultNameGoogleCalendar];
        // A list that fails to load is shown through Error, as after a sign-in.
        try
        {
          await LoadCalendarListAsync();
        }
        catch (Exception ex)
        {
          Error = ex;
        }
      }
      // Sign-in is offered only for new timelines; an edited one keeps using its stored key.
      AuthorizeCommand.CanExecute = isNewTimeline;
    }

    private async Task DefineDataTimeline()
    {
      // A new attempt starts without the last attempt's error.
      error = null;
      try
      {
        IsRefreshing = true;
        ShowCancelButton = true;

        // Kept in a field so that OnCancel can stop the pending sign-in. The finally block clears
        // it, so a later cancel has nothing to stop.
        cancellationTokenSource = new CancellationTokenSource();
        await CanMoveToNextPage(cancellationTokenSource.Token);
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception e)
      {
        // A failed sign-in drops any earlier credential, and the error makes ConnectionSuccessful
        // false.
        userCredential = null;
        Error = e;
      }
      finally
      {
        ShowCancelButton = false;
        IsRefreshing = false;
        cancellationTokenSource = null;
      }

      try
      {
        // The list is loaded even after a failed or cancelled sign-in; a failure here replaces the
        // earlier one in Error.
        await LoadCalendarListAsync();
      }
      catch (Exception ex)
      {
        Error = ex;
      }

      OnPropertyChanged("ConnectionStatusVisibility");

      ConnectionStatusVisible = true;
    }

    public override async Task<bool> CanMoveToNextPage()
    {
      // StartNew moves the work to a pool thread, and Dispatcher.Invoke runs CreateTimeline back
      // on the UI thread, because it changes notifying properties and may show an error.
      return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() =>
      {
        return CreateTimeline();
      }));
    }

    private CancellationTokenSource cancellationTokenSource;
    private async Task<bool> CanMoveToNextPage(CancellationToken cancellationToken)
    {
      userCredential = await googleCalendarService.GetCredentialsAsync(authorizationKey, cancellationToken);
      return userCredential != null;
    }


    private bool CreateTimeline()
    {
      ConnectionStatusVisible = false;

      GoogleCalendarTimeline timeline;
      if (State.EditedTimeline == null)
      {
        // A new timeline cannot be created until a credential exists.
        if (userCredential == null)
          return false;

        timeline = (GoogleCalendarTimeline)timelineFactory.Create(TimelineName, CalendarTimelineType);
        timeline.SourceAddress = "";
        timeline.TimelineKey = authorizationKey;
        timeline.SourceTypeName = TimelineName;
      }
      else
        timeline = (GoogleCalendarTimeline)State.EditedTimeline;

      timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[LocId.DefaultNameGoogleCalendar] : Title;
      // Every timeline saved here gets a fixed 15-minute update interval.
      timeline.UpdateInterval = TimeSpan.FromMinutes(15);
      // A list that never loaded counts as no calendar ticked.
      var calendarList = CalendarList?.Where(x => x.IsChecked).ToArray() ?? [];

      // For example, three listed calendars with two ticked give CalendarsToShow holding those two
      // ids. With none ticked, it sets Error, shows the status area again and returns false.
      if (!calendarList.Any())
      {
        Error = new ArgumentException(LocId.NoCalendarsSelected);
        ConnectionStatusVisible = true;
        return false;
      }

      timeline.CalendarsToShow = calendarList.Select(x => x.Id).ToArray();

      // A new timeline is added to the wizard state, and an edited one is updated in place.
      if (State.EditedTimeline == null)
        State.AddTimeline(timeline);
      else
        State.UpdateTimeline(timeline);

      return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
      return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
      // Acts only while a sign-in is pending: it stops that sign-in and closes the wizard with
      // Cancel. With nothing pending, nothing happens.
      if (cancellationTokenSource != null)
      {
        cancellationTokenSource.Cancel();
        cancellationTokenSource.Dispose();
        base.OnCloseRequested(MessageButtons.Cancel);
      }
    }

    private async Task LoadCalendarListAsync()
    {
      // For example, an edited timeline that stores two calendar ids gets those two entries
      // ticked, and the rest stay as loaded.
      GoogleCalendarTimeline timeline = (GoogleCalendarTimeline)State.EditedTimeline;
      if (timeline == null)
        CalendarList = await googleCalendarService.GetCalendarList(authorizationKey);
      else
      {
        CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

        if (timeline.CalendarsToShow != null)
          CalendarList.Each(x =>
          {
            if (timeline.CalendarsToShow.Contains(x.Id))
              x.IsChecked = true;
          });
      }

      // Reached only after a successful load, so a failed load leaves the list hidden.
      CalendarListVisible = true;
    }
  }
}
