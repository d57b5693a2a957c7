/*
 * Runs a one-page wizard step that adds or edits an Office 365 calendar timeline. For an existing
 * timeline, OnViewLoaded copies its title, interval and stored credentials into the page and
 * starts TestConnection right away; for a new one, the user starts that test. TestConnection
 * refreshes the token, then LoadCalendarsAsync fills CalendarList and re-checks the previously
 * saved calendars. When the wizard asks to move on, CanMoveToNextPage runs Validate on the UI
 * dispatcher, and Validate calls SaveTimeline to write the timeline into the wizard state.
 * cancellationTokenSource is non-null only while a connection test runs, and OnCancel relies on
 * that.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Translation = Finkit.ManicTime.Common.Localization.Translation;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly Office365Authentication authentication;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService calendarService;
    private bool isExistingTimeline;
    private DelegateCommand testConnectionCommand;
    private string updateInterval;
    private string title;
    private bool connectionStatusVisible;
    private bool isAuthSuccess;
    private Exception error;
    private bool noCalendarsSelectedMessageVisible;
    private string connectionErrorHelpTopic;
    private bool calendarListVisible;
    private Office365CalendarViewModelItem[] calendarList;
    private CancellationTokenSource cancellationTokenSource;

    public DelegateCommand TestConnectionCommand
    {
        get => testConnectionCommand;
        set => testConnectionCommand = value;
    }

    public string UpdateInterval
    {
        get => updateInterval;
        set
        {
            if (updateInterval == value)
            {
                return;
            }

            updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
            {
                return;
            }

            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value)
            {
                return;
            }

            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public bool IsAuthSuccess
    {
        get => isAuthSuccess;
        set
        {
            if (isAuthSuccess == value)
            {
                return;
            }

            isAuthSuccess = value;
            OnPropertyChanged(nameof(IsAuthSuccess));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value)
            {
                return;
            }

            error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    public bool NoCalendarsSelectedMessageVisible
    {
        get => noCalendarsSelectedMessageVisible;
        set
        {
            if (noCalendarsSelectedMessageVisible == value)
            {
                return;
            }

            noCalendarsSelectedMessageVisible = value;
            OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value)
            {
                return;
            }

            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    public bool CalendarListVisible
    {
        get => calendarListVisible;
        set
        {
            if (calendarListVisible == value)
            {
                return;
            }

            calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public Office365CalendarViewModelItem[] CalendarList
    {
        get => calendarList;
        set
        {
            if (calendarList == value)
            {
                return;
            }

            calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
    {
        this.timelineFactory = timelineFactory;
        this.credentials = credentials;
        this.authentication = authentication;
        calendarService = office365CalenderService;

        Name = Translation.Current[TranslationKeys.Timeline.Exchange365.NewCalendar];
        Title = Translation.Current[TranslationKeys.Timeline.Exchange365.NewCalendar];
        // SaveTimeline reads this text as seconds, so the default of "15" becomes a 15-second
        // interval.
        UpdateInterval = 15.ToString();
        HelpTopic = WebTopics.HelpAddExchangeTimeline;
        IsAuthSuccess = false;
        TestConnectionCommand = new DelegateCommand(TestConnection)
        {
            CanExecute = true
        };
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        if (base.State.EditedTimeline != null)
        {
            // The cast throws InvalidCastException if the edited timeline is any other type, so
            // this page assumes it is only given Exchange calendar timelines.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
            Title = string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName) ? Translation.Current[TranslationKeys.Timeline.Exchange365.NewCalendar] : base.State.EditedTimeline.DisplayName;
            // Written with the invariant culture so the later int parse sees plain digits; for
            // example, a 900-second interval shows as "900" and saves back as 900 seconds.
            UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
            // The global credentials are replaced only when the timeline has a stored token;
            // otherwise the refresh uses whatever they already hold.
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            isExistingTimeline = true;
            // TestConnection is async void, so it returns at its first await and the next line
            // disables the button while the test is still running; a failed test turns it back on.
            TestConnection();
            TestConnectionCommand.CanExecute = false;
        }
    }

    /// <summary>
    /// Resets the status flags, then refreshes the token and loads the calendars; any exception is
    /// shown through Error and hides the list.
    /// </summary>
    private async void TestConnection()
    {
        Error = null;
        ConnectionStatusVisible = false;
        NoCalendarsSelectedMessageVisible = false;
        try
        {
            IsRefreshing = true;
            ShowCancelButton = true;
            // A fresh source for each test; the finally block sets it back to null, so OnCancel
            // only acts while a test is in progress.
            cancellationTokenSource = new CancellationTokenSource();
            // The first argument is true only when creating a new timeline. After
            // ConfigureAwait(false), the code below may run off the UI thread, which is why the
            // catch marshals the command change through the dispatcher.
            await authentication.RefreshTokenSilentlyAsync(isExistingTimeline == false, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            await LoadCalendarsAsync().ConfigureAwait(continueOnCapturedContext: false);
            IsAuthSuccess = true;
        }
        catch (Exception ex)
        {
            Error = ex;
            // CanExecute on the command is changed on the UI thread.
            Application.Current.Dispatcher.Invoke(EnableTestConnection);
            ApplicationLog.WriteError(ex);
            ConnectionStatusVisible = true;
            CalendarListVisible = false;
            IsAuthSuccess = false;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            cancellationTokenSource = null;
        }
    }

    private async Task LoadCalendarsAsync()
    {
        // The list returned by the service replaces CalendarList whole, so checks made before a
        // retest are lost, and saved selections are reapplied below.
        CalendarList = await calendarService.GetCalendarViewModelItems().ConfigureAwait(continueOnCapturedContext: true);
        var exchangeCalendarTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
        if (exchangeCalendarTimeline != null && exchangeCalendarTimeline.SelectedCalendars != null)
        {
            // Marks each item whose Id was saved; for example, saved ids a and c against a list a,
            // b, c leave a and c checked and b as returned.
            CalendarList.Each(delegate (Office365CalendarViewModelItem a)
            {
                if (exchangeCalendarTimeline.SelectedCalendars.Contains(a.Id))
                {
                    a.IsChecked = true;
                }
            });
        }

        CalendarListVisible = true;
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // Validation shows a message box and changes bound properties, so it runs through the
        // dispatcher, while the returned task is started on the thread pool.
        return Task.Run(ValidateOnDispatcher);
    }

    private int GetColor()
    {
        if (base.State.EditedTimeline != null)
        {
            return ((ExchangeCalendarTimeline)base.State.EditedTimeline).Color;
        }

        // New timelines get mid grey; edited ones keep their stored color.
        return ColorHelper.RgbValuesToColor(128, 128, 128);
    }

    private bool SaveTimeline()
    {
        try
        {
            // Reuses the edited timeline or creates one through the factory; either way later
            // steps write into the same object.
            var exchangeCalendarTimeline = ((base.State.EditedTimeline == null) ? ((ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName)) : ((ExchangeCalendarTimeline)base.State.EditedTimeline));
            exchangeCalendarTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            exchangeCalendarTimeline.DisplayName = (string.IsNullOrEmpty(Title) ? Translation.Current[TranslationKeys.Timeline.Exchange365.NewCalendar] : Title);
            // An empty text means 15 seconds. int.Parse throws on non-integer text, and the catch
            // below turns that into Error, but Validate replaces such text first.
            exchangeCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 15 : int.Parse(UpdateInterval));
            // With no format in the credentials, the stored "Format" entry is removed so an older
            // value does not remain on the timeline.
            if (string.IsNullOrEmpty(credentials.SerializedTokenCacheFormat))
            {
                ((ConcurrentDictionary<string, object>)exchangeCalendarTimeline.Properties).TryRemove("Format", out _);
            }
            else
            {
                exchangeCalendarTimeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
            }

            // Likewise, "Bytes" is removed when there is no token cache, so a stale cache is not
            // kept.
            if (credentials.SerializedTokenCache == null)
            {
                ((ConcurrentDictionary<string, object>)exchangeCalendarTimeline.Properties).TryRemove("Bytes", out _);
            }
            else
            {
                // Each byte is widened to an int, so every element lies in 0 to 255.
                exchangeCalendarTimeline.SerializedTokenCache = credentials.SerializedTokenCache.Select((byte a) => (int)a).ToArray();
            }

            exchangeCalendarTimeline.Color = GetColor();
            exchangeCalendarTimeline.AccessToken = credentials.AccessToken;
            exchangeCalendarTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
            exchangeCalendarTimeline.SourceAddress = "";
            // If the connection never succeeded, CalendarList is still null, Where throws
            // ArgumentNullException, and the catch reports it through Error.
            var array = CalendarList.Where((Office365CalendarViewModelItem a) => a.IsChecked).ToArray();
            // With nothing checked, the user is told and the wizard state is left unchanged,
            // although the timeline object may already have been modified above.
            if (!array.Any())
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[TranslationKeys.Timeline.Exchange365.NoCalendarsSelected], Translation.Current[TranslationKeys.Timeline.Exchange365.NoCalendarsSelectedTitle], MessageButtons.Ok);
                NoCalendarsSelectedMessageVisible = true;
                return false;
            }

            NoCalendarsSelectedMessageVisible = false;
            exchangeCalendarTimeline.SelectedCalendars = array.Select((Office365CalendarViewModelItem a) => a.Id).ToArray();
            // Whether a timeline was being edited decides add versus update, matching the choice
            // made when the object was obtained.
            if (base.State.EditedTimeline == null)
            {
                base.State.AddTimeline(exchangeCalendarTimeline);
            }
            else
            {
                base.State.UpdateTimeline(exchangeCalendarTimeline);
            }

            return true;
        }
        catch (Exception error)
        {
            // Any failure while saving marks authentication as failed and makes the method return
            // false.
            IsAuthSuccess = false;
            Error = error;
        }

        return false;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    /// <summary>
    /// Only acts while a connection test is running: it cancels and disposes the token source, then
    /// closes the wizard with Cancel. At any other time nothing happens here.
    /// </summary>
    protected override void OnCancel()
    {
        if (cancellationTokenSource != null)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            base.OnCloseRequested(MessageButtons.Cancel);
        }
    }

    private bool EnableTestConnection()
    {
        // The assignment expression yields true, so the method fits the Func<bool> form that
        // Dispatcher.Invoke takes.
        return TestConnectionCommand.CanExecute = true;
    }

    private bool ValidateOnDispatcher()
    {
        return Application.Current.Dispatcher.Invoke(Validate);
    }

    private bool Validate()
    {
        // Text such as "abc" or "90.5" is reset to "15" so SaveTimeline can parse it.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
        {
            UpdateInterval = 15.ToString();
        }

        if (SaveTimeline())
        {
            return true;
        }

        // The connection status shows for any failed save except the case with no calendar
        // checked, which already has its own message.
        ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;
        return false;
    }
}
