/*
 * Caches the user model fetched from ApiUrls.USER after the first successful load; forceReload
 * fetches it again.
 */
using System.Threading.Tasks;
using Bradenix.Models;
using Bradenix.Util;

namespace Bradenix.Services
{
    public class UserService : IUserService
    {
        private readonly IRestService _restService;
        private UserModel _userModel;

        public UserService(IRestService restService)
        {
            _restService = restService;
        }


        public async Task<UserModel> GetUserModel(bool forceReload = false)
        {
            if (_userModel != null && !forceReload)
            {
                return _userModel;
            }

            var userModel = await _restService.HttpGetAndDeserialize<UserModel>(ApiUrls.USER);
            // A failed fetch stores null, so the next call fetches again.
            _userModel = userModel;
            return userModel;
        }
    }
}
