/*
 * Code-behind that only loads the view's XAML layout; the view has no logic of its own.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        this.InitializeComponent();
    }
}
