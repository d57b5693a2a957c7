// Replacement of the Google calendar client, whose server and sign-in can't be had here. Signing in
// (the sign-in stand-in) keeps a token for the key under GoogleCalendarTokens/ in the content folder;
// a signed-in key's calendars and events come from google-calendar.json there: a JSON array of
// calendars (Id, Title, Color, CalendarEvents). A key that never signed in is refused.
using System.IO;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using Newtonsoft.Json;

namespace ManicTime.GoogleCalendar
{
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; } = [];
    }
}

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarListItem
    {
        public string Id { get; set; }
        public bool IsChecked { get; set; }
    }

    public class GoogleCalendarService
    {
        private readonly string dataFile;
        private readonly GoogleAuthorizationCodeFlow flow;

        public GoogleCalendarService(string contentDir)
        {
            dataFile = Path.Combine(contentDir, "google-calendar.json");
            flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = "sign-in stand-in", ClientSecret = "sign-in stand-in" },
                DataStore = new FileDataStore(Path.Combine(contentDir, "GoogleCalendarTokens"), true)
            });
        }

        /// <summary>Signs the key in: the sign-in stand-in issues a token and keeps it for the key.</summary>
        public async Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken)
        {
            var token = new TokenResponse
            {
                AccessToken = Guid.NewGuid().ToString("N"),
                TokenType = "Bearer",
                ExpiresInSeconds = 3600,
                IssuedUtc = DateTime.UtcNow
            };
            await flow.DataStore.StoreAsync(key, token).WaitAsync(cancellationToken);
            return new UserCredential(flow, key, token);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string key) =>
            (await ReadCalendars(key)).Select(c => new GoogleCalendarListItem { Id = c.Id }).ToArray();

        /// <summary>The calendars with the given ids (all where none are given) and their events that overlap from..to.</summary>
        public async Task<CalendarEventGroup[]> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds)
        {
            var calendars = await ReadCalendars(key);
            foreach (var calendar in calendars)
                calendar.CalendarEvents = calendar.CalendarEvents.Where(e => e.StartTime.DateTime < to && e.EndTime.DateTime > from).ToArray();
            return calendars.Where(c => calendarIds == null || calendarIds.Contains(c.Id)).ToArray();
        }

        private async Task<CalendarEventGroup[]> ReadCalendars(string key)
        {
            if (await flow.LoadTokenAsync(key, CancellationToken.None) == null)
                throw new InvalidOperationException($"The calendar account of key '{key}' has not signed in.");
            return JsonConvert.DeserializeObject<CalendarEventGroup[]>(await File.ReadAllTextAsync(dataFile));
        }
    }
}
