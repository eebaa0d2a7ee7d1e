/*
 * Tracks connection state, runs reconnection retries on a thread-pool timer and publishes each
 * change through ConnectionStatusChanged. An external LoginOk or LoginFailed stops retrying and
 * clears or sets the unresolved-error flag; an external NetworkError starts the retry timer. The
 * timer first fires after 500 ms and then every 15 s. Each tick in Reconnect re-authenticates with
 * Azure AD when that provider is selected, calls the REST reconnect and maps the login result to a
 * published change, stopping the timer on success or unauthorized. Timer and counter fields are
 * changed under lock(this), and a separate non-blocking gate keeps attempts from overlapping.
 */
using System;
using System.Threading;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using Bradenix.DataTypes;
using Bradenix.Exceptions;
using Bradenix.Models;

namespace Bradenix.Services
{
    public class ConnectionService : IConnectionService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created signalled; Reconnect takes it with zero timeout, so a tick that fires during the
        /// previous attempt reports Blocked instead of waiting.
        /// </summary>
        private readonly AutoResetEvent _gate = new AutoResetEvent(true);
        private const int FirstRetryDelayMillis = 500;
        private const int RetryDelayMillis = 15 * 1000;

        private Timer _retryTimer;
        /// <summary>
        /// Counts attempts since the current retry timer was created; it is reset to 0 when the
        /// timer is created and when retrying stops.
        /// </summary>
        private int _retryCount;

        private readonly IRestService _restService;
        private readonly IAzureADAuthenticationService _azureADAuthenticationService;

        public event EventHandler<ConnectionChangeResult> ConnectionStatusChanged;

        /// <summary>
        /// Decides in Reconnect whether Azure AD re-authentication runs first; any other value
        /// calls the REST reconnect without a token.
        /// </summary>
        public AuthenticationProviderType AuthenticationProviderType { get; set; }

        /// <summary>
        /// Null while no retry is scheduled; set when the timer is created and advanced on each
        /// tick.
        /// </summary>
        public DateTime? NextRetryUtc { get; private set; }
        public bool HasUnresolvedConnectionErrors { get; private set; }

        public ConnectionService(IRestService restService, IAzureADAuthenticationService azureADAuthenticationService)
        {
            _restService = restService;
            _azureADAuthenticationService = azureADAuthenticationService;
        }

