using System;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NLog;
using Bradenix.DataTypes;
using Bradenix.Exceptions;
using Bradenix.Models;
using Bradenix.Services;
using Bradenix.Util;
using Resources = Bradenix.Properties.Resources;

namespace Bradenix.ViewModels
{
    /// <summary>
    /// The sign-in screen: password sign-in with an optional two-factor code, the Azure AD
    /// sign-in, and the hand-over to the password change.
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IRestService _restService;
        private readonly IConnectionService _connectionService;
        private readonly IAzureADAuthenticationService _azureADAuthenticationService;

        private string _fullUserName;
        private SecureString _password;
        private bool _rememberMe;
        private string _twoFactorCode;
        private bool _isTwoFactorRequired;
        private string _errorMessage;
        private ConnectionServiceStatusViewModel _connectionServiceContent;
        /// <summary>
        /// The sign-in that asked for a password change, finished by FinalizePasswordChange.
        /// </summary>
        private LoginModel _passwordChangeLogin;
        private bool _isLoginUnderWay;
        private bool _isSignedIn;

        /// <summary>
        /// Raised on a successful sign-in, with the session key.
        /// </summary>
        public event EventHandler<LoginModel> LoggedIn;
        public event EventHandler LoggedOut;
        public event EventHandler LoginCancelled;
        public event EventHandler<PasswordChangeModel> PasswordChangeRequired;

        public string FullUserName
        {
            get { return _fullUserName; }
            set { DropSessionKeyOnChange(SetValue(ref _fullUserName, value)); }
        }

        public SecureString Password
        {
            get { return _password; }
            set { DropSessionKeyOnChange(SetValue(ref _password, value)); }
        }

        public bool RememberMe
        {
            get { return _rememberMe; }
            set { SetValue(ref _rememberMe, value); }
        }

        public string TwoFactorCode
        {
            get { return _twoFactorCode; }
            set { SetValue(ref _twoFactorCode, value); }
        }

