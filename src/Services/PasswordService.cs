using System.Threading.Tasks;
using Bradenix.Models;
using Bradenix.Util;

namespace Bradenix.Services
{
    public class PasswordService : IPasswordService
    {
        private readonly IRestService _restService;

        public PasswordService(IRestService restService)
        {
            _restService = restService;
        }

        /// <summary>
        /// Posts to the unauthenticated API, since there is no session before the change. Null
        /// when no answer came.
        /// </summary>
        public async Task<ChangePasswordResponseModel> ChangePassword(string passwordChangeSessionKey, string newPassword)
        {
            var request = new PasswordChangeRequestModel
            {
                PasswordSessionKey = passwordChangeSessionKey,
                NewPassword = newPassword
            };
            return await _restService.HttpPostAndDeserialize<PasswordChangeRequestModel, ChangePasswordResponseModel>(ApiUrls.ACTION2, request);
        }
    }
}
