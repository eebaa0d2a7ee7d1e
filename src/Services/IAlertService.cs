/*
 * Loads alert messages starting from a time or from an id, with optional offset and count for
 * paging. Also sends alert replies and an SOS request that returns an int.
 */
using Bradenix.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradenix.Services
{
	public interface IAlertService
	{
		Task<IEnumerable<MessageModel>> Load(DateTime startTime, int? offset = null, int? count = null);

		Task<IEnumerable<MessageModel>> Load(int startId, int? offset = null, int? count = null);

		Task<ResponseModel> SendResponse(AlertReplyModel alertResponse);

		Task<int> SendSos(SendPanicButtonRequestModel request);
	}
}
