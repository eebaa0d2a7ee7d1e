/*
 * Azure AD sign-in: Authenticate takes a user hint and a flag allowing only silent sign-in;
 * ReAuthenticate signs in again.
 */
using System.Threading.Tasks;
using Bradenix.DataTypes;

namespace Bradenix.Services
{
	public interface IAzureADAuthenticationService
	{
		Task<AzureADAuthenticationResult> Authenticate(string userHint, bool silentOnly = false);
		void ForgetLastUser();
		Task<AzureADAuthenticationResult> ReAuthenticate();
		bool IsAzureADAuthEnabled();
	}
}
