/*
 * How a user signs in: no provider, a password, or Azure AD.
 */
namespace Bradenix.DataTypes
{
	public enum AuthenticationProviderType
	{
		None = 0,
		Password = 1,
		AzureAD = 2
	}
}
