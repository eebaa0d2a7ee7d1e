/*
 * Alert tracking between StartAlerting and StopAlerting, raising TrackedAlertReceived per alert
 * and AlertTrackingFailed with the exception. Replies go through SendResponse.
 */
using System;
using System.Threading.Tasks;
using Bradenix.Models;
using Bradenix.DataTypes;
namespace Bradenix.Services
{
	public interface IAlertTrackerService
	{
		event EventHandler<MessageModel> TrackedAlertReceived;

		event EventHandler<Exception> AlertTrackingFailed;

		void StartAlerting();

		void StopAlerting();

		Task<ResponseModel> SendResponse(AlertReplyModel alertResponseModel);

		void SetLimitingAlert(MessageModel limitingAlert);
	}
}
