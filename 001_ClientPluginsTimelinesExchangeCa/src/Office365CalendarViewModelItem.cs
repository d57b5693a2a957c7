using System.ComponentModel;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// One calendar in the wizard's list; ticking it raises PropertyChanged so the view follows.
    /// </summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }

        public string Name { get; set; }

        public System.Drawing.Color CalendarColor { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;

                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// The colour shown for a calendar that has none: the importer's default group colour, opaque.
    /// </summary>
    public static class Office365DefaultCalendarColor
    {
        public static int Get() => unchecked((int)0xFF000000) | ColorHelper.RgbValuesToColor(
            (byte)ResourceConstants.GetInt(4), (byte)ResourceConstants.GetInt(5), (byte)ResourceConstants.GetInt(6));
    }
}
