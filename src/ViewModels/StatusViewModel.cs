using NLog;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AutoUpdaterDotNET;
using Bradenix.DataTypes;
using Bradenix.Models;
using Bradenix.Services;
using Bradenix.UsbDevice;
using Bradenix.Util;
using Application = System.Windows.Application;
using Resources = Bradenix.Properties.Resources;
using Settings = Bradenix.Properties.Settings;

namespace Bradenix.ViewModels
{
    /// <summary>
    /// Main UI logic and state maintainer.
    /// </summary>
    public class StatusViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IAlertTrackerService _alertTrackerService;
        private readonly IAlertService _alertService;

        private readonly PanicButtonDeviceService _usbPanicButtonService;

        private readonly IUserService _userService;

        private PanicButtonsViewModel _panicButtons;
        private readonly IConnectionService _connectionService;
        /// <summary>
        /// The first refresh fires 1 second after the first Enable, then every 60 minutes.
        /// </summary>
        private readonly TimeSpan _panicButtonRefreshInterval = TimeSpan.FromMinutes(60);
        private readonly TimeSpan _panicButtonInitialRefreshInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Read and modified from tracker callbacks and silencing events; every access is inside
        /// lock(this).
        /// </summary>
        private readonly ObservableCollection<AlertViewModel> _trackedAlertViewModels = new ObservableCollection<AlertViewModel>();
        private Timer _panicButtonRefreshTimer;
        private readonly DispatcherTimer _updatePollingTimer;
        private ViewModelBase _connectionServiceContent;
        private ICommand _sendSosCommand;
        private string _deviceConnectionStatusText;
        private string _statusText;
        private bool _canSendSos;

        /// <summary>
        /// Triggered when alert is received from server and tracking callbacks receive it.
        /// </summary>
        public event EventHandler<AlertViewModel> AlertReceived;

        /// <summary>
        /// Triggered when new user profile data has been accepted.
        /// </summary>
        public event EventHandler<UserModel> UserProfileLoaded;

        /// <summary>
        /// Triggered when panic button selections have been changed and persisted.
        /// </summary>
        public event EventHandler<long[]> PanicButtonSelectionsChanged;

        /// <summary>
        /// View Model for the usercontrol displayed beside the panic buttons.
        /// </summary>
        public ViewModelBase ConnectionServiceContent
        {
            get { return _connectionServiceContent; }
            set
            {
                SetValue(ref _connectionServiceContent, value);
            }
        }

        /// <summary>
        /// Text for showing the USB device state.
        /// </summary>
        public string DeviceConnectionStatusText
        {
            get { return _deviceConnectionStatusText; }
            set
            {
                SetValue(ref _deviceConnectionStatusText, value);
            }
        }

