/*
 * Obtains Microsoft Graph access tokens through MSAL and hands each result, with the serialized
 * token cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync first copies the
 * stored cache from the credentials into _tokenCacheBytes. The BeforeAccess hook loads those bytes
 * into MSAL's in-memory cache, and the AfterAccess hook writes any changed cache back into the
 * same field. A silent refresh that needs user interaction falls back to the interactive
 * AuthenticateAsync. Other failures are logged and not rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "YOUR_CLIENT_ID";

        /// <summary>
        /// Loopback redirect used by both client builders. It must match the redirect registered
        /// for ClientId.
        /// </summary>
        public const string ReplyUri = "http://localhost";

        /// <summary>
        /// The same scopes are requested by the interactive and the silent path, so a silently
        /// renewed token carries the scopes of the original sign-in.
        /// </summary>
        public static string[] GraphScopes =
        [
            "Calendars.Read",
            "Calendars.ReadBasic",
            "MailboxSettings.Read"
        ];
    }

    public class Office365Authentication
    {
        private readonly Office365Credentials _office365Credentials;
        /// <summary>
        /// Serialized MSAL cache shared between the public methods and the two cache callbacks. A
        /// null value means there is no cache to load.
        /// </summary>
        private byte[]? _tokenCacheBytes;

        /// <summary>
        /// Tag stored alongside the cache bytes so the persisted cache is marked as MSAL v3
        /// serialization, the same format TokenCache_AfterAccess produces.
        /// </summary>
        private const string MsalV3ApplicationFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _office365Credentials = globalCredentials;
        }

        /// <summary>
        /// No BeforeAccess hook is registered here, so MSAL starts from an empty cache and always
        /// shows the sign-in prompt. A cancelled or failed login is only logged, and
        /// SetGlobalCredentials is not reached.
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            try
            {
                var publicClientApplication = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // Hooked before the interactive call so the cache written by the login is in
                // _tokenCacheBytes when it is passed on below.
                publicClientApplication.UserTokenCache.SetAfterAccess(TokenCache_AfterAccess);

                var result = await publicClientApplication
                    .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                    .ExecuteAsync(cancellationToken);

                // If the cache did not change, _tokenCacheBytes still holds whatever it held
                // before, such as the bytes RefreshTokenSilentlyAsync loaded.
                _office365Credentials.SetGlobalCredentials(result, _tokenCacheBytes, MsalV3ApplicationFormat);
            }
            catch (Exception ex)
            {
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
            }
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            // Loaded before the branch so the stored cache is available to
            // TokenCache_BeforeAccess, and so it is passed along unchanged if the interactive path
            // leaves the cache as it was.
            _tokenCacheBytes = _office365Credentials.SerializedTokenCache;
            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(true);
                return;
            }

            try
            {
                var publicClientApplication = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();
                // Deserializes the stored bytes into MSAL's cache, which lets GetAccountsAsync
                // find the previously signed-in account.
                publicClientApplication.UserTokenCache.SetBeforeAccess(TokenCache_BeforeAccess);
                // Hooked before the silent call so a cache renewed during it is captured into
                // _tokenCacheBytes before it is handed to the credentials below.
                publicClientApplication.UserTokenCache.SetAfterAccess(TokenCache_AfterAccess);
                var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(true);
                // With an empty cache, FirstOrDefault yields null. MSAL then throws
                // MsalUiRequiredException, which sends control to the interactive login below.
                var authResult = await publicClientApplication
                    .AcquireTokenSilent(AuthenticationConstants.GraphScopes,
                        accounts.FirstOrDefault())
                    .ExecuteAsync();

                _office365Credentials.SetGlobalCredentials(authResult, _tokenCacheBytes, MsalV3ApplicationFormat);

                publicClientApplication = null;
            }
            catch (Exception exception)
            {
                // Only the UI-required case re-prompts the user. Any other error is logged and
                // leaves the existing credentials untouched.
                if (exception is MsalUiRequiredException)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(true);
                    return;
                }

                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Tries the MSAL v3 format first, then the ADAL v3 format. If both fail, the errors are
        /// logged and MSAL continues with an empty cache.
        /// </summary>
        private void TokenCache_BeforeAccess(TokenCacheNotificationArgs args)
        {
            if (_tokenCacheBytes == null)
                return;

            try
            {
                args.TokenCache.DeserializeMsalV3(_tokenCacheBytes);
            }
            catch (Exception msalException)
            {
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(msalException);

                try
                {
                    //simple attempt to try to deserialize as adal token cache
                    args.TokenCache.DeserializeAdalV3(_tokenCacheBytes);
                }
                catch (Exception adalException)
                {
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(adalException);
                }
            }
        }

        private void TokenCache_AfterAccess(TokenCacheNotificationArgs args)
        {
            // When MSAL reports no change, the previous bytes are kept, so an unchanged cache is
            // never replaced.
            if (!args.HasStateChanged)
                return;

            _tokenCacheBytes = args.TokenCache.SerializeMsalV3();
        }
    }
}
