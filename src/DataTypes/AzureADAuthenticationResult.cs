/*
 * Holds an Azure AD sign-in result: an access token and user identifiers.
 */
namespace Bradenix.DataTypes
{
	public class AzureADAuthenticationResult
	{
		public string AccessToken { get; set; }
		public string DisplayableUserId { get; set; }
		public string UserId { get; set; }
	}
}
