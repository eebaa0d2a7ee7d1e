/*
 * Exposes backend URL, endpoint and user-agent strings; SetConfigurationBasedOnUser takes a
 * LoginModel.
 */
using Bradenix.Models;

namespace Bradenix.Services
{
	public interface IConfigurationService
	{
		string BackendUrl { get; }
		string CurrentEndpoint { get; }
		string CurrentOrDefaultEndpoint { get; }
		string UserAgent { get; }

		void SetConfigurationBasedOnUser(LoginModel loginModel);
	}
}
