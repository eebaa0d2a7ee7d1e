/*
 * Tests how ConnectionService reacts to connection results reported from outside. After a network
 * error it signs in again, it keeps retrying on network errors and stops when the sign-in cannot
 * be renewed, and it renews a session refused during a poll but not one refused at sign-out. The
 * shared backend fixture signs accounts in and closes their sessions on the server, so a test can
 * make the server forget a session and then watch what the client does. ConnectionStatusChanged
 * events are collected into concurrent queues because they can arrive from background work. A
 * final test covers the single-instance guard.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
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
    /// <summary>
    /// Tests in the same xUnit collection run one after another and share one BackendFixture, so
    /// sessions closed by one test cannot race another test's requests.
    /// </summary>
    [Collection("Backend")]
    public class ConnectionTests
    {
        private readonly BackendFixture _backend;

        public ConnectionTests(BackendFixture backend)
        {
            _backend = backend;
        }

        [Fact]
        public async Task AfterANetworkErrorTheConnectionSignsInAgainWhenTheServerLostTheSession()
        {
            var restService = await _backend.SignIn("bob", "bob-pass");
            var connection = new ConnectionService(restService, null);
            var message = new ConnectionServiceStatusViewModel(connection);
            var published = new ConcurrentQueue<ConnectionChangeResult>();
            connection.ConnectionStatusChanged += (sender, result) => published.Enqueue(result);
            // Reporting LoginFailed first puts the service into the disconnected state, which the
            // status view model shows as its disconnected message before recovery starts.
            connection.HandleExternalConnectionResult(ConnectionResultCode.LoginFailed);
            Assert.Equal(Resources.ConnectionStatus_Disconnected, message.Message);
            // The key is kept before it is closed so the test can later prove that the client
            // holds a different, newly issued key.
            var lostSessionKey = restService.ActiveSessionKey;
            _backend.CloseSession(lostSessionKey);

            // With the server session gone, this network error must lead to a fresh sign-in rather
            // than reuse of the closed key.
            connection.HandleExternalConnectionResult(ConnectionResultCode.NetworkError);

            // The Connected event comes from background work, so the test waits for it; if it
            // never comes, WaitUntil's false result fails the assert.
            Assert.True(BackendFixture.WaitUntil(() => published.Any(result => result.Status == ConnectionStatus.Connected)));
            Assert.Null(message.Message);
            Assert.False(connection.HasUnresolvedConnectionErrors);
            Assert.NotEqual(lostSessionKey, restService.ActiveSessionKey);
            // The server answers OK for the new key, so the session it names is live.
            Assert.Equal(System.Net.HttpStatusCode.OK, _backend.UserStatus(restService.ActiveSessionKey));
        }

        [Fact]
        public async Task RetryKeepsGoingOnNetworkErrorsAndStopsWhenTheLoginCannotBeRenewed()
        {
            // Nothing listens on this port, so every attempt is a network error.
            var unreachable = new RestService(new UnreachableConfiguration());
            // This first confirms that the unreachable endpoint yields a network error, so the
            // retries below come from the network and not from credentials.
            Assert.Equal(LoginResult.NetworkError, (await unreachable.ReconnectSession("bob", "bob-pass".ToSecureString(), "key")).LoginResult);
            var retrying = new ConnectionService(unreachable, null);
            var message = new ConnectionServiceStatusViewModel(retrying);
            var retries = new ConcurrentQueue<ConnectionChangeResult>();
            retrying.ConnectionStatusChanged += (sender, result) => retries.Enqueue(result);
            // A second client on the same unreachable endpoint that keeps only the latest event;
            // unlike the first, it is never told of a success.
            var noLogin = new ConnectionService(new RestService(new UnreachableConfiguration()), null);
            ConnectionChangeResult given = null;
            noLogin.ConnectionStatusChanged += (sender, result) => given = result;

            retrying.HandleExternalConnectionResult(ConnectionResultCode.NetworkError);
            noLogin.HandleExternalConnectionResult(ConnectionResultCode.NetworkError);
            // Both services report from background work, so the test waits until the first has
            // queued an event and the second has set one.
            Assert.True(BackendFixture.WaitUntil(() => retries.Any() && given != null));
            // An outside LoginOk ends the retrying service's disconnected period, and its last
            // queued status must then be Connected.
            retrying.HandleExternalConnectionResult(ConnectionResultCode.LoginOk);

            // The first event after a network error is a disconnect with the next retry already
            // scheduled and a retry count of one.
            var retry = retries.First();
            Assert.Equal(ConnectionStatus.Disconnected, retry.Status);
            Assert.True(retry.IsNextRetryScheduled);
            Assert.Equal(1, retry.RetryCount);
            Assert.Equal(ConnectionStatus.Connected, retries.Last().Status);
            Assert.Null(message.Message);
            // The second service's latest reason is LoginFailed with no retry scheduled, and its
            // errors stay unresolved.
            Assert.Equal(ConnectionResultCode.LoginFailed, given.Reason);
            Assert.False(given.IsNextRetryScheduled);
            Assert.True(noLogin.HasUnresolvedConnectionErrors);
            // HandleExternalConnectionResult does not accept Blocked and throws
            // ArgumentOutOfRangeException rather than ignoring it.
            Assert.Throws<ArgumentOutOfRangeException>(() => noLogin.HandleExternalConnectionResult(ConnectionResultCode.Blocked));
        }

        [Fact]
        public async Task ARefusedRequestRenewsTheSessionWhileSignedInButNotAtSignOut()
        {
            var restService = new RestService(_backend.Configuration);
            var connection = new ConnectionService(restService, null);
            var login = new LoginViewModel(restService, connection, new AzureADAuthenticationService(_backend.Configuration)) { FullUserName = "bob" };
            // The sign-in commands need WPF: a refused sign-in leaves a client without a session,
            // which the sign-in screen then takes over as after a password change.
            Assert.Equal(LoginResult.Unauthorized, (await restService.LoginAsync("bob", "wrong".ToSecureString())).LoginResult);
            // The key comes from a separate sign-in by the fixture, so the client ends up signed
            // in with a session it did not create, along with the correct password.
            login.FinalizePasswordChange("bob-pass".ToSecureString(), (await _backend.SignIn("bob", "bob-pass")).ActiveSessionKey);
            var published = new ConcurrentQueue<ConnectionChangeResult>();
            connection.ConnectionStatusChanged += (sender, result) => published.Enqueue(result);
            // The server forgets the adopted session, and the client only notices when its next
            // request is refused.
            _backend.CloseSession(restService.ActiveSessionKey);

            // The next alert poll is refused, and the client signs in again by itself.
            Assert.Empty(await new AlertService(restService).Load(DateTime.UtcNow));
            Assert.True(BackendFixture.WaitUntil(() => published.Any(result => result.Status == ConnectionStatus.Connected)));
            Assert.Equal(System.Net.HttpStatusCode.OK, _backend.UserStatus(restService.ActiveSessionKey));

            // A sign-out that the server refuses starts no retry.
            _backend.CloseSession(restService.ActiveSessionKey);
            // Logout runs with a session the server has already closed, so its request is refused;
            // the wait below shows the key being cleared anyway.
            login.Logout();
            Assert.True(BackendFixture.WaitUntil(() => restService.ActiveSessionKey == null));
            // No next retry time is set, so the refusal during sign-out started no reconnection.
            Assert.Null(connection.NextRetryUtc);
        }

        [Fact]
        public void SecondInstanceIsRefusedAndBringsTheFirstForward()
        {
            // The first claim succeeds and a second guard's claim fails. The refused claim must
            // raise ActivationRequired on the first guard, which is awaited for up to ten seconds
            // because it can be raised on another thread.
            var first = new InstanceGuard();
            var activated = new ManualResetEventSlim();
            first.ActivationRequired += (sender, e) => activated.Set();

            Assert.True(first.TryClaim());
            Assert.False(new InstanceGuard().TryClaim());
            Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
        }

        /// <summary>
        /// Points the client at a local port with no listener, so every request fails at the
        /// network level; SetConfigurationBasedOnUser does nothing, so the address never changes.
        /// </summary>
        private class UnreachableConfiguration : IConfigurationService
        {
            public string BackendUrl => "http://localhost:5089/";
            /// <summary>
            /// CurrentEndpoint is null while CurrentOrDefaultEndpoint returns the default name, the
            /// same pair ConfigurationService reports when no endpoint matches.
            /// </summary>
            public string CurrentEndpoint => null;
            public string CurrentOrDefaultEndpoint => "bradenix";
            public string UserAgent => "Bradenix-Tests";

            public void SetConfigurationBasedOnUser(LoginModel loginModel)
            {
            }
        }
    }
}
