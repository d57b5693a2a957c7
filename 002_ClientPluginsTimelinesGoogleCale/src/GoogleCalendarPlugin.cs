using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Plugins.Translations;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Source and timeline type names share one value and are matched as exact strings.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";

        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        private const string nameKey = "ManicTime.Plugin.GoogleCalendar.Name";
    }
}
