/*
 * Chat notification choices; the EnumMember values give their serialized strings.
 */
using System.Runtime.Serialization;

namespace Bradenix.DataTypes
{
	public enum ChatNotificationMode
	{
		[EnumMember(Value = "all")] All,
		[EnumMember(Value = "onlytome")] OnlyToMe
	}
}