        public void HandleExternalConnectionResult(ConnectionResultCode status)
        {
            Logger.Info($"Handling externally reported connection status '{status}'");

            // Captured before StopRetry resets the counter, so the published result still carries
            // the attempt count. For example, after 3 failed ticks a LoginOk publishes RetryCount
            // 3.
            var currentRetryCount = _retryCount;

            switch (status)
            {
                case ConnectionResultCode.LoginOk:
                    StopRetry(false, new ConnectionChangeResult
                    {
                        IsNextRetryScheduled = false,
                        Reason = status,
                        RetryCount = currentRetryCount,
                        Status = ConnectionStatus.Connected
                    });
                    break;
                case ConnectionResultCode.LoginFailed:
                    StopRetry(true, new ConnectionChangeResult
                    {
                        IsNextRetryScheduled = false,
                        Reason = status,
                        RetryCount = currentRetryCount,
                        Status = ConnectionStatus.Disconnected
                    });
                    break;
                case ConnectionResultCode.NetworkError:
                    StartRetry();
                    break;
                default:
                    // Any other code, such as Blocked, is rejected here.
                    throw new ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        protected virtual void OnConnectionStatusChanged(ConnectionChangeResult result)
        {
            ConnectionStatusChanged?.Invoke(this, result);
        }

        #region private helpers

        private void StopRetry(bool isUnresolved, ConnectionChangeResult resultToPublish)
        {
            lock (this)
            {
                // After a login failure the flag stays true with no timer, so retrying resumes
                // only when a NetworkError is reported again.
                HasUnresolvedConnectionErrors = isUnresolved;
                NextRetryUtc = null;

                _retryTimer?.Dispose();
                _retryTimer = null;
            
                _retryCount = 0;
            }
            Logger.Info("Stopped connection retry logic. " + GetStatusForLogging());

            // Raised after the lock is released, so handlers run without holding it.
            OnConnectionStatusChanged(resultToPublish);
        }

        private void StartRetry()
        {
            lock (this)
            {
                // Only the first NetworkError creates a timer; later reports keep the existing
                // timer and its count. For example, three reports in a row still leave one timer.
                if (_retryTimer == null)
                {
                    _retryCount = 0;
                    NextRetryUtc = DateTime.UtcNow.AddMilliseconds(FirstRetryDelayMillis);
                    // The first attempt comes after 500 ms and later attempts every 15000 ms;
                    // NextRetryUtc matches that first due time.
                    _retryTimer = new Timer(Reconnect, new object(), FirstRetryDelayMillis, RetryDelayMillis);
                }
            
                HasUnresolvedConnectionErrors = true;
            }

            Logger.Info("Connection retry logic started. " + GetStatusForLogging());
        }

        private string GetStatusForLogging()
        {
            return $"HasUnresolvedConnectionErrors: {HasUnresolvedConnectionErrors}; RetryCount: {_retryCount}; NextRetryUtc: {NextRetryUtc}; RetryTimerExists: {_retryTimer != null}";
        }

        private void Reconnect (object state)
        {
            Logger.Info($"Trying to reconnect. RetryCount: {_retryCount}");

            int currentRetryCount;
            lock (this)
            {
                // Set before the attempt to the next periodic tick, so a tick at 10:00:00 gives
                // 10:00:15. The counter also rises on ticks that the gate then blocks.
                NextRetryUtc = DateTime.UtcNow.AddMilliseconds(RetryDelayMillis);
                currentRetryCount = ++_retryCount;
            }

            if (!_gate.WaitOne(0))
            {
                Logger.Warn("Cannot perform reconnection attempt. Previous attempt is still under way. " + GetStatusForLogging());
                OnConnectionStatusChanged(new ConnectionChangeResult
                {
                    IsNextRetryScheduled = true,
                    Reason = ConnectionResultCode.Blocked,
                    RetryCount = currentRetryCount,
                    Status = ConnectionStatus.Disconnected
                });
                return;
            }
            try
            {
                LoginResultModel result = null;
                if (AuthenticationProviderType == AuthenticationProviderType.AzureAD)
                {
                    string accessToken = null;
                    try
                    {
                        // Blocks on Azure AD re-authentication. A BradenixServiceException, or the
                        // AggregateException that .Result wraps task failures in, becomes an
                        // AzureADError result, and the REST reconnect is then skipped.
                        accessToken = _azureADAuthenticationService.ReAuthenticate().Result.AccessToken;
                    }
                    catch (BradenixServiceException)
                    {
                        result = new LoginResultModel(LoginResult.AzureADError, null);
                    }
                    catch (AggregateException)
                    {
                        result = new LoginResultModel(LoginResult.AzureADError, null);
                    }

                    if (result == null)
                    {
                        // Reconnects with the access token just obtained.
                        result = _restService.Reconnect(accessToken).Result;
                    }
                }
                else
                {
                    result = _restService.Reconnect().Result;
                }

                // Success and Unauthorized stop the timer. NetworkError and AzureADError leave it
                // running and publish Disconnected with another retry scheduled, and AzureADError
                // is published with reason NetworkError.
                switch (result.LoginResult)
                {
                    case LoginResult.Success:
                        Logger.Info("Connection re-established successfully.");
                        StopRetry(false, new ConnectionChangeResult
                        {
                            IsNextRetryScheduled = false,
                            Reason = ConnectionResultCode.LoginOk,
                            RetryCount = currentRetryCount,
                            Status = ConnectionStatus.Connected
                        });
                        break;
                    case LoginResult.NetworkError:
                        Logger.Info("Reconnect attempt failed with network error. " + GetStatusForLogging());
                        OnConnectionStatusChanged(new ConnectionChangeResult
                        {
                            IsNextRetryScheduled = true,
                            Reason = ConnectionResultCode.NetworkError,
                            RetryCount = currentRetryCount,
                            Status = ConnectionStatus.Disconnected
                        });
                        break;
                    case LoginResult.AzureADError:
                        Logger.Info("Reconnect attempt failed with azure AD error. " + GetStatusForLogging());
                        OnConnectionStatusChanged(new ConnectionChangeResult
                        {
                            IsNextRetryScheduled = true,
                            Reason = ConnectionResultCode.NetworkError,
                            RetryCount = currentRetryCount,
                            Status = ConnectionStatus.Disconnected
                        });
                        break;
                    case LoginResult.Unauthorized:
                        Logger.Info("Reconnection attempt failed at login.");
                        StopRetry(true, new ConnectionChangeResult
                        {
                            IsNextRetryScheduled = false,
                            Reason = ConnectionResultCode.LoginFailed,
                            RetryCount = currentRetryCount,
                            Status = ConnectionStatus.Disconnected
                        });
                        break;
                    default:
                        // Any other result is only logged: no change is published and the timer
                        // keeps running.
                        Logger.Warn($"Unspecified reconnection result: {result}");
                        break;
                }
            }
            finally
            {
                // Released in finally, so an exception thrown during the attempt still lets the
                // next tick enter; the exception itself is not caught in this method.
                _gate.Set();
            }
        }

        #endregion
    }
}
