/*
 * Pins down rules that the tests check locally: how LoginModel splits a sign-in name, how
 * ConfigurationService picks an endpoint from it, when LoginViewModel drops a saved session key,
 * and how PasswordChangeViewModel checks input and words its password requirements.
 */
using Xunit;
using Bradenix.Models;
using Bradenix.Properties;
using Bradenix.Services;
using Bradenix.Util;
using Bradenix.ViewModels;

namespace Bradenix.Tests
{
    [Collection("Backend")]
    public class RulesTests
    {
        private readonly BackendFixture _backend;

        public RulesTests(BackendFixture backend)
        {
            _backend = backend;
        }

        /// <summary>
        /// Worked cases: "a/b/c" splits only at the first slash, into "a" and "b/c". A name without
        /// a slash has empty parts and is used whole. "local/" gives an empty user name, while "/"
        /// keeps the slash as its user name.
        /// </summary>
        [Theory]
        [InlineData("local/alice", "local", "alice", "local/alice")]
        [InlineData("a/b/c", "a", "b/c", "a/b/c")]
        [InlineData("local/", "local", "", "")]
        [InlineData("alice", "", "", "alice")]
        [InlineData("/", "", "", "/")]
        public void LoginModelSplitsTheSignInNameAtTheFirstSlash(string fullUserName, string prefix, string suffix, string userName)
        {
            var loginModel = new LoginModel { FullUserName = fullUserName };

            Assert.Equal(prefix, loginModel.FullUserNamePrefix);
            Assert.Equal(suffix, loginModel.FullUserNameSuffix);
            Assert.Equal(userName, loginModel.UserName);
        }

        [Theory]
        [InlineData("ALICE/Local", "local", BackendFixture.Address, "ALICE")]
        [InlineData("acme/alice", null, "https://alerts-backend.example/", "acme/alice")]
        [InlineData("alice", null, "https://alerts-backend.example/", "alice")]
        public void ConfigurationPicksTheEndpointByEitherPartOfTheNameElseTheDefault(string fullUserName, string endpoint, string backendUrl, string userName)
        {
            // Matching ignores case and checks either part of the name. "ALICE/Local" matches
            // through its suffix and leaves "ALICE" as the user name. Names with no matching part
            // keep the default backend URL, a null CurrentEndpoint and the whole name.
            var loginModel = new LoginModel { FullUserName = fullUserName };
            var configuration = new ConfigurationService("Bradenix", "1.0", _backend.Endpoints);

            configuration.SetConfigurationBasedOnUser(loginModel);

            Assert.Equal(endpoint, configuration.CurrentEndpoint);
            // CurrentOrDefaultEndpoint falls back to the default name only when CurrentEndpoint is
            // null.
            Assert.Equal(endpoint ?? "bradenix", configuration.CurrentOrDefaultEndpoint);
            Assert.Equal(backendUrl, configuration.BackendUrl);
            Assert.Equal(userName, loginModel.UserName);
        }

        [Fact]
        public void ASavedSessionKeyIsKeptOnlyForTheNameAndPasswordItWasSavedWith()
        {
            // Null connection and authentication services are enough because only property setters
            // run.
            var login = new LoginViewModel(new RestService(_backend.Configuration), null, null)
            {
                FullUserName = "local/alice", Password = "alice-pass".ToSecureString(), SessionKey = "saved"
            };

            // Setting the same name again keeps the key, while a different name or a new password
            // clears it.
            login.FullUserName = "local/alice";
            Assert.Equal("saved", login.SessionKey);
            login.FullUserName = "local/bob";
            Assert.Null(login.SessionKey);
            login.SessionKey = "saved";
            login.Password = "wrong".ToSecureString();
            Assert.Null(login.SessionKey);
        }

        [Theory]
        [InlineData("abc", "abd", true)]
        [InlineData("", "x", true)]
        [InlineData("abc", "", true)]
        [InlineData("", "", false)]
        public void PasswordChangeRejectsMismatchedOrBlankPasswordsWithoutAsking(string newPassword, string again, bool mismatchShown)
        {
            // No service: a rejected input must not reach it.
            var viewModel = new PasswordChangeViewModel(null, new PasswordChangeModel());
            viewModel.NewPassword = newPassword;
            viewModel.NewPasswordAgain = again;

            // A mismatch or one blank side shows the mismatch message. Two empty fields show no
            // message at all, and in each case the command returns without a password service.
            viewModel.LoginCommand.Execute(null);

            Assert.Equal(mismatchShown ? Resources.PasswordChange_PasswordMismatch : null, viewModel.ErrorMessage);
            // CanPerformPasswordChange stays true, so the form is ready for another attempt right
            // after the rejection.
            Assert.True(viewModel.CanPerformPasswordChange);
        }

        [Theory]
        [InlineData("3", true)]
        [InlineData("1", false)]
        [InlineData(null, false)]
        public void PasswordRequirementTextNamesTheMinimums(string minNonAlphabetical, bool countLineShown)
        {
            // A minimum of 3 non-letters names that count in the text, while 1 or none shows the
            // digit line instead; the length line for 8 is present in every case.
            var text = new PasswordChangeViewModel(null, new PasswordChangeModel { MinPasswordLength = "8", MinNonAlphabeticalChars = minNonAlphabetical })
                .PasswordRequirementText;

            Assert.Contains(string.Format(Resources.PasswordChange_RequirementMinLength, 8), text);
            Assert.Equal(countLineShown, text.Contains(string.Format(Resources.PasswordChange_RequirementMinNonAlphabet, 3)));
            Assert.Equal(!countLineShown, text.Contains(Resources.PasswordChange_RequirementDigit));
        }
    }
}
