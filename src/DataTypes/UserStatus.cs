/*
 * Presence states; the EnumMember values give their serialized strings.
 */
using System.Runtime.Serialization;

namespace Bradenix.DataTypes
{
	public enum UserStatus
	{
		[EnumMember(Value = "present")] Present,
		[EnumMember(Value = "absent")] Absent
	}
}
