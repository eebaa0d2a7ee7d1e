/*
 * Connection outcome codes, numbered from 1, so the default 0 matches no member.
 */
namespace Bradenix.DataTypes
{
	public enum ConnectionResultCode
	{
		LoginOk = 1,
		LoginFailed,
		NetworkError,
		Blocked
	}
}
