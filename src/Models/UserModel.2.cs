using Newtonsoft.Json;
using Bradenix.Models;

namespace Bradenix.Models
{
	/// <summary>
	/// Unattributed properties bind to JSON keys of the same name.
	/// </summary>
	public class UserModel
	{
		public string username { get; set; }
		public Profile profile { get; set; }
		public string first_name { get; set; }
		public string last_name { get; set; }
		public int id { get; set; }
		public string email { get; set; }

		[JsonProperty("is_staff")]
		public bool IsStaff { get; set; }

		[JsonProperty("message_sender")]
		public bool MessageSender { get; set; }

		/// <summary>
		/// Null when the response has no panic_buttons key.
		/// </summary>
		public PanicButton[] panic_buttons { get; set; }
	}
}
