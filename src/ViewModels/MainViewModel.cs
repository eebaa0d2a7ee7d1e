/*
 * Drives the main window's content: it starts on the login view, moves to the status view after a
 * login, to a password change view when the server asks for one, and back to the login view on
 * logout or on a lasting connection loss. Login details, company branding and each user's panic
 * button selections are kept in the application settings. The constructor reads those settings to
 * prefill the login view and may log in automatically. Events ask the window to come to the front,
 * report received alerts and report changes in login state. The status view model is created on
 * the first login and reused afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using NLog;
using Bradenix.DataTypes;
using Bradenix.Models;
using Bradenix.Properties;
using Bradenix.Services;
using Bradenix.UsbDevice;
using Bradenix.Util;

namespace Bradenix.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// The view model the window shows; this class only ever assigns the login, status or a
        /// password change view model here.
        /// </summary>
        private ViewModelBase _currentContent;
        private string _companyName;

        private readonly LoginViewModel _loginViewModel;
        private readonly IAlertService _alertService;
        private readonly IUserService _userService;
        private readonly IPasswordService _passwordService;
        private readonly IRestService _restService;
        private readonly IInstanceGuard _instanceGuard;
        private readonly IAlertTrackerService _alertTrackerService;
        private readonly IAttachmentService _attachmentService;
        private readonly PanicButtonDeviceService _usbPanicButtonService;

        /// <summary>
        /// Null until the first successful login; it is created once in LoginViewModel_LoggedIn and
        /// kept across later logouts and logins.
        /// </summary>
        private StatusViewModel _statusViewModel;
        private IConnectionService _connectionService;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One instance is handed to both the login and the status view, so both show the same
        /// connection status object.
        /// </summary>
        private ConnectionServiceStatusViewModel _connectionServiceStatusViewModel; 

        public event EventHandler ActivationRequired;
        public event EventHandler<AlertViewModel> AlertReceived; 
        public event EventHandler<bool> LoginStatusChanged;

        public ViewModelBase CurrentContent
        {
            get { return _currentContent; }
            set { SetValue(ref _currentContent, value, nameof(CurrentContent)); }
        }

        /// <summary>
        /// Right-to-left when the localized Global_RTL resource reads "true" in any letter case;
        /// any other value, including a missing one, gives left-to-right.
        /// </summary>
        public FlowDirection CurrentFlowDirection =>
            "true".Equals(Resources.Global_RTL, StringComparison.InvariantCultureIgnoreCase) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        public string CompanyName
        {
            get { return _companyName; }
            set { SetValue(ref _companyName, value, nameof(CompanyName)); }
        }
        
        /// <summary>
        /// Every handler is attached before the auto-login at the end, so a login finished by those
        /// commands is already handled by LoginViewModel_LoggedIn.
        /// </summary>
        public MainViewModel(IRestService restService, IAlertTrackerService alertTrackerService, IAttachmentService attachmentService, IConnectionService connectionService, IAlertService alertService, IUserService userService, IInstanceGuard instanceGuard, PanicButtonDeviceService usbPanicButtonService, IAzureADAuthenticationService azureADAuthenticationService, IPasswordService passwordService)
        {
            _loginViewModel = new LoginViewModel(restService, connectionService, azureADAuthenticationService);
            _loginViewModel.LoggedIn += LoginViewModel_LoggedIn;
            _loginViewModel.LoggedOut += LoginViewModel_LoggedOut;
            _loginViewModel.LoginCancelled += LoginViewModel_LoginCancelled;
            _loginViewModel.PasswordChangeRequired += LoginViewModel_PasswordChangeRequired;
            _loginViewModel.FullUserName = Settings.Default.Username;
            // The password is stored in protected form and turned back into a SecureString here;
            // SaveLogin writes it with the matching ToProtectedString.
            _loginViewModel.Password = Settings.Default.Password.UnprotectToSecureString();
            _loginViewModel.RememberMe = Settings.Default.RememberMe;
            _loginViewModel.ExternalUserName = Settings.Default.ExternalUserName;
            _loginViewModel.SessionKey = Settings.Default.SessionKey;

            _alertTrackerService = alertTrackerService;
            _alertService = alertService;
            _userService = userService;
            _attachmentService = attachmentService;
            _usbPanicButtonService = usbPanicButtonService;

            _connectionService = connectionService;
            _connectionService.ConnectionStatusChanged += ConnectionService_ConnectionStatusChanged;

            _passwordService = passwordService;
            _restService = restService;

            _instanceGuard = instanceGuard;
            _instanceGuard.ActivationRequired += InstanceGuard_ActivationRequired;

            _connectionServiceStatusViewModel = new ConnectionServiceStatusViewModel(connectionService);
            _loginViewModel.ConnectionServiceContent = _connectionServiceStatusViewModel;

            CurrentContent = _loginViewModel;
            // The stored company name is shown only when a cached logo path is also stored; if
            // either is empty the built-in default name is used, which matches what
            // StatusViewModel_UserProfileLoaded saves.
            CompanyName = 
                string.IsNullOrEmpty(Settings.Default.CompanyLogoPath) || string.IsNullOrEmpty(Settings.Default.CompanyName) ? "Bradenix" : Settings.Default.CompanyName;

            // Auto-login runs only when the last login asked to be remembered. A stored provider
            // type that is not AzureAD or cannot be parsed falls back to the username and password
            // command.
            if (Settings.Default.RememberMe)
            {
                if (Enum.TryParse(Settings.Default.AuthenticationProviderType, out AuthenticationProviderType authenticationProvider)
                    && authenticationProvider == AuthenticationProviderType.AzureAD)
                {
                    Logger.Info("Auto logging in using AzureAD");
                    _loginViewModel.ADLoginCommand.Execute(null);
                }
                else
                {
                    Logger.Info("Auto logging in using username / password");
                    _loginViewModel.LoginCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Passes the instance guard's request on as ActivationRequired, for the window to handle.
        /// </summary>
        private void InstanceGuard_ActivationRequired(object sender, EventArgs e)
        {
            Logger.Info("Instance guard requests activation. Activating the window.");
            OnActivationRequired();
        }

        public void Logout()
        {
            _loginViewModel.Logout();
        }

        protected virtual void OnActivationRequired()
        {
            ActivationRequired?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnAlertReceived(AlertViewModel alertViewModel)
        {
            AlertReceived?.Invoke(this, alertViewModel);
        }

        protected virtual void OnLoginStatusChanged(bool isUserLoggedIn)
        {
            LoginStatusChanged?.Invoke(this, isUserLoggedIn);
        }

        private void ConnectionService_ConnectionStatusChanged(object sender, ConnectionChangeResult result)
        {
            Logger.Info($"Connection status changed: {result}");

            // && binds tighter than ||, so a Disconnected status counts as a lasting failure when
            // more than two retries have been made or no further retry is scheduled. For example
            // RetryCount 3 switches to the login view. RetryCount 1 with a retry scheduled only
            // logs at debug level, as does any status that is neither Disconnected nor Connected.
            if (result.Status == ConnectionStatus.Disconnected && result.RetryCount > 2 || result.Status == ConnectionStatus.Disconnected && !result.IsNextRetryScheduled)
            {
                // This check stops a repeated disconnect from stopping the USB service and raising
                // the events again once the login view is already shown.
                if (CurrentContent != _loginViewModel)
                {
                    Logger.Info("Longlasting connection failure detected. Switching to login view and activating the window.");

                    _usbPanicButtonService.Stop();

                    CurrentContent = _loginViewModel;
                    OnActivationRequired();
                    OnLoginStatusChanged(false);
                }
            }
            else if (result.Status == ConnectionStatus.Connected)
            {
                Logger.Info("Connection status changed to connected. Ensuring status view is displayed.");
                // Connected always shows the status view and reports logged-in, even when the
                // status view is already shown.
                CurrentContent = _statusViewModel;
                OnLoginStatusChanged(true);
            }
            else
            {
                Logger.Debug("Connection status change ignored.");
            }
        }

        /// <summary>
        /// Settings are saved before the view changes. The status view model and its handlers are
        /// set up only on the first login, so the handlers are never attached twice. Every login
        /// then re-enables the view model and refreshes its status before it is shown.
        /// </summary>
        private void LoginViewModel_LoggedIn(object sender, LoginModel e)
        {
            SaveLoginSettings(e);

            if (_statusViewModel == null)
            {
                _statusViewModel = new StatusViewModel(_alertTrackerService, _connectionService, _alertService, _userService, _usbPanicButtonService);
                _statusViewModel.AlertReceived += StatusViewModel_AlertReceived;
                _statusViewModel.ConnectionServiceContent = _connectionServiceStatusViewModel;
                _statusViewModel.UserProfileLoaded += StatusViewModel_UserProfileLoaded;
                _statusViewModel.PanicButtonSelectionsChanged += StatusViewModel_PanicButtonSelectionsChanged; 
            }

            _statusViewModel.Enable(); 
            _statusViewModel.RefreshStatus();
            CurrentContent = _statusViewModel;
            OnLoginStatusChanged(true);      
        }

        /// <summary>
        /// Stores the new id list under the user id of the loaded panic buttons, keeping other
        /// users' entries, and saves the settings at once.
        /// </summary>
        private void StatusViewModel_PanicButtonSelectionsChanged(object sender, long[] selectedPanicButtonIds)
        {
            Logger.Debug("Panic button selections changed. Refreshing and saving settings.");

            int userId = _statusViewModel.PanicButtons.PanicButtonUserId; 
            Settings.Default.PanicButtonSelections = RefreshAndGetPanicButtonSelections(userId, selectedPanicButtonIds);
            Settings.Default.Save();

            Logger.Info("Panic button selections changed and saved to settings.");
        }
        
        /// <summary>
        /// Runs after the status view loads the user's profile. Company name and logo are
        /// remembered only together: a logo URL leads to caching the logo and storing the name,
        /// while no logo URL resets to the default name and clears the stored name. The visible
        /// panic button ids are then stored for this user. If the status view or its buttons are
        /// not available, the user's entry is set to null, which later loads as having no
        /// selections.
        /// </summary>
        private void StatusViewModel_UserProfileLoaded(object sender, UserModel userModel)
        {
            var logoUrl = userModel?.profile?.company?.logo_url;
            string cachedLogoFilePath = null;
            if (!string.IsNullOrEmpty(logoUrl))
            {
                cachedLogoFilePath = CacheLogoFile(logoUrl);

                var companyName = userModel?.profile?.company?.name; 
                // A logo without a company name shows the default name but stores the empty or
                // null name, so the constructor's check also falls back to the default on the next
                // start.
                CompanyName = string.IsNullOrEmpty(companyName) ? "Bradenix" : companyName;
                Settings.Default.CompanyName = companyName; 
            }
            else
            {
                CompanyName = "Bradenix";
                Settings.Default.CompanyName = null; 
            }

            // Null when no logo URL was given or when caching stopped before a path was chosen,
            // and then the next start shows the default name.
            Settings.Default.CompanyLogoPath = cachedLogoFilePath;

            Settings.Default.PanicButtonSelections = RefreshAndGetPanicButtonSelections(userModel.id, _statusViewModel?.PanicButtons?.GetVisiblePanicButtonIds()); 

            Settings.Default.Save();
            Logger.Info($"Settings saved for user {userModel.id}");
        }

        /// <summary>
        /// Reads the stored map from user id to visible panic button ids, replaces or adds this
        /// user's entry and returns the map as JSON. For example, stored {"7":[3,5]} with user 9
        /// and ids [2] gives {"7":[3,5],"9":[2]}. Any failure, such as stored JSON that does not
        /// parse, returns null. Both callers write that null to settings, which drops every user's
        /// entry, so each user falls back to default selections.
        /// </summary>
        private string RefreshAndGetPanicButtonSelections(int userId, long[] userPanicButtonSelections)
        {
            string serializedSelections = null; 
            try
            {
                Logger.Debug($"Refreshing panic button selections for user {userId}");

                var panicButtonSelections = GetPanicButtonSelectionsSettings();

                if (panicButtonSelections.ContainsKey(userId))
                {
                    panicButtonSelections[userId] = userPanicButtonSelections;
                }
                else
                {
                    panicButtonSelections.Add(userId, userPanicButtonSelections);
                }

                serializedSelections = JsonConvert.SerializeObject(panicButtonSelections);
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to refresh panic button selections into settings. All panic button selections are reset to defaults. Reason: " + e.Message);
                Logger.Debug(e, "Error refreshing panic button selections into settings.");
            }

            return serializedSelections; 
        }

        /// <summary>
        /// An empty or null setting gives an empty map. Invalid JSON makes the deserializer throw,
        /// so both callers in this code wrap the call in try/catch.
        /// </summary>
        public static Dictionary<int, long[]> GetPanicButtonSelectionsSettings()
        {
            return string.IsNullOrEmpty(Settings.Default.PanicButtonSelections) ? new Dictionary<int, long[]>() : JsonConvert.DeserializeObject<Dictionary<int, long[]>>(Settings.Default.PanicButtonSelections);
        }

        /// <summary>
        /// Returns the local path of the company logo and downloads it only when no file of that
        /// name is cached yet. Files go into an icons folder under local application data, with a
        /// subfolder per configured endpoint, so logos of different endpoints that share a file
        /// name do not overwrite each other. A cached file is reused as it is, so a changed logo
        /// served under the same file name is not downloaded again.
        /// </summary>
        private string CacheLogoFile(string logoUrl)
        {
            string cachedLogoFilePath = null;
            try
            {
                // Path.GetFileName takes the text after the last slash, e.g. "logo.png" for a URL
                // ending in /logo.png; a URL ending in a slash gives an empty name, and nothing is
                // cached.
                var logoFilename = Path.GetFileName(logoUrl);
                if (string.IsNullOrEmpty(logoFilename))
                {
                    // we do not want to fail just because we can't get a filename here
                    return null; 
                }

                var localFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                var logoFolderPath = Path.Combine(localFolder, "Bradenix", "icons");
                // Expects the running application object to be App. When no endpoint name is set,
                // files sit directly in the icons folder.
                var currentConfigurationName = (Application.Current as App).ConfigurationService.CurrentEndpoint;
                if (!string.IsNullOrEmpty(currentConfigurationName))
                {
                    logoFolderPath = Path.Combine(logoFolderPath, currentConfigurationName);
                }

                // CreateDirectory creates every missing folder on the path and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(logoFolderPath);
                cachedLogoFilePath = Path.Combine(logoFolderPath, logoFilename);
                // if the file exists do not download it, just use the old one
                if (File.Exists(cachedLogoFilePath))
                {
                    return cachedLogoFilePath; 
                }

                _restService.DownloadAndSaveFile(logoUrl, cachedLogoFilePath);
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to cache a logo from url '{logoUrl}'. Reason: {e.Message}");
                Logger.Debug(e, $"Failed to cache a logo from url '{logoUrl}'");

                // Failing to the cache the logo should not reject the login attempt. 
            }

            return cachedLogoFilePath; 
        }

        /// <summary>
        /// RememberMe decides between storing every login field and wiping them, so a login with
        /// RememberMe off also removes a login remembered earlier.
        /// </summary>
        private void SaveLoginSettings(LoginModel loginModel)
        {
            if (loginModel.RememberMe)
            {
                SaveLogin(loginModel);
            }
            else
            {
                ForgetLogin();
            }
        }

        private static void SaveLogin(LoginModel loginModel)
        {
            Settings.Default.RememberMe = loginModel.RememberMe;
            Settings.Default.Username = loginModel.FullUserName;
            Settings.Default.Password = loginModel.Password.ToProtectedString();
            Settings.Default.AuthenticationProviderType =  loginModel.AuthenticationProviderType.ToString();
            Settings.Default.ExternalUserName = loginModel.ExternalUserName;
            Settings.Default.SessionKey = loginModel.SessionKey;
            Settings.Default.Save();
        }

        /// <summary>
        /// Clears everything, including RememberMe and the provider type, so the next start does
        /// not log in automatically.
        /// </summary>
        private static void ForgetLogin()
        {
            Settings.Default.RememberMe = false;
            Settings.Default.Username = string.Empty;
            Settings.Default.Password = string.Empty;
            Settings.Default.AuthenticationProviderType = string.Empty;
            Settings.Default.ExternalUserName = string.Empty;
            Settings.Default.SessionKey = string.Empty;
            Settings.Default.Save();
        }

        /// <summary>
        /// Stops alert tracking, the status view and the USB panic button service, then clears the
        /// stored credentials and shows the login view. The stored RememberMe flag and provider
        /// type stay, because ResetAndShowLoginViewModel uses ForgetLoginFromSettings.
        /// </summary>
        private void LoginViewModel_LoggedOut(object sender, EventArgs e)
        {
            _alertTrackerService.StopAlerting();
            _statusViewModel.Disable();
            _usbPanicButtonService.Stop();
            ResetAndShowLoginViewModel();
            OnActivationRequired();
            OnLoginStatusChanged(false);
        }

        private void LoginViewModel_LoginCancelled(object sender, EventArgs e)
        {
            // User clicked cancel on the login screen. Forget the login provider information 
            // so the types of login are always visible. 
            ForgetLogin();
        }

        /// <summary>
        /// Shows a new password change view model each time. Completing it hands the new password
        /// and session key back to the login view model, and cancelling returns to a cleared login
        /// view.
        /// </summary>
        private void LoginViewModel_PasswordChangeRequired(object sender, PasswordChangeModel e)
        {
            var viewModel = new PasswordChangeViewModel(_passwordService, e);
            viewModel.PasswordChangeCompleted += PasswordChangeViewModel_PasswordChangeCompleted;
            viewModel.PasswordChangeCanceled += PasswordChangeViewModel_PasswordChangeCanceled;
            CurrentContent = viewModel;
        }

        private void PasswordChangeViewModel_PasswordChangeCanceled(object sender, EventArgs e)
        {
            Logger.Info("Password change canceled. Clearing login information.");
            ResetAndShowLoginViewModel();
        }

        /// <summary>
        /// Clears the name, password and session key in the login view model and its connection
        /// messages, wipes the stored credentials, then shows the login view.
        /// </summary>
        private void ResetAndShowLoginViewModel()
        {
            _loginViewModel.FullUserName = "";
            _loginViewModel.Password?.Clear();
            _loginViewModel.SessionKey = string.Empty;
            _loginViewModel.ConnectionServiceContent?.ClearMessages();
            ForgetLoginFromSettings();
            CurrentContent = _loginViewModel;
        }

        private void PasswordChangeViewModel_PasswordChangeCompleted(object sender, PasswordChangeModel e)
        {
            _loginViewModel.FinalizePasswordChange(e.NewPassword.ToSecureString(), e.SessionKey);
        }

        /// <summary>
        /// Unlike ForgetLogin, this keeps RememberMe and the authentication provider type, so those
        /// settings survive a logout or a cancelled password change.
        /// </summary>
        private void ForgetLoginFromSettings()
        {
            Settings.Default.Username = string.Empty;
            Settings.Default.Password = string.Empty;
            Settings.Default.ExternalUserName = string.Empty;
            Settings.Default.SessionKey = string.Empty;
            Settings.Default.Save();
        }

        /// <summary>
        /// Only the first attachment becomes the alert's image. The call waits on the loading task
        /// before passing the alert on, so subscribers get the alert with its image already set.
        /// </summary>
        private void StatusViewModel_AlertReceived(object sender, AlertViewModel alertViewModel)
        {
            if (alertViewModel.Message.Attachments != null && alertViewModel.Message.Attachments.Count > 0)
            {
                alertViewModel.Image = _attachmentService.LoadAttachmentImage(alertViewModel.Message.Attachments[0].id).Result;
            }

            OnAlertReceived(alertViewModel);
        }
    }
}