        /// <summary>
        /// Text for showing last alert information or other behind the scenes information.
        /// </summary>
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                SetValue(ref _statusText, value);
            }
        }

        /// <summary>
        /// Enables or disables panic buttons.
        /// Works temporarily during sending. Not related to the whole viewmodel's readiness.
        /// </summary>
        public bool CanSendSos
        {
            get { return _canSendSos; }
            set
            {
                SetValue(ref _canSendSos, value);
            }
        }

        /// <summary>
        /// Is alert sound played for alert message.
        /// </summary>
        public bool IsAlertSoundEnabled
        {
            // The setter saves the settings immediately, so the choice survives a restart.
            get { return Settings.Default.AlertSoundEnabled; }
            set
            {
                Settings.Default.AlertSoundEnabled = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Command for enabling panic buttons.
        /// </summary>
        public ICommand SendSosCommand
        {
            get
            {
                // Cached so every PanicButtonsViewModel built by RefreshPanicButtons receives the
                // same command instance.
                return _sendSosCommand ?? (_sendSosCommand =
                           new RelayCommand<PanicButton>(SendSos)
                       );
            }
        }

        /// <summary>
        /// Constructor for the main status view model.
        /// </summary>
        /// <param name="alertTrackerService">Implemented instance of <see cref="AlertTrackerService"/> that reports the received alerts.</param>
        /// <param name="connectionService">Implemented instance of <see cref="ConnectionService"/> that reports connection changes.</param>
        /// <param name="alertService">Service implementation for alert functionality.</param>
        /// <param name="userService">Implementation of service for user profile management.</param>
        /// <param name="usbPanicButtonService">Service implementation for USB panic button device.</param>
        public StatusViewModel(IAlertTrackerService alertTrackerService, IConnectionService connectionService, IAlertService alertService, IUserService userService, PanicButtonDeviceService usbPanicButtonService)
        {
            _connectionService = connectionService;
            _alertTrackerService = alertTrackerService;
            _alertTrackerService.TrackedAlertReceived += AlertTrackerService_TrackedAlertReceived;
            _alertTrackerService.AlertTrackingFailed += AlertTrackerService_AlertTrackingFailed;
            _connectionService.ConnectionStatusChanged += ConnectionService_ConnectionStatusChanged;
            _alertService = alertService;
            _userService = userService;
            _usbPanicButtonService = usbPanicButtonService;
            _usbPanicButtonService.DeviceConnected += UsbPanicButtonServiceOnDeviceConnected;
            _usbPanicButtonService.DeviceConnectionLost += UsbPanicButtonServiceOnDeviceConnectionLost;
            _usbPanicButtonService.DeviceStateChanged += UsbPanicButtonServiceOnDeviceStateChanged;

            // Starts enabled so the first USB button press is handled even before panic buttons
            // have loaded.
            CanSendSos = true;

            // The DispatcherTimer ticks on the dispatcher of the constructing thread. Update
            // polling begins here at construction, independent of Enable and Disable.
            _updatePollingTimer = new DispatcherTimer { Interval = Constants.UpdatePollInterval };
            _updatePollingTimer.Tick += CheckForUpdates;
            _updatePollingTimer.Start();
        }

        /// <summary>
        /// Design-time constructor for the status view model.
        /// Creates dummy objects.
        /// </summary>
        public StatusViewModel()
        {
            // This constructor leaves every service null and only fills design data when running
            // in the designer.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                SetDesignData();
            }
        }

        /// <summary>
        /// Is activated to send a Sos(Panic) message.\n
        /// Sets CanSendSos to false, but sets it back to true once auth response has been handled.
        /// </summary>
        /// <param name="panicButton">
        /// Panic button information for sending.
        /// </param>
        private async void SendSos(PanicButton panicButton)
        {
            // Cleared before any check so that a USB press arriving while a send is in progress is
            // ignored by the CanSendSos check in the device handler.
            CanSendSos = false;
            lock (this)
            {
                if (PanicButtons == null)
                {
                    Logger.Warn("Received a request to send panic button alarm, but panic buttons are not available. Ignoring request.");
                    StatusText = Resources.Status_MessageSendingFailedNoPanicButtons;
                    return;
                }
                // Null arrives from GetTopPanicButton when no button is visible. Sending is then
                // re-enabled to match the panic buttons' own enabled state.
                if (panicButton == null)
                {
                    Logger.Warn("Received a request to send panic button alarm, but panic button is not available. Ignoring request.");
                    StatusText = Resources.Status_MessageSendingFailedNoPanicButtons;
                    CanSendSos = PanicButtons.IsPanicButtonsEnabled;
                    return;
                }
            }
            string buttonName = panicButton.name;
            StatusText = string.Format(Resources.Status_SendingMessage, buttonName);

            // Remains 0 when SendSos throws. Only a positive value is reported as success.
            int result = 0;
            long templateId = panicButton.template.id;

            try
            {
                Logger.Info($"Sending panic button alarm. Button: {buttonName}; TemplateId: {templateId}");

                result = await _alertService.SendSos(new SendPanicButtonRequestModel(templateId));
            }
            catch (Exception ex)
            {
                Logger.Warn($"Panic button alarm sending failed. Button: {buttonName}; TemplateId: {templateId}; Reason: {ex.Message}");
                Logger.Debug(ex, "Panic button alarm send exception.");
            }
            finally
            {
                // Both outcomes are reported here, and sending is always re-enabled, including
                // after an exception.
                StatusText = result > 0
                    ? string.Format(Resources.Status_MessageSendingOk, buttonName, DateTime.Now)
                    : string.Format(Resources.Status_MessageSendingFailed, buttonName);

                Logger.Info($"Panic button alarm sending finished. Result: {result}");

                CanSendSos = true;
            }
        }

        /// <summary>
        /// Concrete property for the panic button sub-viewmodel. Fired when panic buttons are rearranged.
        /// </summary>
        public PanicButtonsViewModel PanicButtons
        {
            get { return _panicButtons; }
            set
            {
                SetValue(ref _panicButtons, value);
            }
        }

        private void UsbPanicButtonServiceOnDeviceStateChanged(object sender,
            PanicButtonDeviceState panicButtonDeviceState)
        {
            Logger.Debug($"Panic button device state changed: {panicButtonDeviceState}; CanSendSos: {CanSendSos}");

            // Enable nulls this text, so the first device event after enabling marks the device as
            // ready.
            if (DeviceConnectionStatusText == null)
            {
                DeviceConnectionStatusText = Resources.PanicButtonDevice_Ready;
            }

            // Only ButtonDown sends, and only when no send is already in progress, so holding or
            // releasing the button does not send again.
            if (panicButtonDeviceState == PanicButtonDeviceState.ButtonDown && CanSendSos)
            {
                Logger.Info("Panic button pressed. Sending top message.");
                SendSos(GetTopPanicButton());
            }
        }

        private PanicButton GetTopPanicButton()
        {
            if (PanicButtons != null && PanicButtons.VisibleButtons.Count > 0)
            {
                // The first visible button is the top one, which is the alarm the USB button
                // raises.
                return PanicButtons.VisibleButtons.First().Button;
            }
            return null;
        }

        private void UsbPanicButtonServiceOnDeviceConnectionLost(object sender, bool deviceExists)
        {
            Logger.Info($"Panic button device disconnected. DeviceExists: {deviceExists}");
            // The text stays hidden when the device was never seen after Enable; it switches to
            // disconnected only once a status has been shown.
            if (DeviceConnectionStatusText != null)
            {
                DeviceConnectionStatusText = Resources.PanicButtonDevice_Disconnected;
            }
        }

        private void UsbPanicButtonServiceOnDeviceConnected(object sender, EventArgs eventArgs)
        {
            DeviceConnectionStatusText = Resources.PanicButtonDevice_Ready;
        }

        private void CheckForUpdates(object sender, EventArgs e)
        {
            var app = Application.Current as App;
            if (app == null) { throw new ApplicationException("Application could not be loaded."); }
            // The postponement time is compared in UTC. Until it passes, every tick only logs and
            // skips the check.
            if (app.PostponeUpdateTimeUtc < DateTime.UtcNow)
            {
                AutoUpdater.Start("https://updates.example/windows/VersionInfo.xml");
            }
            else
            {
                Logger.Info($"Skipped software update check. Update checks are postponed until {app.PostponeUpdateTimeUtc:F}");
            }
        }

        /// <summary>
        /// Enables status UI elements and event listeners.
        /// </summary>
        public void Enable()
        {
            Logger.Info("Enabling status view model.");
            // Both texts are cleared so that device status reappears only through later device
            // events.
            StatusText = null;
            DeviceConnectionStatusText = null;
            _alertTrackerService.StartAlerting();

            lock (this)
            {
                // The timer is created once. On later Enable calls, Change(TimeSpan.Zero, ...)
                // fires an immediate refresh and keeps the hourly period.
                if (_panicButtonRefreshTimer == null)
                {
                    _panicButtonRefreshTimer =
                        new Timer(RefreshPanicButtons, new object(), _panicButtonInitialRefreshInterval, _panicButtonRefreshInterval);
                    Logger.Debug("Panic button refresh timer started.");
                }
                else
                {
                    Logger.Debug("Triggering refresh for panic buttons.");
                    _panicButtonRefreshTimer.Change(TimeSpan.Zero, _panicButtonRefreshInterval);
                }
            }

            _usbPanicButtonService.Start();
            // Runs an immediate update check off the UI thread instead of waiting for the first
            // timer tick.
            Task.Run(() => CheckForUpdates(this, null));
        }

        /// <summary>
        /// Triggers <see cref="AlertReceived"/>.
        /// </summary>
        protected virtual void OnAlertReceived(AlertViewModel alertViewModel)
        {
            // Handlers receive the alert before its sound starts.
            AlertReceived?.Invoke(this, alertViewModel);
            if (alertViewModel.ShouldPlayAlarmSound)
            {
                alertViewModel.PlayAlarmSound();
            }
        }

        /// <summary>
        /// Triggers <see cref="UserProfileLoaded"/>.
        /// </summary>
        protected virtual void OnUserProfileLoaded(UserModel userModel)
        {
            UserProfileLoaded?.Invoke(this, userModel);
        }

        /// <summary>
        /// Triggers <see cref="PanicButtonSelectionsChanged"/>.
        /// </summary>
        protected virtual void OnPanicButtonSelectionsChanged(long[] selectedPanicButtonIds)
        {
            PanicButtonSelectionsChanged?.Invoke(this, selectedPanicButtonIds);
        }

        /// <summary>
        /// Tracks and acknowledges fresh alerts. AlertViewModel is created, and alert is delegated to
        /// different gui components by triggering <see cref="OnAlertReceived"/>.
        /// </summary>
        /// <param name="sender">
        /// Who sent.
        /// </param>
        /// <param name="messageModel">
        /// The received message.
        /// </param>
        private void AlertTrackerService_TrackedAlertReceived(object sender, MessageModel messageModel)
        {
            AlertViewModel existingViewModel;
            lock (this)
            {
                // A message with an already-tracked id only updates that view model and raises no
                // new AlertReceived event.
                existingViewModel =
                    _trackedAlertViewModels.FirstOrDefault(x => x.Message.Id == messageModel.Id);
                if (existingViewModel != null)
                {
                    Logger.Debug($"Updating alert {messageModel.Id}");
                    existingViewModel.Message = messageModel;
                    return;
                }
            }

            // An alert that is already acknowledged and has no view model is ignored, so alerts
            // acknowledged elsewhere do not pop up.
            if (messageModel.Ack?.Acknowledged != null)
            {
                Logger.Debug($"Skipping tracked alert because viewModel doesn't exist. Id: {messageModel.Id}");
                return;
            }

            if (messageModel.Ack?.Acknowledged == null)
            {
                Logger.Info($"Unacknowledged alert received. Creating new view model for alert {messageModel.Id}");
                var alertViewModel = new AlertViewModel();
                alertViewModel.Message = messageModel;
                // RespondToAlert is async void, so the sound stops as soon as the response is
                // started, not when it completes.
                alertViewModel.RespondCommand = new RelayCommand<bool>(b =>
                {
                    RespondToAlert(b, alertViewModel);
                    alertViewModel.StopAlarmSound();
                });
                alertViewModel.AlertSilenced += AlertViewModel_AlertSilenced;
                lock (this)
                {
                    _trackedAlertViewModels.Add(alertViewModel);
                }
                // Raised outside the lock, so handlers and sound playback do not hold it.
                OnAlertReceived(alertViewModel);
            }
        }

        private void AlertTrackerService_AlertTrackingFailed(object sender, Exception e)
        {
            // After a tracking failure, NetworkError is reported to the connection service.
            // Tracking resumes through Enable when ConnectionStatusChanged reports Connected.
            Disable();
            _connectionService.HandleExternalConnectionResult(ConnectionResultCode.NetworkError);
        }

        public void Disable()
        {
            Logger.Info("Disabling status view model.");
            _alertTrackerService.StopAlerting();

            lock (this)
            {
                // The timer is disposed and nulled so the next Enable creates a fresh one.
                _panicButtonRefreshTimer?.Dispose();
                _panicButtonRefreshTimer = null;
            }
        }

        /// <summary>
        /// Removes alerts with <see cref="AlertViewModel.IsSilenced"/> from tracking because only most recent
        /// unacknowledged message will be tracked. Silencing state is determinded by time now. Silencing main use
        /// is for user closing the alert, and all silenced messages of it are tracked now.
        /// Delegates the oldest silenced's message id to <see cref="AlertTrackerService.SetLimitingAlert"/> wich
        /// will be most recent message that will be tracked on poll requests.
        /// </summary>
        private void AlertViewModel_AlertSilenced(object sender, MessageModel e)
        {
            lock (this)
            {
                AlertViewModel lastRemoved = null;
                // Walks from oldest to newest and stops at the first alert that is not silenced,
                // so only a leading run of silenced alerts is removed. With sent times A < B < C,
                // where A and C are silenced and B is not, only A is removed. OrderBy buffers the
                // sequence, so removing from the collection inside the loop does not disturb the
                // enumeration.
                foreach (var alert in
                    _trackedAlertViewModels.OrderBy(alert => alert.Message.SentTime))
                {
                    if (!alert.IsSilenced)
                    {
                        break;
                    }
                    Logger.Debug($"Oldest tracked alert {alert.Message?.Id} is silenced and will no longer be tracked.");
                    lastRemoved = alert;
                    _trackedAlertViewModels.Remove(alert);
                    alert.AlertSilenced -= AlertViewModel_AlertSilenced;
                }

                if (lastRemoved != null)
                {
                    Logger.Info($"Oldest tracked alert was silenced. Setting new limiting alert for tracking (alert id {lastRemoved.Message.Id}).");
                    // lastRemoved is the most recently sent alert in the removed run, and it
                    // becomes the tracking limit.
                    _alertTrackerService.SetLimitingAlert(lastRemoved.Message);
                }
            }
        }

        private void ConnectionService_ConnectionStatusChanged(object sender, ConnectionChangeResult result)
        {
            Logger.Info($"Connection status changed: {result}");
            if (result.Status == ConnectionStatus.Connected)
            {
                Enable();
            }
        }

        /// <summary>
        /// Used to response to an alert.
        /// Sends a response with the alert id, acknowledged status and one possibly user written message.
        /// Writes debug to the tracing.
        /// </summary>
        /// <param name="acknowledged">
        /// Indicates if the alert is acknowledged with an positive status.
        /// </param>
        /// <param name="alertViewModel">
        /// Alert to be responded.
        /// </param>
        private async void RespondToAlert(bool acknowledged, AlertViewModel alertViewModel)
        {
            Logger.Info($"Responding '{acknowledged}' to alert {alertViewModel.Message.Id}");
            var alertResponseModel =
                new AlertReplyModel
                {
                    id = alertViewModel.Message.Id.ToString(),
                    acknowledged = acknowledged,
                    message = string.Empty
                };
            // IsOk is set optimistically before sending. Every failure path below reverts it with
            // SetUnacknowledged.
            alertViewModel.IsOk = acknowledged;
            try
            {
                var result = await _alertTrackerService.SendResponse(alertResponseModel);

                // Only Status 1 counts as success; a null result is a failure.
                if (result != null && result.Status == 1)
                {
                    Logger.Info($"Responding to alert '{alertViewModel.Message.Id}' is complete.");
                }
                else
                {
                    Logger.Warn($"Sending of alert response failed for alert id {alertResponseModel.id}. Status: '{result?.Status}' Error: '{result?.Error}'");
                    alertViewModel.SetUnacknowledged();
                }
            }
            catch (TaskCanceledException)
            {
                Logger.Warn($"Sending of alert response failed for alert id {alertResponseModel.id}. Task was canceled.");
                alertViewModel.SetUnacknowledged();
            }
            catch (HttpRequestException ex)
            {
                Logger.Warn(ex, $"Sending of alert response failed for alert id {alertResponseModel.id}.");
                alertViewModel.SetUnacknowledged();
            }
            catch (ObjectDisposedException)
            {
                Logger.Warn($"Sending of alert response failed for alert id {alertResponseModel.id}. Service disposed.");
                alertViewModel.SetUnacknowledged();
            }

        }

        /// <summary>
        /// Updates panic buttons.
        /// </summary>
        public void RefreshStatus()
        {
            Logger.Info("Performing a refresh for the status view model.");
            StatusText = null;
            lock (this)
            {
                // Nulling PanicButtons makes the refresh rebuild the buttons instead of refreshing
                // them. When the timer is null after Disable, the buttons stay null until the next
                // Enable.
                PanicButtons = null;
                _panicButtonRefreshTimer?.Change(TimeSpan.Zero, _panicButtonRefreshInterval);
            }
        }

        /// <summary>
        /// Updates panic buttons and user profile model on the statusviewmodel.
        /// If Panicbuttons have not been loaded, initializes them.
        /// </summary>
        /// <param name="sender">
        /// Who sent. Can be null.
        /// </param>
        private void RefreshPanicButtons(object sender = null)
        {
            UserModel activeUser = null;
            try
            {
                // .Result blocks the timer's thread-pool thread. A failure arrives wrapped in an
                // AggregateException, and the catch below logs only its outer message.
                activeUser = _userService.GetUserModel(true).Result;
                if (PanicButtons == null)
                {
                    Logger.Debug("User data loaded. Creating panic buttons accordingly.");
                    PanicButtons = new PanicButtonsViewModel(
                        activeUser, SendSosCommand);
                    PanicButtons.PanicButtonSelectionsChanged +=
                        PanicButtons_PanicButtonSelectionsChanged;
                }
                else
                {
                    Logger.Debug("User data loaded. Refreshing panic buttons accordingly.");
                    // Updating existing buttons is marshalled to the UI dispatcher because this
                    // callback runs on a timer thread.
                    Application.Current.Dispatcher.Invoke(() =>
                        PanicButtons.Refresh(activeUser, false));
                }
                // Sending becomes enabled or disabled according to the panic buttons' state after
                // each load.
                CanSendSos = PanicButtons.IsPanicButtonsEnabled;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not load panic button content. Reason: " + ex.Message);
                Logger.Debug(ex, "Panic button load exception.");
            }

            // The profile event is raised whenever the user loaded, even if building the panic
            // buttons failed.
            if (activeUser != null)
            {
                OnUserProfileLoaded(activeUser);
            }
        }

        private void PanicButtons_PanicButtonSelectionsChanged(object sender, long[] selectedPanicButtonIds)
        {
            OnPanicButtonSelectionsChanged(selectedPanicButtonIds);
        }

        private void SetDesignData()
        {
            var panicButtons =
                new ObservableCollection<PanicButtonViewModel>
                {
                    new PanicButtonViewModel
                    {
                        Name = "Dog",
                        BackgroundColor = "#19FF00"
                    },
                    new PanicButtonViewModel
                    {
                        Name = "Cat",
                        BackgroundColor = "#FF5401"
                    },
                    new PanicButtonViewModel
                    {
                        Name = "Cow",
                        BackgroundColor = "#FFEF68"
                    },
                };

            PanicButtons = new PanicButtonsViewModel(panicButtons);
        }
    }
}
