/*
 * Login outcomes numbered from 1. Four members carry a Description string that need not match the
 * name: BadVerificationCode carries invalid_code.
 */
using System.ComponentModel;

namespace Bradenix.DataTypes
{
	public enum LoginResult
	{
		Success = 1,
		Unauthorized,
		NetworkError,
		AzureADError,
		Cancel,
		TwoFactorRequired,
		[Description("nophonenumber")]NoPhoneNumber,
		[Description("nomaincompany")]NoMainCompany,
		[Description("verificationrequestnotfound")]VerificationRequestNotFound,
		[Description("invalid_code")]BadVerificationCode,
		AdditionalVerificationFailed,
		PasswordChangeRequired
	}
}
