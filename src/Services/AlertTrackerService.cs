/*
 * Polls for alerts on a thread-pool timer and raises TrackedAlertReceived for each message whose
 * CanAcknowledge is false, or AlertTrackingFailed when a poll throws. StartAlerting clears the
 * limiting alert and sets StartTimeUtc one minute in the past. It then schedules the first poll
 * after 2 seconds and one every 60 seconds after that. StopAlerting clears the running flag and
 * disposes the timer. Each tick tries a non-blocking gate so ticks never overlap, and loads by
 * time while no limiting alert is known, otherwise by that alert's id.
 */
using System;
using System.Threading;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using Bradenix.Models;

namespace Bradenix.Services
{
    public class AlertTrackerService : IAlertTrackerService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One minute, which StartAlerting subtracts from the current UTC time to form
        /// StartTimeUtc, the time bound sent with time-based loads.
        /// </summary>
        public readonly TimeSpan AllowedAlarmTimeOffset = new TimeSpan(0, 0, 1, 0);

        /// <summary>
        /// Created signalled so the first tick can enter; WaitOne(0) in LoadAlerts takes it and the
        /// finally block sets it again.
        /// </summary>
        private readonly AutoResetEvent _gate = new AutoResetEvent(true);

        private readonly IAlertService _alertService;

        private Timer _pollingTimer;

        private bool _running;
        private const int FirstPollDelayMillis = 2000;
        private const int PollIntervalMillis = 60000;
        /// <summary>
        /// Chooses the load mode: null means the next poll loads by StartTimeUtc, otherwise by this
        /// message's Id.
        /// </summary>
        private MessageModel _limitingAlertModel;

        public DateTime StartTimeUtc { get; private set; }

        public event EventHandler<MessageModel> TrackedAlertReceived;
        public event EventHandler<Exception> AlertTrackingFailed;

        public AlertTrackerService(IAlertService alertService)
        {
            _alertService = alertService;
        }

        public void StartAlerting()
        {
            Logger.Info("Starting to poll for alerts.");
        
            // Reset the limiting alert when starting to poll for new alerts
            _limitingAlertModel = null;
            // For example, starting at 12:00:00 UTC gives StartTimeUtc 11:59:00.
            StartTimeUtc = DateTime.UtcNow.Subtract(AllowedAlarmTimeOffset);

            Logger.Debug($"Limiting alert id set to: '{_limitingAlertModel?.Id}; Time constraint UTC: {StartTimeUtc:U}");

            _running = true;
            // A sign-in may start polling twice; the earlier timer is dropped so one timer polls.
            _pollingTimer?.Dispose();
            // First tick after 2000 ms, then every 60000 ms until the timer is disposed.
            _pollingTimer = new Timer(LoadAlerts, new object(), FirstPollDelayMillis, PollIntervalMillis);
        }

        public void StopAlerting ()
        {
            Logger.Info("Stopping to poll for alerts.");

            _running = false;
            // Disposing stops further ticks; clearing _running also makes a time-based load
            // already in progress return before raising more events.
            _pollingTimer?.Dispose();
        }

        public virtual async System.Threading.Tasks.Task<ResponseModel> SendResponse(AlertReplyModel response)
        {
            return await _alertService.SendResponse(response);
        }

        protected virtual void OnTrackedAlertReceived (MessageModel e)
        {
            TrackedAlertReceived?.Invoke(this, e);
        }

        protected virtual void OnAlertTrackingFailed (Exception e)
        {
            AlertTrackingFailed?.Invoke(this, e);
        }

        #region private helpers

        private void LoadAlerts (object state)
        {
            // Zero timeout: if an earlier tick still holds the gate, this tick is dropped rather
            // than queued behind it.
            if (!_gate.WaitOne(0)) return;
            try
            {
                if (_limitingAlertModel == null)
                {
                    LoadAlertsUntilExpirationTimeReached();
                }
                else
                {
                    LoadAlertsUntilStartIdReached();
                }
                Logger.Debug("Limiting alert id set to: '{0}'", _limitingAlertModel?.Id);
            }
            catch (Exception e)
            {
                Logger.Warn("Loading of alerts failed. Reason: " + e.Message);
                Logger.Debug(e, "Alert load exception.");
                // Any exception, including an AggregateException from the blocking .Result calls,
                // is logged and passed to subscribers, and polling continues on the next tick.
                OnAlertTrackingFailed(e);
            }
            
            finally
            {
                _gate.Set();
            }
        }

        private void LoadAlertsUntilStartIdReached ()
        {
            if (_limitingAlertModel == null)
            {
                Logger.Error("Unable to load alerts. Missing _limitingAlertModel");
                return;
            }
            Logger.Debug("Loading alerts: id: '{0}'", _limitingAlertModel.Id);

            // Blocks the timer thread on the task; the null offset becomes 0 and the default count
            // of 10 applies.
            foreach (MessageModel message in _alertService.Load(_limitingAlertModel.Id, null).Result)
            {
                // _limitingAlertModel is not changed in this loop, so every id-based poll sends
                // the same LastId.
                if (message.CanAcknowledge)
                {
                    Logger.Debug("Received but ignoring a self sent alert that cannot be acknowledged: {0} {1}", message.Id, message.Title);
                }
                else
                {
                    Logger.Debug("Received alert: {0} {1}", message.Id, message.Title);
                    OnTrackedAlertReceived(message);    
                }
            }
        }

        private void LoadAlertsUntilExpirationTimeReached ()
        {            
            bool isFirst = true;
            Logger.Debug($"Loading alerts sent before: '{StartTimeUtc}'");
            // Loads up to 40 messages from offset 0, bounded by StartTimeUtc.
            foreach (MessageModel message in _alertService.Load(StartTimeUtc, 0, 40).Result)
            {
                // Set the id of the firstly received alert as limiting alert for the following calls
                if (isFirst)
                {
                    // isFirst can stay true past the first message, so later messages can
                    // overwrite the limit. For example, A (Ack set, Acknowledged without a value)
                    // then B (Ack null) sets the limit to A, then to B, and B stays because it
                    // sets isFirst to false. Messages with CanAcknowledge true never change
                    // isFirst.
                    _limitingAlertModel = message;
                }

                if (message.CanAcknowledge)
                {
                    Logger.Debug("Received but ignoring a self sent alert that cannot be acknowledged: {0} {1}", message.Id, message.Title);
                }
                else
                {
                    Logger.Debug("Received alert: {0} {1}", message.Id, message.Title);
    
                    // If this is not a tracked alert, then we should set the isFirst to false
                    // in order to have the start id set in the next load.
                    isFirst = message.Ack != null && !message.Ack.Acknowledged.HasValue;
    
                    // Checked before each event. Returning here also skips the reset below, so the
                    // limiting alert already set is kept.
                    if (!_running)
                    {
                        return;
                    }
    
                    OnTrackedAlertReceived(message);    
                }
            }

            // Reset the limiting alert if no alert was received.
            if (isFirst)
            {
                // isFirst is still true when no message came back or when every message checked
                // kept it true. The limit is then cleared, so the next poll loads by time again.
                _limitingAlertModel = null;
            }
        }

        /// <summary>
        /// A null argument switches the next poll back to time-based loading.
        /// </summary>
        public void SetLimitingAlert(MessageModel limitingAlert)
        {
            _limitingAlertModel = limitingAlert;
            Logger.Debug("Limiting alert id set to: '{0}'", _limitingAlertModel?.Id);
        }

        #endregion
    }
}
