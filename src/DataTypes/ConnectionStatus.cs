/*
 * Connection states, numbered from 1, so the default 0 matches no member.
 */
namespace Bradenix.DataTypes
{
	public enum ConnectionStatus
	{
		Connected = 1,
		Disconnected
	}
}
