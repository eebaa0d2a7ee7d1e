using System;
using System.IO;
using System.Text;
using System.Windows.Input;
using NLog;
using PasswordChangeModel = Bradenix.Models.PasswordChangeModel;
using Bradenix.Properties;
using Bradenix.Services;
using Bradenix.Util;

namespace Bradenix.ViewModels
{
    /// <summary>
    /// Logic for the password change view.
    /// </summary>
    public class PasswordChangeViewModel : ViewModelBase
    {
        /// <summary>
        /// Error code from alarmapi when password change requested with same password.
        /// </summary>
        private const string UnchangedPasswordErrorCode = "identicaloldpassword";

        /// <summary>
        /// Error code from alarmapi when password change requested with too short password.
        /// </summary>
        private const string PasswordTooShortErrorCode = "passwordtooshort";

        /// <summary>
        /// Default logo path for design time.
        /// </summary>
        private const string DefaultLogoResourcePath = "/Assets/Bradenix_tunnus_RGB.png";

        private readonly IPasswordService _passwordService;
        private PasswordChangeModel _passwordChangeModel;
        private string _newPasswordAgain;
        private string _errorMessage;
        /// <summary>
        /// Starts true so the first submit is accepted; it then doubles as the busy flag while a
        /// request is in flight.
        /// </summary>
        private bool _canPerformPasswordChange = true;
        private bool _isRequirementsHighlighted;

        /// <summary>
        /// Triggered when password change has been completed successfully.
        /// </summary>
        public event EventHandler<PasswordChangeModel> PasswordChangeCompleted;

        /// <summary>
        /// Triggered when password change is canceled.
        /// </summary>
        public event EventHandler PasswordChangeCanceled;

        /// <summary>
        /// View model for displaying password change screen.
        /// </summary>
        /// <param name="passwordService">Password service</param>
        /// <param name="passwordChangeModel">Data needed for password change.</param>
        public PasswordChangeViewModel(IPasswordService passwordService, PasswordChangeModel passwordChangeModel)
        {
            _passwordService = passwordService;
            _passwordChangeModel = passwordChangeModel;
        }

        /// <summary>
        /// If company logo path is set, and the logo file exists, returns the path. Otherwise returns the Bradenix logo avatar.
        /// </summary>
        public string CompanyLogoPath
        {
            get
            {
                // Falls back to the built-in logo both when the setting is empty and when it
                // points to a file that is no longer on disk.
                if (string.IsNullOrEmpty(Settings.Default.CompanyLogoPath) ||
                    !File.Exists(Settings.Default.CompanyLogoPath))
                {
                    return DefaultLogoResourcePath;
                }
                return Settings.Default.CompanyLogoPath;
            }
        }

        /// <summary>
        /// Requirements text shown above the fields are highlighted with red.
        /// </summary>
        public bool IsRequirementsHighlighted
        {
            get { return _isRequirementsHighlighted; }
            set { SetValue(ref _isRequirementsHighlighted, value); }
        }

        /// <summary>
        /// Both are reset so a highlight left by an earlier too-short error does not linger next to
        /// a different message.
        /// </summary>
        private void ClearErrorMessage()
        {
            IsRequirementsHighlighted = false;
            ErrorMessage = null;
        }

        /// <summary>
        /// Maps the server error code to a message. Only the too-short code highlights the
        /// requirements; unknown codes and a null code land in default and show the generic failure
        /// text.
        /// </summary>
        private void ShowError(string errorCode)
        {
            switch (errorCode)
            {
                case UnchangedPasswordErrorCode:
                    ErrorMessage = Resources.PasswordChange_UnchangedPassword;
                    break;
                case PasswordTooShortErrorCode:
                    IsRequirementsHighlighted = true;
                    ErrorMessage = Resources.PasswordChange_TooWeakPassword;
                    break;
                default:
                    ErrorMessage = Resources.PasswordChange_ChangingFailed;
                    break;
            }
        }

