/*
 * Fetches alert messages through the injected REST service and sends replies and panic requests,
 * posting every request to ApiUrls.ACTION. Both public Load overloads build a
 * GetMessagesRequestModel with an offset (default 0) and a count (default 10). One overload is
 * bounded by a start time and the other by a last-seen id. Both pass the request to the private
 * Load, which posts it and turns a null response or a null message list into an empty collection,
 * so callers can always enumerate the result.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Bradenix.Models;
using Bradenix.Util;

namespace Bradenix.Services
{
    public class AlertService : IAlertService
    {
        private readonly IRestService _restService;

        public AlertService(IRestService restService)
        {
            _restService = restService;
        }

        public async Task<IEnumerable<MessageModel>> Load(DateTime startTime, int? offset = null, int? count = null)
        {
            var request = new GetMessagesRequestModel
            {
                Start = offset ?? 0,
                Count = count ?? 10,
                StartTimeAsDate = startTime
            };

            return await Load(request);
        }

        public async Task<IEnumerable<MessageModel>> Load(int startId, int? offset, int? count = null)
        {
            var request = new GetMessagesRequestModel
            {
                Start = offset ?? 0,
                Count = count ?? 10,
                LastId = startId
            };

            return await Load(request);
        }

        public async Task<ResponseModel> SendResponse(AlertReplyModel alertResponse)
        {
            // A null reply is rejected with ArgumentNullException before any request is posted.
            if (alertResponse == null)
            {
                throw new ArgumentNullException("alertResponse");
            }

            return await _restService.HttpPostAndDeserialize<AlertReplyModel, ResponseModel>(ApiUrls.ACTION, alertResponse);
        }

        private async Task<IEnumerable<MessageModel>> Load(GetMessagesRequestModel getMessagesRequestModel)
        {
            var response = await _restService.HttpPostAndDeserialize<GetMessagesRequestModel, GetMessagesResponseModel>(ApiUrls.ACTION, getMessagesRequestModel);

            if (response == null)
            {
                return new ObservableCollection<MessageModel>();
            }
            
            return response.Messages ?? new ObservableCollection<MessageModel>();
        }

        /// <summary>
        /// Posts the panic request and returns only the Id of the deserialized response.
        /// </summary>
        public async Task<int> SendSos(SendPanicButtonRequestModel request)
        {
            var response = await _restService.HttpPostAndDeserialize<SendPanicButtonRequestModel, SendPanicButtonResponseModel>(ApiUrls.ACTION, request);
            return response.Id;
        }
    }
}
