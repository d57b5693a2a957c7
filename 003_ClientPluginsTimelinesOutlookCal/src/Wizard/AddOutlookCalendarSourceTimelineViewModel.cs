using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        private string _updateInterval;
        private string _title;
        private List<OutlookCalendarModelItem> _outlookCalendars;
        private bool _connectionStatusVisible;
        private Exception _error;
        private bool _useCategories;

        /// <summary>
        /// Gets or sets the update interval.
        /// </summary>
        /// <value>The update interval.</value>
        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value) return;
                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return _outlookCalendars; }
            set
            {
                if (_outlookCalendars == value) return;
                _outlookCalendars = value;
                OnPropertyChanged("OutlookCalendars");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [connection status visible].
        /// </summary>
        /// <value><c>true</c> if [connection status visible]; otherwise, <c>false</c>.</value>
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value)
                    return;
                _error = value;
                OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// False while the calendar list has not been loaded.
        /// </summary>
        public bool MultipleCalendars
        {
            get
            {
                if (OutlookCalendars == null) return false;
                return OutlookCalendars.Count > 1;
            }
        }

        public bool UseCategories
        {
            get { return _useCategories; }
            set
            {
                if (_useCategories == value) return;
                _useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
            Name = Translation.Current["NewTimeline.OutlookCalendar.DefaultTimelineName"];
            Title = Translation.Current["NewTimeline.OutlookCalendar.DefaultTimelineName"];
            UpdateInterval = "30";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();

                OutlookCalendars = outlookCalendarFolders
                    .Select(a => new OutlookCalendarModelItem { OutlookCalendarFolder = a })
                    .ToList();
            }
            catch (Exception ex)
            {
                // When the calendar folders cannot be read, the page has nothing to offer, so the
                // error is shown and the wizard is cancelled; the return stops the code below from
                // using a null list.
                ViewHelper.ShowError(WindowHost, ex);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }


            // A single calendar is preselected so the user can move on without ticking it.
            var onlyCalendar = OutlookCalendars.Count is 1;
            if (onlyCalendar)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            // On edit, checks the calendars the timeline already uses and loads its stored name,
            // interval and category setting over the defaults set in the constructor. Saved
            // calendars whose folder no longer exists are simply not shown.
            if (State.EditedTimeline != null)
            {
                OutlookCalendars
                    .Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(b => b.OutlookCalendarId == a.OutlookCalendarFolder.Id))
                    .Each(a => a.IsChecked = true);
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["NewTimeline.OutlookCalendar.DefaultTimelineName"]
                    : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double; a whole number of seconds formats without a fractional
                // part and so still passes the int.TryParse check later.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            // MultipleCalendars is computed from OutlookCalendars and has no setter, so its change
            // must be raised by hand once the list is loaded.
            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Runs on a worker thread but marshals the whole check back to the UI dispatcher,
            // because it sets bound properties and reads the calendar list shown on the page.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // A blank or non-integer interval is silently reset to the default instead of
                // blocking the page.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    UpdateInterval = "30";

                if (TryConnectToImap())
                    return true;
                ConnectionStatusVisible = true;
                return false;
            }));
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        /// <summary>
        /// This is the only page, so GetNextPage returns null.
        /// </summary>
        public override bool IsLastPage => true;

        /// <summary>
        /// Keeps the colour an edited timeline already has for that calendar id; new calendars get
        /// mid grey (128, 128, 128). SingleOrDefault throws if the saved timeline lists the same id
        /// twice.
        /// </summary>
        private int GetColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                var existingColor = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == id);
                if (existingColor is not null)
                {
                    return existingColor.Color;
                }
            }
            return ColorHelper.RgbValuesToColor(128, 128, 128);
        }

        #region Private methods
        /// <summary>
        /// Validates the selection, fills the timeline from the page fields, test-imports today's
        /// events and only then hands the timeline to the wizard state. Returns false with Error
        /// set on any exception, or false with Error left unchanged when no calendar is checked.
        /// </summary>
        private bool TryConnectToImap()
        {
            try
            {
                OutlookCalendarTimeline timelineToSave;

                var selectedOutlookCalendarFolder = OutlookCalendars.Where(a => a.IsChecked).Select(a =>
                {
                    return new OutlookCalendar
                    {
                        Name = a.OutlookCalendarFolder.Name,
                        OutlookCalendarId = a.OutlookCalendarFolder.Id,
                        Color = GetColor(a.OutlookCalendarFolder.Id),
                    };
                }).ToList();

                // An empty selection fails without setting Error, so the connection status is
                // shown with whatever Error already held.
                if (selectedOutlookCalendarFolder.Count == 0)
                {
                    return false;
                }

                if (State.EditedTimeline == null)
                {
                    // A new timeline is created under the plug-in's source and timeline type names.
                    timelineToSave = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.TimelineTypeName);
                    timelineToSave.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    timelineToSave = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timelineToSave.DisplayName = !string.IsNullOrEmpty(Title)
                    ? Title
                    : Translation.Current["NewTimeline.OutlookCalendar.DefaultTimelineName"];

                // The interval is in seconds, so the default "30" means 30 seconds. int.Parse
                // relies on CanMoveToNextPage having already replaced a non-numeric value with
                // "30".
                timelineToSave.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                    ? 30
                    : int.Parse(UpdateInterval));

                // Replaces the whole calendar list, so calendars unchecked on this page are
                // dropped from an edited timeline.
                timelineToSave.OutlookCalendars = selectedOutlookCalendarFolder;

                timelineToSave.UseCategories = UseCategories;

                timelineToSave.SourceAddress = "";

                // The import is a trial run over today's events only; any exception it throws
                // lands in the catch, so the timeline is never added or updated unless the import
                // succeeds.
                OutlookCalendarImporter.GetEvents(
                    selectedOutlookCalendarFolder,
                    UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timelineToSave),
                    () => _timelineEntityFactory.Create<Activity>(timelineToSave),
                    Clock.Now().Date,
                    Clock.Now().AddDays(0).Date,
                    _globalAppSettings.GetSnapshot().GetDayStartShift()
                    );

                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timelineToSave);
                }
                else
                {
                    State.UpdateTimeline(timelineToSave);
                }

                return true;
            }
            catch (Exception ex)
            {
                Error = ex;
                return false;
            }
        }
        #endregion
    }
}