        /// <summary>
        /// New password acceptance requirements.
        /// </summary>
        public string PasswordRequirementText
        {
            get
            {
                var text = new StringBuilder();
                text.AppendLine(Resources.PasswordChange_RequirementHeader);
                text.Append("  ● ");
                text.AppendLine(string.Format(Resources.PasswordChange_RequirementMinLength,
                    _passwordChangeModel.MinPasswordLength));
                text.Append("  ● ");
                text.AppendLine(Resources.PasswordChange_RequirementLowerCase);
                text.Append("  ● ");
                text.AppendLine(Resources.PasswordChange_RequirementUpperCase);
                text.Append("  ● ");
                // TryParse leaves 0 when the value is null or not numeric, so the digit line is
                // shown. Only values above 1 switch to the count line: "3" shows the
                // non-alphabetical requirement with 3, while "1" or "abc" shows the digit
                // requirement.
                int.TryParse(_passwordChangeModel.MinNonAlphabeticalChars, out var minNonalphabeticalChars);
                if (minNonalphabeticalChars > 1)
                {
                    text.AppendLine(string.Format(Resources.PasswordChange_RequirementMinNonAlphabet,
                        minNonalphabeticalChars));
                }
                else
                {
                    text.AppendLine(Resources.PasswordChange_RequirementDigit);
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// When another confirmation password has been submitted.
        /// Re-submitting is prevented when this is false.
        /// </summary>
        public bool CanPerformPasswordChange
        {
            get { return _canPerformPasswordChange; }
            set { SetValue(ref _canPerformPasswordChange, value); }
        }

        /// <summary>
        /// Simple property binding for second password field.
        /// </summary>
        public string NewPasswordAgain
        {
            get { return _newPasswordAgain; }
            set
            {
                SetValue(ref _newPasswordAgain, value);
            }
        }

        /// <summary>
        /// Simple property binding for new password field.
        /// </summary>
        public string NewPassword
        {
            // The new password lives in the model itself, so the model later passed to
            // PasswordChangeCompleted carries it. The setter raises PropertyChanged even when the
            // value is unchanged.
            get { return _passwordChangeModel.NewPassword; }
            set
            {
                _passwordChangeModel.NewPassword = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Simple property binding for error message to be shown near other user inputs.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                SetValue(ref _errorMessage, value);
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Command for trying to change user password with given credentions.
        /// Triggered by response password change confirm button.
        /// </summary>
        public ICommand LoginCommand
        {
            get
            {
                // The command parameter is ignored; the field model is always used, so
                // ChangePasswordAndLogin writes to the same instance the input fields edit.
                return new RelayCommand<PasswordChangeModel>(x =>
                    ChangePasswordAndLogin(_passwordChangeModel)
                );
            }
        }

        /// <summary>
        /// Command for cancelling password change.
        /// Triggered by response password change cancel button.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand<object>(x =>
                    CancelLogin()
                );
            }
        }

        /// <summary>
        /// Triggers <see cref="PasswordChangeCompleted"/> event.
        /// </summary>
        protected virtual void OnPasswordChangeCompleted(PasswordChangeModel e)
        {
            PasswordChangeCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// Triggers <see cref="PasswordChangeCanceled"/> event.
        /// </summary>
        protected virtual void OnPasswordChangeCanceled()
        {
            PasswordChangeCanceled?.Invoke(this, EventArgs.Empty);
        }

        private void CancelLogin()
        {
            // Cancelling is refused while a request is in flight, so the cancel event cannot be
            // raised before a completion that may still follow.
            if (!CanPerformPasswordChange)
            {
                Logger.Warn("Cancellation not allowed while password change is being requested.");
                return;
            }
            Logger.Debug("Password change canceled.");
            OnPasswordChangeCanceled();
        }

        /// <summary>
        /// Tries to change password, and password change if it is successful.
        /// Uniquely identifying parameters for the password change session are sent to the server.
        /// Any error responses from the server are logged.
        /// </summary>
        /// <param name="passwordChangeModel">
        /// Data needed for password change.
        /// </param>
        private async void ChangePasswordAndLogin(PasswordChangeModel passwordChangeModel)
        {
            // The flag is cleared before the first await, so a second click during the request
            // returns here instead of sending a second request.
            if (!CanPerformPasswordChange)
            {
                Logger.Warn("Cannot request password change. Password change is already being requested.");
                return;
            }

            try
            {
                CanPerformPasswordChange = false;
                ClearErrorMessage();

                // Returning inside the try still runs the finally block, which re-enables
                // submitting.
                if (!IsInputValid())
                {
                    return;
                }

                Logger.Debug("Making a password change request.");
                var changePasswordResponse =
                    await _passwordService.ChangePassword(_passwordChangeModel.PasswordChangeSessionKey, NewPassword);

                // A null response means no answer reached the client and is reported with the
                // generic failure text.
                if (changePasswordResponse == null)
                {
                    Logger.Warn("Password change failed. Could not get a response from the server.");
                    ErrorMessage = Resources.PasswordChange_ChangingFailed;
                    return;
                }

                Logger.Info($"Password change response: {changePasswordResponse.Status}; {changePasswordResponse.ErrorCode}");

                if (changePasswordResponse.IsOk)
                {
                    // The session key from the response is stored before the event is raised, so
                    // handlers receive the new key.
                    passwordChangeModel.SessionKey = changePasswordResponse.SessionKey;
                    OnPasswordChangeCompleted(passwordChangeModel);
                }
                else
                {
                    ShowError(changePasswordResponse.ErrorCode);
                }
            }
            finally
            {
                // Runs on every exit, including exceptions thrown by the service, so the form
                // never stays locked.
                CanPerformPasswordChange = true;
            }
        }

        /// <summary>
        /// Order matters. With a non-blank confirmation, a mismatch is reported first. A blank new
        /// password is then rejected without any message. Finally a blank confirmation counts as a
        /// mismatch. For example, new "" with again "x" gives a mismatch, "" with "" gives a silent
        /// false, and "abc" with "" gives a mismatch. Equals compares case-sensitively.
        /// </summary>
        private bool IsInputValid()
        {
            if (!string.IsNullOrWhiteSpace(NewPasswordAgain) && !NewPasswordAgain.Equals(NewPassword))
            {
                ErrorMessage = Resources.PasswordChange_PasswordMismatch;
                return false;
            }

            if (string.IsNullOrWhiteSpace(NewPassword))
            {
                return false;
            }

            if (!NewPassword.Equals(NewPasswordAgain))
            {
                ErrorMessage = Resources.PasswordChange_PasswordMismatch;
                return false;
            }

            return true;
        }
    }
}
