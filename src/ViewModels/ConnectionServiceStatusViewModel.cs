/*
 * Keeps the connection text for the login and status screens in step with the connection service.
 * It shows a disconnected message at once if errors are already pending, then rewrites or clears
 * the text on each status change event.
 */
using Bradenix.DataTypes;
using Bradenix.Services;
using Resources = Bradenix.Properties.Resources;

namespace Bradenix.ViewModels
{
    /// <summary>
    /// The connection message shown beside the login and status screens.
    /// </summary>
    public class ConnectionServiceStatusViewModel : ViewModelBase
    {
        private readonly IConnectionService _connectionService;
        private string _message;

        public string Message
        {
            get { return _message; }
            set { SetValue(ref _message, value); }
        }

        public ConnectionServiceStatusViewModel(IConnectionService connectionService)
        {
            _connectionService = connectionService;
            _connectionService.ConnectionStatusChanged += ConnectionService_ConnectionStatusChanged;
            // The event reports only later changes, so an error that exists before this view model
            // is built would otherwise never be shown.
            if (_connectionService.HasUnresolvedConnectionErrors)
            {
                Message = Resources.ConnectionStatus_Disconnected;
            }
        }

        public void ClearMessages()
        {
            Message = null;
        }

        /// <summary>
        /// Connected clears the message. Disconnected tells when the next attempt is due, or that
        /// no attempt is scheduled.
        /// </summary>
        private void ConnectionService_ConnectionStatusChanged(object sender, ConnectionChangeResult result)
        {
            if (result.Status == ConnectionStatus.Connected)
            {
                ClearMessages();
            }
            else if (result.IsNextRetryScheduled && _connectionService.NextRetryUtc.HasValue)
            {
                // The retry time is converted from UTC to local time before it is formatted into
                // the resource text. A retry flagged without a known time falls through to the
                // plain disconnected message.
                Message = string.Format(Resources.ConnectionStatus_Retrying, _connectionService.NextRetryUtc.Value.ToLocalTime());
            }
            else
            {
                Message = Resources.ConnectionStatus_Disconnected;
            }
        }
    }
}
