/*
 * Signs users in to Azure AD through MSAL for whichever backend endpoint is currently configured.
 * The client id is looked up again on every use, and one public client application is kept and
 * rebuilt whenever that id changes, so each endpoint gets its own token cache. Authenticate first
 * tries a silent token for the hinted account and falls back to the interactive dialog unless told
 * not to. It remembers the signed-in user name so ReAuthenticate can later repeat a silent
 * sign-in. ForgetLastUser clears both the name and the application, so the next call starts from
 * an empty cache.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using Bradenix.DataTypes;
using Bradenix.Exceptions;

namespace Bradenix.Services
{
    /// <summary>
    /// Azure AD sign-in through MSAL. The client id comes from the appSettings key
    /// "AzureADClientId.{endpoint}" of App.config, so each backend endpoint has its own.
    /// </summary>
    public class AzureADAuthenticationService : IAzureADAuthenticationService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string[] Scopes = { "User.Read" };

        private readonly IConfigurationService _configurationService;
        private IPublicClientApplication _application;
        private string _lastUserName;

        public AzureADAuthenticationService(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        /// <summary>
        /// Read on every access, so switching the current endpoint takes effect on the next call; a
        /// missing appSettings key gives null, which counts as not configured.
        /// </summary>
        private string ClientId => ConfigurationManager.AppSettings["AzureADClientId." + _configurationService.CurrentOrDefaultEndpoint];

        public bool IsAzureADAuthEnabled()
        {
            return !string.IsNullOrEmpty(ClientId);
        }

        /// <summary>
        /// Tries the cached account of the hinted user first, then, unless silentOnly, the
        /// sign-in dialog. Null when the user closes the dialog; other failures throw
        /// BradenixServiceException.
        /// </summary>
        public async Task<AzureADAuthenticationResult> Authenticate(string userHint, bool silentOnly = false)
        {
            try
            {
                var application = GetApplication();
                var accounts = await application.GetAccountsAsync();
                // Without a matching cached account, the account is null; the silent attempt then
                // cannot succeed and falls through to the dialog, or to an error when silentOnly
                // is set.
                var account = accounts.FirstOrDefault(a => string.Equals(a.Username, userHint, StringComparison.OrdinalIgnoreCase));
                AuthenticationResult result;
                try
                {
                    result = await application.AcquireTokenSilent(Scopes, account).ExecuteAsync();
                }
                catch (MsalUiRequiredException) when (!silentOnly)
                {
                    // With silentOnly set, the filter above does not match, so the
                    // MsalUiRequiredException reaches the outer MsalException handler and comes
                    // out as BradenixServiceException.
                    result = await application.AcquireTokenInteractive(Scopes).WithLoginHint(userHint).ExecuteAsync();
                }

                // The account's own user name is kept, not the hint, and ReAuthenticate relies on
                // it; a result without an account leaves it null.
                _lastUserName = result.Account?.Username;
                return new AzureADAuthenticationResult
                {
                    AccessToken = result.AccessToken,
                    DisplayableUserId = result.Account?.Username,
                    UserId = result.Account?.HomeAccountId?.Identifier
                };
            }
            catch (MsalClientException e) when (e.ErrorCode == MsalError.AuthenticationCanceledError)
            {
                Logger.Info("Azure AD sign-in was cancelled by the user.");
                return null;
            }
            catch (MsalException e)
            {
                // The original MSAL exception is kept as the inner exception.
                throw new BradenixServiceException("Azure AD authentication failed.", e);
            }
        }

        /// <summary>
        /// Silent sign-in of the last user, for reconnecting.
        /// </summary>
        public async Task<AzureADAuthenticationResult> ReAuthenticate()
        {
            if (string.IsNullOrEmpty(_lastUserName))
            {
                throw new BradenixServiceException("No Azure AD user to authenticate again.");
            }
            // Silent only, so reconnecting never opens the dialog; when no cached token can be
            // refreshed, this throws instead of prompting.
            return await Authenticate(_lastUserName, true);
        }

        /// <summary>
        /// Drops the last user and the token cache with it.
        /// </summary>
        public void ForgetLastUser()
        {
            _lastUserName = null;
            _application = null;
        }

        private IPublicClientApplication GetApplication()
        {
            var clientId = ClientId;
            if (string.IsNullOrEmpty(clientId))
            {
                throw new BradenixServiceException($"Azure AD sign-in is not configured for endpoint '{_configurationService.CurrentOrDefaultEndpoint}'.");
            }

            // Comparing client ids rebuilds the application after an endpoint change; reusing the
            // old one would ask for tokens under the wrong app registration.
            if (_application == null || _application.AppConfig.ClientId != clientId)
            {
                // The multiple-organizations audience accepts work or school accounts from any
                // Azure AD tenant.
                _application = PublicClientApplicationBuilder.Create(clientId)
                    .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs)
                    .WithDefaultRedirectUri()
                    .Build();
            }
            return _application;
        }
    }
}
