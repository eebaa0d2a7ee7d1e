/*
 * Tests RestService sign-in against the test backend: password sign-in through a configured
 * endpoint, two-factor codes, mapping of error codes, token sign-in and reconnection, forced
 * password change, and sign-out. Success is checked on the server side by asking the fixture for
 * the status of the client's ActiveSessionKey, so a test passes only when the server holds that
 * session live. The Submit helper fills in the password change form and waits for the background
 * request to finish before the next attempt.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;
using Bradenix.DataTypes;
using Bradenix.Models;
using Bradenix.Properties;
using Bradenix.Services;
using Bradenix.Util;
using Bradenix.ViewModels;

namespace Bradenix.Tests
{
    [Collection("Backend")]
    public class SignInTests
    {
        private readonly BackendFixture _backend;

        public SignInTests(BackendFixture backend)
        {
            _backend = backend;
        }

        [Fact]
        public async Task PasswordSignInReachesTheStandInThroughTheLocalEndpoint()
        {
            var loginModel = new LoginModel { FullUserName = "local/alice" };
            var configuration = new ConfigurationService("Bradenix", "1.0", _backend.Endpoints);
            // The "local/" prefix selects the endpoint that points at the fixture's address, and
            // the prefix is removed from the name sent to the server.
            configuration.SetConfigurationBasedOnUser(loginModel);
            Assert.Equal(BackendFixture.Address, configuration.BackendUrl);
            Assert.Equal("alice", loginModel.UserName);

            var restService = new RestService(configuration);
            var result = await restService.LoginAsync(loginModel.UserName, "alice-pass".ToSecureString());

            Assert.Equal(LoginResult.Success, result.LoginResult);
            Assert.Equal(HttpStatusCode.OK, _backend.UserStatus(restService.ActiveSessionKey));
            // A fresh client with a wrong password gets Unauthorized rather than a network error,
            // so the endpoint answered.
            var wrongPassword = await new RestService(configuration).LoginAsync("alice", "wrong".ToSecureString());
            Assert.Equal(LoginResult.Unauthorized, wrongPassword.LoginResult);
        }

        [Fact]
        public async Task TwoFactorSignInNeedsTheIssuedCode()
        {
            var restService = new RestService(_backend.Configuration);
            var password = "carol-pass".ToSecureString();

            // Without a code the server asks for one, and a wrong code gives BadVerificationCode;
            // the code the fixture issued then completes the sign-in on the same client.
            Assert.Equal(LoginResult.TwoFactorRequired, (await restService.LoginAsync("carol", password)).LoginResult);
            Assert.Equal(LoginResult.BadVerificationCode, (await restService.LoginAsync("carol", password, "wrong")).LoginResult);
            var result = await restService.LoginAsync("carol", password, _backend.IssuedCode("carol"));

            Assert.Equal(LoginResult.Success, result.LoginResult);
            Assert.Equal(HttpStatusCode.OK, _backend.UserStatus(restService.ActiveSessionKey));
        }

        [Fact]
        public async Task UnknownErrorCodesMapToUnauthorizedOrToFailedVerificationWhileACodeIsPending()
        {
            var restService = new RestService(_backend.Configuration);

            // A wrong password with no code pending maps to Unauthorized; once a code is pending,
            // the wrong password paired with the valid code maps to AdditionalVerificationFailed
            // instead.
            Assert.Equal(LoginResult.Unauthorized, (await restService.LoginAsync("carol", "wrong".ToSecureString())).LoginResult);
            Assert.Equal(LoginResult.TwoFactorRequired, (await restService.LoginAsync("carol", "carol-pass".ToSecureString())).LoginResult);
            var result = await restService.LoginAsync("carol", "wrong".ToSecureString(), _backend.IssuedCode("carol"));

            Assert.Equal(LoginResult.AdditionalVerificationFailed, result.LoginResult);
        }

        [Fact]
        public async Task TokenSignInAndReconnectWithTheToken()
        {
            var restService = new RestService(_backend.Configuration);
            // The single-argument LoginAsync signs in with a token instead of a name and password.
            Assert.Equal(LoginResult.Success, (await restService.LoginAsync("erin-directory-token")).LoginResult);
            var firstSessionKey = restService.ActiveSessionKey;
            _backend.CloseSession(firstSessionKey);

            // A token session has no password to renew it with; the token signs in again.
            Assert.Equal(LoginResult.Unauthorized, (await restService.Reconnect()).LoginResult);
            var result = await restService.Reconnect("erin-directory-token");

            Assert.Equal(LoginResult.Success, result.LoginResult);
            Assert.NotEqual(firstSessionKey, restService.ActiveSessionKey);
            Assert.Equal(HttpStatusCode.OK, _backend.UserStatus(restService.ActiveSessionKey));
        }

        [Fact]
        public async Task ForcedPasswordChangeGivesASessionAfterTheServerAcceptsTheNewPassword()
        {
            var restService = new RestService(_backend.Configuration);
            // This account's sign-in gives no session but PasswordChangeRequired. The response
            // carries a separate change key and the server's password rules, which seed the change
            // form.
            var result = await restService.LoginAsync("dave", "dave-pass".ToSecureString());
            Assert.Equal(LoginResult.PasswordChangeRequired, result.LoginResult);
            var viewModel = new PasswordChangeViewModel(new PasswordService(restService), new PasswordChangeModel
            {
                PasswordChangeSessionKey = result.Response.PasswordChangeSessionKey,
                MinPasswordLength = result.Response.MinPasswordLength,
                MinNonAlphabeticalChars = result.Response.MinNonAlphabeticalChars
            });
            PasswordChangeModel completed = null;
            viewModel.PasswordChangeCompleted += (sender, model) => completed = model;

            // There are three submissions in order. The old password is refused as unchanged, and
            // a short one as too weak, which also highlights the requirements. A valid one
            // completes the change and clears the error.
            Submit(viewModel, "dave-pass");
            Assert.Equal(Resources.PasswordChange_UnchangedPassword, viewModel.ErrorMessage);
            Submit(viewModel, "short-1");
            Assert.Equal(Resources.PasswordChange_TooWeakPassword, viewModel.ErrorMessage);
            Assert.True(viewModel.IsRequirementsHighlighted);
            Submit(viewModel, "New-dave-1");

            Assert.NotNull(completed);
            Assert.Null(viewModel.ErrorMessage);
            // The session key in the completed model is live on the server.
            Assert.Equal(HttpStatusCode.OK, _backend.UserStatus(completed.SessionKey));

            // The sign-in screen takes over the new session, as MainViewModel hands it on.
            var connection = new ConnectionService(restService, null);
            var login = new LoginViewModel(restService, connection, null);
            LoginModel loggedIn = null;
            ConnectionChangeResult connected = null;
            login.LoggedIn += (sender, model) => loggedIn = model;
            connection.ConnectionStatusChanged += (sender, change) => connected = change;
            // Handing over the new password and key raises LoggedIn with that key and marks the
            // connection Connected with password authentication.
            login.FinalizePasswordChange(completed.NewPassword.ToSecureString(), completed.SessionKey);
            Assert.Equal(completed.SessionKey, loggedIn.SessionKey);
            Assert.Equal(ConnectionStatus.Connected, connected.Status);
            Assert.Equal(AuthenticationProviderType.Password, connection.AuthenticationProviderType);

            // A session taken over later replaces the key that the client carries.
            login.FinalizePasswordChange(completed.NewPassword.ToSecureString(), (await _backend.SignIn("dave", "New-dave-1")).ActiveSessionKey);
            Assert.True((await restService.HttpGet(ApiUrls.USER)).IsSuccessStatusCode);
        }

        [Fact]
        public async Task SignOutEndsTheSessionOnTheServer()
        {
            // A sign-out before any sign-in has no session to end.
            await new RestService(_backend.Configuration).Logout();
            var restService = await _backend.SignIn("alice", "alice-pass");
            var sessionKey = restService.ActiveSessionKey;

            await restService.Logout();

            // The test polls until the server reports the old key as Unauthorized.
            Assert.True(BackendFixture.WaitUntil(() => _backend.UserStatus(sessionKey) == HttpStatusCode.Unauthorized));
        }

        /// <summary>
        /// Submits the password twice as typed and waits until the form is open again.
        /// </summary>
        internal static void Submit(PasswordChangeViewModel viewModel, string password)
        {
            // Both fields get the same text so the mismatch check passes and the outcome is
            // decided by the server.
            viewModel.NewPassword = password;
            viewModel.NewPasswordAgain = password;
            viewModel.LoginCommand.Execute(null);
            // CanPerformPasswordChange becomes true again when the request has finished, so the
            // asserts after Submit see its result.
            Assert.True(BackendFixture.WaitUntil(() => viewModel.CanPerformPasswordChange));
        }
    }
}
