/*
 * JSON shape of a user profile. Snake-case properties bind by their own names, while Status and
 * ChatNotificationMode are renamed through JsonProperty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Bradenix.DataTypes;

namespace Bradenix.Models
{
	public class Profile
	{
		public object phone_number { get; set; }
		public bool allow_location_history { get; set; }
		public bool allow_location_usage { get; set; }
		public bool location_visibility { get; set; }
		public int visibility_hours_start { get; set; }
		public int visibility_hours_end { get; set; }
		public bool visibility_monday { get; set; }
		public bool visibility_tuesday { get; set; }
		public bool visibility_wednesday { get; set; }
		public bool visibility_thursday { get; set; }
		public bool visibility_friday { get; set; }
		public bool visibility_saturday { get; set; }
		public bool visibility_sunday { get; set; }

		/// <summary>
		/// StringEnumConverter reads these as EnumMember strings such as present or onlytome.
		/// Status is nullable, so a missing status stays null; a missing ChatNotificationMode
		/// leaves All, the first member.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		[JsonProperty(PropertyName = "status")]
		public UserStatus? Status { get; set; }

		[JsonConverter(typeof(StringEnumConverter))]
		[JsonProperty(PropertyName = "chat_notification_mode")]
		public ChatNotificationMode ChatNotificationMode { get; set; }

		public Company company { get; set; }
		public MainDevice main_device { get; set; }
	}
}
