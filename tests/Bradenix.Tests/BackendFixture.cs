/*
 * Starts one local BackendServer for every test class in the "Backend" collection and gives them
 * shared helpers. The constructor loads the program's embedded endpoint list and builds a
 * ConfigurationService. It sets the configuration through a "local/..." user name before starting
 * the server on port 5080 with the data.json copied beside the test binaries. Tests sign in
 * through RestService, read two-factor codes from the server's log, and close or probe sessions
 * with raw HTTP requests. Dispose stops the server after the collection has run.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using Bradenix.Backend;
using Bradenix.DataTypes;
using Bradenix.Models;
using Bradenix.Services;
using Bradenix.Util;

namespace Bradenix.Tests
{
    /// <summary>
    /// Runs the backend stand-in once for the whole run, on the address that the program's shipped
    /// "local" endpoint entry decrypts to.
    /// </summary>
    public class BackendFixture : IDisposable
    {
        /// <summary>
        /// Must match the port passed to BackendServer below; the configured "local" endpoint
        /// points here.
        /// </summary>
        public const string Address = "http://localhost:5080/";

        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _writer;
        private readonly BackendServer _server;
        private readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// The program's embedded endpoint list, as App loads it.
        /// </summary>
        public string[] Endpoints { get; }

        /// <summary>
        /// A configuration that the sign-in name "local/..." has pointed at the stand-in.
        /// </summary>
        public ConfigurationService Configuration { get; }

        public BackendFixture()
        {
            using (var stream = typeof(RestService).Assembly.GetManifestResourceStream("Bradenix.Assets.multihost-endpoints.json"))
            using (var reader = new StreamReader(stream))
            {
                Endpoints = JsonConvert.DeserializeObject<string[]>(reader.ReadToEnd());
            }
            Configuration = new ConfigurationService("Bradenix", "1.0", Endpoints);
            Configuration.SetConfigurationBasedOnUser(new LoginModel { FullUserName = "local/alice" });

            // The server's listener thread writes this log while tests read it, so writes go
            // through a synchronized wrapper.
            _writer = TextWriter.Synchronized(_log);
            _server = new BackendServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), 5080, _writer);
            _server.Start();
        }

        public async Task<RestService> SignIn(string userName, string password)
        {
            var restService = new RestService(Configuration);
            var result = await restService.LoginAsync(userName, password.ToSecureString());
            // Failing here stops the calling test at sign-in rather than at some later, less clear
            // step.
            Assert.Equal(LoginResult.Success, result.LoginResult);
            return restService;
        }

        /// <summary>
        /// The last two-factor code that the stand-in issued for the user.
        /// </summary>
        public string IssuedCode(string userName)
        {
            // The synchronized wrapper locks on itself, so holding it keeps the server from
            // writing while the log is read.
            lock (_writer)
            {
                var matches = Regex.Matches(_log.ToString(), $"two-factor code for {userName}: (\\d+)");
                // Takes the last match, so a code issued by an earlier request is ignored; with no
                // match at all, index -1 throws.
                return matches[matches.Count - 1].Groups[1].Value;
            }
        }

        /// <summary>
        /// Ends the session on the stand-in behind the client's back.
        /// </summary>
        public void CloseSession(string sessionKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Address + ApiUrls.ACTION)
            {
                Content = new StringContent("{\"action\":\"closeUserSession\"}", Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Bradenix-Session-Key", sessionKey);
            // Blocks on the result; an unknown session key gets a 401 from the server, and
            // EnsureSuccessStatusCode turns that into an exception.
            _client.SendAsync(request).Result.EnsureSuccessStatusCode();
        }

        public HttpStatusCode UserStatus(string sessionKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Address + ApiUrls.USER);
            request.Headers.Add("Bradenix-Session-Key", sessionKey);
            // Gives OK while the server still knows the session and Unauthorized once it does not.
            return _client.SendAsync(request).Result.StatusCode;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Checks the condition before each 50 ms sleep, so a condition that already holds
            // returns at once; by default it gives up after about 200 polls over 10 seconds.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Closing the listener ends the server's request loop, and Stop waits for that thread
            // to finish.
            _server.Stop();
        }
    }

    /// <summary>
    /// As a collection fixture, xUnit creates one BackendFixture for all classes in "Backend" and
    /// does not run those classes in parallel, so they share the server and its in-memory state.
    /// </summary>
    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }
}
