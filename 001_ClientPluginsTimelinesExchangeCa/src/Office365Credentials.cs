/*
 * Holds an Office 365 access token, its expiry, the account email and a serialized token cache.
 * The values come from the constructor, from an MSAL AuthenticationResult, or from the stored
 * fields of an ExchangeCalendarTimeline. Both setters overwrite the properties in place, and the
 * timeline setter leaves Email as it was.
 */
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    
    public class Office365Credentials {
        internal System.DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }
        
        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// SerializedTokenCacheFormat is not set here and stays null.
        /// </summary>
        public Office365Credentials(System.DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache) {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials() { }
        
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat) {
            // ExpiresOn is converted to UTC so that ValidUntilUtc matches its name whatever offset
            // MSAL returned.
            ValidUntilUtc =  authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline) {
            try {
                ValidUntilUtc = System.DateTimeOffset.Parse(timeline.ValidUntilUtc);
            } catch (System.FormatException) {
                // Unparsable text falls back to the earliest possible expiry instead of failing.
                ValidUntilUtc = System.DateTimeOffset.MinValue;
            }
            
            AccessToken = timeline.AccessToken;
            // Each stored element is cast back to a byte to rebuild the cache array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
