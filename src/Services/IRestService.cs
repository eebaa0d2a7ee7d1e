/*
 * HTTP contract for the backend. Plain GET and POST return the raw response; the AndDeserialize
 * variants return the body as a class type. Login takes either a user name, a SecureString
 * password and an optional two-factor code, or an access token.
 */
using Bradenix.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;

namespace Bradenix.Services
{
	public interface IRestService
	{
		string ActiveSessionKey { get; }
		event System.EventHandler UnauthorizedRequest;

		Task<HttpResponseMessage> HttpGet(string path, Dictionary<string, string> getParams = null);

		Task<T> HttpGetAndDeserialize<T>(string path, Dictionary<string, string> getParams = null) where T : class;

		Task<HttpResponseMessage> HttpPost<T>(string path, T data, Dictionary<string, string> getParams = null);

		Task<U> HttpPostAndDeserialize<T, U>(string path, T data, Dictionary<string, string> getParams = null) where T : class where U : class;

		Task<LoginResultModel> LoginAsync(string username, SecureString password, string twoFactorCode = null);
		Task<LoginResultModel> LoginAsync(string accessToken);
		Task Logout();

		/// <summary>
		/// Stores user name, password and session key; ActiveSessionKey exposes the key, and the
		/// Reconnect overloads and ReconnectSession sign in again, each returning a
		/// LoginResultModel.
		/// </summary>
		void SetActiveSession(string userName, SecureString password, string sessionKey);
		Task<LoginResultModel> Reconnect();
		Task<LoginResultModel> Reconnect(string accessToken);
		Task<LoginResultModel> ReconnectSession(string userName, SecureString password, string sessionKey);
		Task DownloadAndSaveFile(string relativeUrl, string destinationPath);
	}
}
