/*
 * Talks to the backend over one HttpClient, replaced on each login, logout and session
 * re-establishment: request URIs are BackendUrl plus a path and format=json, bodies are JSON, and
 * a 401 on any GET or POST raises UnauthorizedRequest. Sign-in posts a CreateSessionRequestModel
 * and maps the reply's status to a LoginResult, keeping the session key in the client's default
 * headers and credentials and any pending two-factor request id in fields. Reconnect GETs
 * ApiUrls.USER with the current session and logs in again only if that is unauthorized.
 * _httpClient is null until ResetHttpClient first runs, so a login, ReconnectSession or Logout
 * must come before HttpGet or HttpPost.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Bradenix.Models;
using Bradenix.Util;

namespace Bradenix.Services
{
    public class RestService : IRestService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Replaced rather than reused by ResetHttpClient, so a session header always belongs to
        /// one client instance.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Credentials that the parameterless Reconnect reuses; set by a successful password login,
        /// SetActiveSession or ReconnectSession, and an access-token login sets the name to "".
        /// </summary>
        private string _activeUserName;
        private SecureString _activeUserPassword;
        /// <summary>
        /// Non-empty while the server waits for a two-factor code; LoginAsync sends it with the
        /// code and clears it on success.
        /// </summary>
        private string _activeTwoFactorRequestId;
        private string _activeSessionKey;

        /// <summary>
        /// Event called whenever a request fails because the request is unauthorized
        /// </summary>
        public event EventHandler UnauthorizedRequest;

        private string BackendUrl
        {
            get { return _configurationService.BackendUrl; }
        }

        private bool IsTwoFactorRequestActive
        {
            get { return !string.IsNullOrEmpty(_activeTwoFactorRequestId); }
        }

        public string ActiveSessionKey
        {
            get { return _activeSessionKey; }
            // The key replaces any earlier one in the default headers of the current client, so
            // every later request on that client sends it. While _httpClient is still null, only
            // the field is set.
            private set
            {
                _activeSessionKey = value;
                _httpClient?.DefaultRequestHeaders.Remove("Bradenix-Session-Key");
                _httpClient?.DefaultRequestHeaders.Add("Bradenix-Session-Key", value);
            }
        }

        /// <summary>
        /// Both are static ServicePointManager settings, so they affect every connection in the
        /// process that uses them, not only this service's; TLS 1.2 becomes the only allowed
        /// protocol.
        /// </summary>
        public RestService(IConfigurationService configurationService)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));

            // Disable the default behavior of sending Expect: 100-Continue.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Returns the response whatever its status, so callers must check IsSuccessStatusCode; a
        /// 401 raises UnauthorizedRequest before returning, and other failures are only logged.
        /// </summary>
        public async Task<HttpResponseMessage> HttpGet(string path, Dictionary<string, string> getParams = null)
        {
            var requestUri = CreateRequestUri(path, getParams);
            Logger.Debug("GET {0}", path);
            var response = await _httpClient.GetAsync(requestUri);

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logger.Warn("HTTP GET request was unauthorized. GET {0}", path);
                    OnUnauthorizedRequest(EventArgs.Empty);
                }
                else
                {
                    Logger.Warn("HTTP GET request to the server failed. URL: {0} Response: {1}", requestUri.ToString(), response.ToString());
                }
            }

            return response;
        }

        /// <summary>
        /// Null for any non-success status; otherwise the body is deserialized to T on a separate
        /// task.
        /// </summary>
        public async Task<T> HttpGetAndDeserialize<T>(string path, Dictionary<string, string> getParams = null) where T : class
        {
            var response = await HttpGet(path, getParams);
            if (!response.IsSuccessStatusCode)
                return null;

            var responseData = await response.Content.ReadAsStringAsync();
            return await Task.Factory.StartNew(() => JsonConvert.DeserializeObject<T>(responseData));
        }

        /// <summary>
        /// Same status handling as HttpGet; the body comes from CreateRequestWithBody using the
        /// declared type T.
        /// </summary>
        public async Task<HttpResponseMessage> HttpPost<T>(string path, T data, Dictionary<string, string> getParams = null)
        {
            var requestUri = CreateRequestUri(path, getParams);
            var content = CreateRequestWithBody(data);
            Logger.Debug("POST {0}", path);
            var response = await _httpClient.PostAsync(requestUri, content);

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logger.Warn("HTTP POST request was unauthorized. POST {0}", path);
                    OnUnauthorizedRequest(EventArgs.Empty);
                }
                else
                {
                    Logger.Warn(string.Format("HTTP POST request to the server failed. URL: {0} datatype: {1}", requestUri, typeof(T)));
                }
            }

            return response;
        }

        /// <summary>
        /// The body is read even on failure so it can be logged with the status, and null is
        /// returned then. A 401 here has already raised UnauthorizedRequest inside HttpPost.
        /// </summary>
        public async Task<U> HttpPostAndDeserialize<T, U>(string path, T data, Dictionary<string, string> getParams = null) where T : class where U : class
        {
            var response = await HttpPost(path, data, getParams);

            var responseData = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                return await Task.Factory.StartNew(() => JsonConvert.DeserializeObject<U>(responseData));
            }

            Logger.Warn(string.Format("HTTP POST failed. Status: {0} Response: {1}", response.StatusCode, responseData));
            return null;
        }
        /// <summary>
        /// The server logout uses the current session header, so it must finish before
        /// ResetHttpClient drops it. Credentials are cleared whatever the server answers, unless a
        /// sign-in started meanwhile has put in a client of its own. Clear() empties the same
        /// SecureString instance that the caller passed in.
        /// </summary>
        public async Task Logout()
        {
            var httpClient = _httpClient;
            var logoutSuccess = httpClient != null && await TryLogoutAsync();
            if (httpClient != _httpClient)
            {
                return;
            }
            _activeUserName = null;
            _activeUserPassword?.Clear();
            _activeUserPassword = null;
            _activeTwoFactorRequestId = null;

            // ResetHttpClient also nulls the session key, so the new client carries only the
            // user-agent header.
            ResetHttpClient();

            Logger.Info("Logout complete with server response: " + logoutSuccess);
        }

        /// <summary>
        /// Stores the key on the current client without creating a client or contacting the server.
        /// The password reference is kept, not copied, and any pending two-factor request is
        /// dropped.
        /// </summary>
        public void SetActiveSession(string userName, SecureString password, string sessionKey)
        {
            ActiveSessionKey = sessionKey;
            _activeUserName = userName;
            _activeUserPassword = password;
            _activeTwoFactorRequestId = null;
        }

        /// <summary>
        /// Checks if the existing HttpClient has an active session. If this method fails to 
        /// reconnect due to an invalid login, it will start a new login attempt with stored 
        /// username and password.
        /// </summary>
        public async Task<LoginResultModel> Reconnect()
        {
            // An empty SecureString counts as missing; this check runs before any network call, so
            // no UnauthorizedRequest is raised here.
            if (string.IsNullOrEmpty(_activeUserName) || _activeUserPassword == null || _activeUserPassword.Length == 0)
            {
                Logger.Warn("Unable to reconnect. Username or password not set.");
                return new LoginResultModel(DataTypes.LoginResult.Unauthorized, null);
            }

            // Built unstarted so Reconnect(Task) can start it only after a 401; the lambda reads
            // the fields when it runs and blocks its thread on Result.
            var loginTask = new Task<LoginResultModel>(() => LoginAsync(_activeUserName, _activeUserPassword).Result);

            return await Reconnect(loginTask);
        }

        public async Task<LoginResultModel> Reconnect(string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                Logger.Warn("Unable to reconnect. accessToken not set.");
                return new LoginResultModel(DataTypes.LoginResult.Unauthorized, null);
            }

            // As above, the token login runs only if the session probe is unauthorized.
            var loginTask = new Task<LoginResultModel>(() => LoginAsync(accessToken).Result);

            return await Reconnect(loginTask);
        }

        /// <summary>
        /// A fresh client first, so the given key is the only session header; if the probe with it
        /// is unauthorized, Reconnect falls back to logging in with userName and password.
        /// </summary>
        public async Task<LoginResultModel> ReconnectSession(string userName, SecureString password, string sessionKey)
        {
            Logger.Info("Re-establishing session.");
            ResetHttpClient();
            ActiveSessionKey = sessionKey;
            _activeUserName = userName;
            _activeUserPassword = password;
            _activeTwoFactorRequestId = null;
            return await Reconnect();
        }

        /// <summary>
        /// Create session using access token.
        /// </summary>
        /// <param name="accessToken"></param>
        /// <returns>Login result</returns>
        public async Task<LoginResultModel> LoginAsync(string accessToken)
        {
            var sessionRequest = new CreateSessionRequestModel(accessToken);
            var loginResult = await LoginAsync(sessionRequest);
            // After a token login the stored name becomes "" and the stored password is emptied,
            // so a later parameterless Reconnect reports Unauthorized without contacting the
            // server; token sessions have to use Reconnect(accessToken).
            if (loginResult.LoginResult == DataTypes.LoginResult.Success)
            {
                _activeUserName = string.Empty;
                _activeUserPassword?.Clear();
            }
            return loginResult;
        }

        /// <summary>
        /// Create session using username and password. If username/password pair is required to have
        /// two-factor authentication, the authentication token must be issued for the username/password 
        /// BEFORE supplying that token to this method. Otherwise this method will fail with an unauthorized
        /// error.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="twoFactorCode"></param>
        /// <returns>Login result</returns>
        public async Task<LoginResultModel> LoginAsync(string username, SecureString password, string twoFactorCode = null)
        {
            var sessionRequest = new CreateSessionRequestModel(username, password.ToInsecureString());
            // Two-factor flow: a first call without a code drops any old request id; if the server
            // answers with status 3, the private LoginAsync stores the new id, and a second call
            // with the code sends code and id together. A code with no stored id is ignored and a
            // plain login is sent.
            if (string.IsNullOrEmpty(twoFactorCode))
            {
                _activeTwoFactorRequestId = null;
            }
            else
            {
                /////!!!!! This code will fail if the 2FA request wasn't issued BEFORE we try to login. Simplified 2FA
                if (string.IsNullOrEmpty(_activeTwoFactorRequestId))
                {
                    Logger.Warn("Login attempt has 2FA code, but no active 2FA request. Ignoring the provided 2FA code.");
                }
                else
                {
                    sessionRequest.TwoFactorCode = twoFactorCode;
                    sessionRequest.TwoFactorRequestId = _activeTwoFactorRequestId;
                }
            }

            var loginResult = await LoginAsync(sessionRequest);
            // On success these credentials become the ones Reconnect reuses, and the two-factor
            // request is finished.
            if (loginResult.LoginResult == DataTypes.LoginResult.Success)
            {
                _activeUserName = username;
                _activeUserPassword = password;
                _activeTwoFactorRequestId = null;
            }
            return loginResult;
        }

        private async Task<LoginResultModel> LoginAsync(CreateSessionRequestModel sessionRequest)
        {
            // A fresh client means the session request never carries an old session header, and
            // any earlier key is gone whatever the outcome; only a successful reply sets a new
            // one.
            ResetHttpClient();

            try
            {
                // Null covers any non-success HTTP status, including a 401, which has also raised
                // UnauthorizedRequest by then.
                var response = await HttpPostAndDeserialize<CreateSessionRequestModel, CreateSessionResponseModel>(ApiUrls.ACTION2, sessionRequest);

                if (response == null)
                {
                    Logger.Warn("Login response not received.");
                    return new LoginResultModel(DataTypes.LoginResult.Unauthorized, null);
                }

                // Status is checked before IsOk, so a two-factor or password-change reply is
                // reported as such whatever IsOk says.
                if (response.Status == 3) // Two factor authentication status
                {
                    _activeTwoFactorRequestId = response.TwoFactorRequestId;
                    return new LoginResultModel(DataTypes.LoginResult.TwoFactorRequired, response);
                }

                if (response.Status == 4) // change password  status
                {
                    Logger.Debug("Login failed. Password change is required for the user.");

                    return new LoginResultModel(DataTypes.LoginResult.PasswordChangeRequired, response);
                }
                else if (!response.IsOk)
                {
                    Logger.Debug("Login failed. ErrorCode: " + response.ErrorCode);
                    // throws an exception if not a valid result
                    if (!string.IsNullOrEmpty(response.ErrorCode))
                    {
                        try
                        {
                            // An error code that GetValueFromDescription cannot map throws
                            // ArgumentException: during a pending two-factor request that becomes
                            // AdditionalVerificationFailed, otherwise it falls through to
                            // Unauthorized, as an empty ErrorCode does.
                            var errorCode = StringExtension.GetValueFromDescription<DataTypes.LoginResult>(response.ErrorCode);

                            return new LoginResultModel(errorCode, response);
                        }
                        catch (ArgumentException)
                        {
                            if (IsTwoFactorRequestActive)
                            {
                                return new LoginResultModel(DataTypes.LoginResult.AdditionalVerificationFailed, response);
                            }
                        }
                    }

                    return new LoginResultModel(DataTypes.LoginResult.Unauthorized, response);
                }
                else
                {
                    // Puts the key into the new client's default headers for all later requests.
                    ActiveSessionKey = response.SessionKey;
                    return new LoginResultModel(DataTypes.LoginResult.Success, response);
                }
            }
            catch (ObjectDisposedException e)
            {
                Logger.Warn("Login failed. Reason: " + e.Message);
                Logger.Debug(e, "Login exception.");
                return new LoginResultModel(DataTypes.LoginResult.NetworkError, null);
            }
            catch (HttpRequestException e)
            {
                Logger.Warn("Login failed. Reason: " + e.Message);
                Logger.Debug(e, "Login exception.");
                return new LoginResultModel(DataTypes.LoginResult.NetworkError, null);
            }
            catch (TaskCanceledException e)
            {
                Logger.Warn(e, "Login was canceled (due to a timeout).");
                return new LoginResultModel(DataTypes.LoginResult.NetworkError, null);
            }
        }

        /// <summary>
        /// A non-success status returns quietly after HttpGet has logged it, and File.Create
        /// overwrites any existing file at destinationPath. Read and write errors are logged and
        /// not rethrown, so the method completes normally either way.
        /// </summary>
        public async Task DownloadAndSaveFile(string relativeUrl, string destinationPath)
        {
            var response = await HttpGet(relativeUrl);
            if (!response.IsSuccessStatusCode)
                return;

            try
            {
                using (var networkStream = await response.Content.ReadAsStreamAsync())
                {
                    if (networkStream == null)
                        return;

                    using (var fileStream = System.IO.File.Create(destinationPath))
                    {
                        networkStream.CopyTo(fileStream);
                    }
                }
                Logger.Info("Company logo cached to file '" + destinationPath + "'");
            }
            catch (Exception e)
            {
                Logger.Warn("Downloading of logo failed. Reason: " + e.Message);
                Logger.Debug(e, "Downloading of logo failed.");
            }
        }

        /// <summary>
        /// Raised synchronously on whichever thread runs the request continuation; a subclass can
        /// override it.
        /// </summary>
        protected virtual void OnUnauthorizedRequest(EventArgs e)
        {
            UnauthorizedRequest?.Invoke(this, e);
        }

        /// <summary>
        /// Setting Path and Query replaces any path and query in BackendUrl, so it contributes only
        /// scheme, host and port; format=json is set first and getParams are then passed to
        /// AddQueryParams.
        /// </summary>
        private Uri CreateRequestUri(string relativePath, Dictionary<string, string> getParams = null)
        {
            var uriBuilder = new UriBuilder(BackendUrl)
            {
                Query = "format=json",
                Path = relativePath
            };
            uriBuilder.AddQueryParams(getParams);
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Serialized as the declared type T through TypeOnlyContractResolver&lt;T&gt; with null
        /// members left out, so unset fields such as the two-factor ones of
        /// CreateSessionRequestModel are not sent; the body goes as UTF-8 application/json.
        /// </summary>
        private HttpContent CreateRequestWithBody<T>(T data)
        {
            var serializedData = JsonConvert.SerializeObject(data, typeof(T), Formatting.Indented, new JsonSerializerSettings
            {
                ContractResolver = new TypeOnlyContractResolver<T>(),
                NullValueHandling = NullValueHandling.Ignore
            });
            return new StringContent(serializedData, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Logs in to the server if the user is not logged in already. Returns a login task if the user is not
        /// logged in already.
        /// </summary>
        /// <param name="loginTask"></param>
        /// <returns>Login result</returns>
        private async Task<LoginResultModel> Reconnect(Task<LoginResultModel> loginTask)
        {
            // The probe uses whatever session key the current client carries. Success returns
            // Success with no reply object; a 401, which has also raised UnauthorizedRequest,
            // starts the deferred login and returns its result; any other status is NetworkError
            // and the login task is never started.
            try
            {
                var response = await HttpGet(ApiUrls.USER);
                if (response.IsSuccessStatusCode)
                {
                    Logger.Debug("Reconnect attempt succeeded with existing session.");

                    // No need to log in anywhere; the existing session is active.
                    return new LoginResultModel(DataTypes.LoginResult.Success, null);
                }

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logger.Info("Reconnect attempt with existing session was unauthorized. Trying to refresh login.");

                    loginTask.Start();
                    return await loginTask;
                }

                Logger.Warn($"Reconnect attempt failed with status code: {response.StatusCode}");
                return new LoginResultModel(DataTypes.LoginResult.NetworkError, null);
            }
            catch (ObjectDisposedException e)
            {
                Logger.Warn("Login failed. Reason: " + e.Message);
                Logger.Debug(e, "Login exception.");
                return new LoginResultModel(DataTypes.LoginResult.NetworkError, null);
            }
            catch (HttpRequestException e)
            {
                Logger.Warn("Reconnect attempt failed. Reason: " + e.Message);
                Logger.Debug(e, "Reconnect exception.");
                return new LoginResultModel(DataTypes.LoginResult.NetworkError, null);
            }
            catch (TaskCanceledException e)
            {
                Logger.Warn(e, "Reconnect attempt was canceled (due to a timeout).");
                return new LoginResultModel(DataTypes.LoginResult.NetworkError, null);
            }
        }

        /// <summary>
        /// Posts closeUserSession with the current session header; false when no reply was parsed
        /// or one of the three caught exception types was thrown, otherwise the reply's IsOk.
        /// </summary>
        private async Task<bool> TryLogoutAsync()
        {
            var request = new CloseUserSessionRequestModel();

            try
            {
                var response = await HttpPostAndDeserialize<CloseUserSessionRequestModel, ResponseModel>(ApiUrls.ACTION, request);

                if (response == null)
                {
                    Logger.Warn("Cannot confirm logout. No response received.");
                    return false;
                }

                Logger.Debug(string.Format("Logout response from server: {0}", response.Status));

                return response.IsOk;
            }
            catch (ObjectDisposedException e)
            {
                Logger.Warn("Logout failed. Reason: " + e.Message);
                Logger.Debug(e, "Logout exception.");
            }
            catch (HttpRequestException e)
            {
                Logger.Warn("Logout failed. Reason: " + e.Message);
                Logger.Debug(e, "Logout exception.");
            }
            catch (TaskCanceledException e)
            {
                Logger.Warn(e, "Logout was canceled (due to a timeout).");
            }

            return false;

        }

        /// <summary>
        /// The key is cleared while _httpClient still points at the old client, so the header is
        /// removed there; the new client then starts with no session header, the configured timeout
        /// and the user-agent.
        /// </summary>
        private void ResetHttpClient()
        {
            ActiveSessionKey = null;

            _httpClient = new HttpClient()
            {
                Timeout = Constants.CONNECTION_TIMEOUT
            };
            _httpClient.DefaultRequestHeaders.Add("user-agent", _configurationService.UserAgent);
        }
    }
}
