/*
 * Gets the user model; forceReload defaults to false.
 */
using Bradenix.Models;
using System.Threading.Tasks;

namespace Bradenix.Services
{
	public interface IUserService
	{
		Task<UserModel> GetUserModel(bool forceReload = false);
	}
}
