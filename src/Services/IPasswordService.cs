/*
 * Changes a password from a password-change session key and the new password.
 */
using System.Threading.Tasks;
using Bradenix.Models;

namespace Bradenix.Services
{
	public interface IPasswordService
	{
		Task<ChangePasswordResponseModel> ChangePassword(string passwordChangeSessionKey, string newPassword);
	}
}
