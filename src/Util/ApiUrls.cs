/*
 * Relative backend paths. LOGGING and ACTION share one path, and ATTACHMENT_DOWNLOAD holds a {0}
 * placeholder for string.Format.
 */
namespace Bradenix.Util
{
	public static class ApiUrls
	{
		public const string USER = "api/user";
		public const string LOGGING = "api/action";
		public const string ACTION = "api/action";
		public const string ACTION2 = "api/action2";
		public const string ATTACHMENT_DOWNLOAD = "api/download/{0}";
	}
}
