/*
 * Bindable row that pairs a calendar folder with a checked state for the wizard. Each setter
 * raises PropertyChanged only when the new value differs from the current one.
 */
using System.ComponentModel;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;

    public bool IsChecked
    {
        get => _isChecked;

        set
        {
            // Returning early on an equal value avoids raising a notification when nothing
            // changed.
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;

            OnPropertyChanged(nameof(IsChecked));
        }
    }

    private OutlookCalendarFolder _outlookCalendarFolder;
    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;

        set
        {
            // Equality here uses == as defined for OutlookCalendarFolder.
            if (_outlookCalendarFolder == value)
            {
                return;
            }

            _outlookCalendarFolder = value;

            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starts as an empty delegate, so OnPropertyChanged can invoke it without a null check when
    /// there are no subscribers.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
