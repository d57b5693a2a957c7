// Stand-in of the host's view and wizard API. Dialogs that the host would show are written to the
// log instead; only ViewControl is a WPF type. Not the host's code.
using System.ComponentModel;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>The root of a plug-in's wizard page view.</summary>
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    /// <summary>What a timeline wizard works on: the timeline being edited, or the ones it adds.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = [];
        public List<Timeline> UpdatedTimelines { get; } = [];

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard, bound to its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public TState State { get; set; }
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public object WindowHost { get; set; }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        public static void ShowMessage(object owner, string text, string caption, MessageButtons buttons) =>
            ApplicationLog.WriteInfo("[message] {0}: {1}", caption, text);

        public static void ShowError(object owner, Exception error) => ApplicationLog.WriteError("[dialog] {0}", error?.Message);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute)
    {
        public bool CanExecute { get; set; } = true;

        public void Execute()
        {
            if (CanExecute)
                execute();
        }
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Holds no translations: every key stands for itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    public static class TranslationKeys
    {
        public static class Timeline
        {
            public static class Exchange365
            {
                public const string NewCalendar = "Timeline.Exchange365.NewCalendar";
                public const string NoCalendarsSelected = "Timeline.Exchange365.NoCalendarsSelected";
                public const string NoCalendarsSelectedTitle = "Timeline.Exchange365.NoCalendarsSelectedTitle";
            }
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}
