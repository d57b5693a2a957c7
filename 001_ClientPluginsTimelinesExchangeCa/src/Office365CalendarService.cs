/*
 * Wraps an Office 365 calendar data API so that each query is made with a current access token.
 * Every public call first runs EnsureUpToDateCredentials on the shared credentials. That step
 * signs in, or refreshes silently, when the token expires within ten minutes or no token cache
 * exists. It then passes the current access token to DataAccessApi. When a timeline is given,
 * refreshed credentials are copied onto it and the timeline is saved through the messaging client.
 * Calendars are returned as they are, turned into view-model rows, or streamed with their items
 * for a date range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        readonly Office365Authentication _auth;
        /// <summary>
        /// Shared credentials, read both for the expiry check and for the access token passed to
        /// every API call.
        /// </summary>
        readonly Office365Credentials _globCredentials;
        readonly TimelinesMessageClient _timelinesMessageClient;
        readonly DataAccessApi _calendarsApi;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi)
        {
            _globCredentials = globCredentials;
            _auth = authentication;
            _calendarsApi = dataAccessApi;
            _timelinesMessageClient = timelinesMessageClient;
        }

        /// <summary>
        /// Ensures Access token is correct (refreshes it if needed)
        /// </summary>
        /// <param name="timeline">Timeline, where we need to store new token</param>
        async Task EnsureUpToDateCredentials(ExchangeCalendarTimeline timeline = null, CancellationToken token = default)
        {
            // Ten-minute margin: a token valid until 12:05 and checked at 12:00 counts as expiring
            // and is refreshed before use.
            var updateOnFly = TimeSpan.FromMinutes(10);
            var origCredentials = _globCredentials;
            if (origCredentials.ValidUntilUtc < DateTime.UtcNow.Add(updateOnFly) || origCredentials.SerializedTokenCache == null)
            {
                // With no token cache there is nothing to refresh from, so a full sign-in is
                // needed; otherwise a silent refresh from the cache gets a new token.
                if (origCredentials.SerializedTokenCache == null)
                    await _auth.AuthenticateAsync(token).ConfigureAwait(false);
                else
                await _auth.RefreshTokenSilentlyAsync(shouldAuthenticate: false, token).ConfigureAwait(false);
                // The refreshed credentials are written to a timeline only when one was passed;
                // otherwise they remain only in the shared credentials.
                if (timeline != null)
                    StoreCredentialsInTimeline(timeline);
            }
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var items = await GetCalendars().ConfigureAwait(false);
            // Every calendar starts checked. A calendar with a null or empty color gets the
            // default color; otherwise its color string is converted to ARGB.
            return items.Select(a => new Office365CalendarViewModelItem()
                {
                    Id = a.Id,
                    Name = a.Name,
                    IsChecked = true,
                    CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty()
                        ? Office365DefaultCalendarColor.Get()
                        : ColorHelper.ToArgb(a.Color)) // defaut color for calendars without color
                }).ToArray();
        }

        public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await EnsureUpToDateCredentials(timeline).ConfigureAwait(false);
            return await _calendarsApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
            DateTime from,
            DateTime to,
            ExchangeCalendarTimeline? timeline = null)
        {
            await EnsureUpToDateCredentials(timeline).ConfigureAwait(false);

            // GetCalendars repeats the credential check without the timeline, so any refresh
            // happening there is not stored on the timeline.
            var calendars = await GetCalendars().ConfigureAwait(false);
            var settingsCalendarIds = timeline?.SelectedCalendars;

            // If the timeline lists selected calendar ids, only calendars with those ids are kept,
            // and unknown ids are silently dropped. With no timeline or an empty selection, only
            // calendars flagged as default are used.
            var visibleCalendars = !settingsCalendarIds.IsNullOrEmpty()
                ? calendars.Where(a => settingsCalendarIds.Contains(a.Id)).ToList()
                : calendars.Where(a => a.IsDefault)
                    .ToList();

            foreach (var calendar in visibleCalendars)
            {
                // Items are requested per calendar with the access token current at that moment,
                // and there is no further credential check between calendars.
                var visibleCalendarItems = _calendarsApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendar.Id, from, to);
                // The whole item sequence for one calendar is buffered into an array before that
                // calendar is yielded to the caller.
                yield return new CalendarWithItems(calendar, await visibleCalendarItems.ToArrayAsync());
            }
        }

        /// <summary>
        /// Stores credentials in timeline
        /// </summary>
        void StoreCredentialsInTimeline(ExchangeCalendarTimeline a)
        {
            a.AccessToken = _globCredentials.AccessToken;
            a.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
            // Each element of the serialized token cache is cast to int for storage on the
            // timeline.
            a.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(i => (int) i).ToArray();
            a.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
            // Blocks synchronously on the save, with no cancellation, and keeps the timestamp
            // returned by the saved timeline.
            a.Timestamp = _timelinesMessageClient.SaveTimeline(a, CancellationToken.None).Result.Timestamp;
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            // Same refresh-then-query pattern as GetCalendars, here reading the calendar time zone
            // setting.
            await EnsureUpToDateCredentials(timeline).ConfigureAwait(false);
            return await _calendarsApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
        }
    }
}