        /// <summary>
        /// True while the server waits for the two-factor code.
        /// </summary>
        public bool IsTwoFactorRequired
        {
            get { return _isTwoFactorRequired; }
            set { SetValue(ref _isTwoFactorRequired, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { SetValue(ref _errorMessage, value); }
        }

        public ConnectionServiceStatusViewModel ConnectionServiceContent
        {
            get { return _connectionServiceContent; }
            set { SetValue(ref _connectionServiceContent, value); }
        }

        /// <summary>
        /// The user name of the last Azure AD sign-in, used as its hint.
        /// </summary>
        public string ExternalUserName { get; set; }

        /// <summary>
        /// A saved session key is tried before the user name and password it was saved with;
        /// another name or password drops it.
        /// </summary>
        public string SessionKey { get; set; }

        public bool IsAzureADAuthEnabled => _azureADAuthenticationService.IsAzureADAuthEnabled();

        public ICommand LoginCommand => new RelayCommand<object>(x => SignInOnce(Login));

        public ICommand ADLoginCommand => new RelayCommand<object>(x => SignInOnce(ADLogin));

        public ICommand CancelCommand => new RelayCommand<object>(x => Cancel());

        public LoginViewModel(IRestService restService, IConnectionService connectionService, IAzureADAuthenticationService azureADAuthenticationService)
        {
            _restService = restService;
            _connectionService = connectionService;
            _azureADAuthenticationService = azureADAuthenticationService;
            _restService.UnauthorizedRequest += RestService_UnauthorizedRequest;
        }

        public void Logout()
        {
            _isSignedIn = false;
            _restService.Logout();
            _azureADAuthenticationService.ForgetLastUser();
            LoggedOut?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Completes the sign-in that required a password change, with the session that the
        /// change gave.
        /// </summary>
        public void FinalizePasswordChange(SecureString newPassword, string sessionKey)
        {
            Password = newPassword;
            var loginModel = _passwordChangeLogin ?? CreateLoginModel(AuthenticationProviderType.Password);
            loginModel.Password = newPassword;
            _restService.SetActiveSession(loginModel.UserName, newPassword, sessionKey);
            HandleLoginResult(loginModel, new LoginResultModel(LoginResult.Success, null));
        }

        /// <summary>
        /// A sign-in started while another is under way does nothing, so that only one session
        /// key reaches the REST service's header.
        /// </summary>
        private async void SignInOnce(Func<Task> signIn)
        {
            if (_isLoginUnderWay)
            {
                return;
            }
            _isLoginUnderWay = true;
            try
            {
                await signIn();
            }
            finally
            {
                _isLoginUnderWay = false;
            }
        }

        private void DropSessionKeyOnChange(bool changed)
        {
            if (changed)
            {
                SessionKey = null;
            }
        }

        /// <summary>
        /// A request refused while a user is signed in and connected means that the server dropped
        /// the session: it is renewed as after a tracking failure. The refusals that a sign-in or
        /// sign-out meets, and those of the renewal itself, start nothing.
        /// </summary>
        private void RestService_UnauthorizedRequest(object sender, EventArgs e)
        {
            if (_isSignedIn && !_connectionService.HasUnresolvedConnectionErrors)
            {
                _connectionService.HandleExternalConnectionResult(ConnectionResultCode.NetworkError);
            }
        }

        private async Task Login()
        {
            var loginModel = CreateLoginModel(AuthenticationProviderType.Password);
            SetConfiguration(loginModel);
            Logger.Info("Signing in with user name and password.");
            var result = string.IsNullOrEmpty(SessionKey)
                ? await _restService.LoginAsync(loginModel.UserName, Password, IsTwoFactorRequired ? TwoFactorCode : null)
                : await _restService.ReconnectSession(loginModel.UserName, Password, SessionKey);
            HandleLoginResult(loginModel, result);
        }

        private async Task ADLogin()
        {
            var loginModel = CreateLoginModel(AuthenticationProviderType.AzureAD);
            SetConfiguration(loginModel);
            Logger.Info("Signing in with Azure AD.");
            LoginResultModel result;
            try
            {
                // A null result means that the user closed the sign-in dialog.
                var authentication = await _azureADAuthenticationService.Authenticate(ExternalUserName);
                if (authentication == null)
                {
                    result = new LoginResultModel(LoginResult.Cancel, null);
                }
                else
                {
                    ExternalUserName = loginModel.ExternalUserName = authentication.DisplayableUserId;
                    result = await _restService.LoginAsync(authentication.AccessToken);
                }
            }
            catch (BradenixServiceException e)
            {
                Logger.Warn(e, "Azure AD sign-in failed.");
                result = new LoginResultModel(LoginResult.AzureADError, null);
            }
            HandleLoginResult(loginModel, result);
        }

        private void Cancel()
        {
            IsTwoFactorRequired = false;
            TwoFactorCode = null;
            ErrorMessage = null;
            LoginCancelled?.Invoke(this, EventArgs.Empty);
        }

        private LoginModel CreateLoginModel(AuthenticationProviderType authenticationProviderType)
        {
            return new LoginModel
            {
                AuthenticationProviderType = authenticationProviderType,
                FullUserName = FullUserName,
                Password = Password,
                RememberMe = RememberMe,
                ExternalUserName = ExternalUserName,
                TwoFactorCode = TwoFactorCode
            };
        }

        /// <summary>
        /// Points the services at the backend that the sign-in name picks.
        /// </summary>
        private void SetConfiguration(LoginModel loginModel)
        {
            (Application.Current as App).ConfigurationService.SetConfigurationBasedOnUser(loginModel);
            OnPropertyChanged(nameof(IsAzureADAuthEnabled));
        }

        /// <summary>
        /// Shows the message of the result (none for Success, PasswordChangeRequired and Cancel),
        /// keeps the code step open while a code is expected, and tells the connection service the
        /// final outcome.
        /// </summary>
        private void HandleLoginResult(LoginModel loginModel, LoginResultModel result)
        {
            Logger.Info($"Sign-in result: {result.LoginResult}");
            IsTwoFactorRequired = result.LoginResult == LoginResult.TwoFactorRequired || result.LoginResult == LoginResult.BadVerificationCode;
            ErrorMessage = Resources.ResourceManager.GetString("Login_" + result.LoginResult, Resources.Culture);

            switch (result.LoginResult)
            {
                case LoginResult.Success:
                    TwoFactorCode = null;
                    _passwordChangeLogin = null;
                    _isSignedIn = true;
                    SessionKey = loginModel.SessionKey = _restService.ActiveSessionKey;
                    LoggedIn?.Invoke(this, loginModel);
                    _connectionService.AuthenticationProviderType = loginModel.AuthenticationProviderType;
                    _connectionService.HandleExternalConnectionResult(ConnectionResultCode.LoginOk);
                    break;
                case LoginResult.PasswordChangeRequired:
                    _passwordChangeLogin = loginModel;
                    PasswordChangeRequired?.Invoke(this, new PasswordChangeModel
                    {
                        PasswordChangeSessionKey = result.Response.PasswordChangeSessionKey,
                        MinPasswordLength = result.Response.MinPasswordLength,
                        MinNonAlphabeticalChars = result.Response.MinNonAlphabeticalChars
                    });
                    break;
                case LoginResult.Cancel:
                    Cancel();
                    break;
                case LoginResult.TwoFactorRequired:
                    // The server refused the saved session, so the code goes with a new sign-in.
                    SessionKey = null;
                    break;
                case LoginResult.NetworkError:
                    break;
                default:
                    SessionKey = null;
                    _connectionService.HandleExternalConnectionResult(ConnectionResultCode.LoginFailed);
                    break;
            }
        }
    }
}
