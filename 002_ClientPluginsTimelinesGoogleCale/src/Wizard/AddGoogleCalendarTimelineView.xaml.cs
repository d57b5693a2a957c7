/*
 * Is the code-behind for the wizard view that adds a Google Calendar timeline. Its constructor
 * only loads the view's XAML markup.
 */
using Finkit.ManicTime.Client.Main.Views;
using System;
using System.Windows;
using System.Windows.Controls;
using Uri = System.Uri;
using Application = System.Windows.Application;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            // Builds the controls declared in the paired XAML file, so they exist once the
            // constructor returns.
            InitializeComponent();
        }
    }
}
