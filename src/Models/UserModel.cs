/*
 * Plain data classes that Newtonsoft.Json maps to and from the backend's JSON: the user and their
 * panic buttons, session creation, logout and password-change requests and replies, message lists
 * with acknowledgement state, and a login model. Properties with a JsonProperty attribute bind to
 * the quoted key; the rest bind by their own names, which is why many keep snake_case spelling.
 * Only MessageModel, GetMessagesRequestModel and LoginModel hold logic: timestamp conversion
 * through Util.TimeStampUtil, alarm-level mapping, an acknowledgement check, and splitting a
 * username at its first '/'.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Bradenix.Models
{
	/// <summary>
	/// Members without JsonProperty bind by name, so renaming one stops it from being filled unless
	/// a JsonProperty keeps the old key.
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
		/// One entry per panic button, in the shape sketched in the comment on PanicButton.
		/// </summary>
		public PanicButton[] panic_buttons { get; set; }
	}
    /// <summary>
    /// Reply to a password change carrying a new session key; status and error members come from
    /// ResponseModel.
    /// </summary>
    public class ChangePasswordResponseModel : ResponseModel
    {
        [JsonProperty("session_key")]
        public string SessionKey { get; set; }
    }
    /// <summary>
    /// Only the action name is declared; RestService.TryLogoutAsync posts an instance of this to
    /// close the current session.
    /// </summary>
    public class CloseUserSessionRequestModel
    {
        [JsonProperty("action")]
        public const string Action = "closeUserSession";
    }

    /// <summary>
    /// The username/password constructor and the access-token constructor each leave the other's
    /// fields null. RestService.LoginAsync fills the two-factor fields only when it holds a pending
    /// request id, and DeviceType is fixed when the object is built.
    /// </summary>
    public class CreateSessionRequestModel
    {
        [JsonProperty("action")]
        public const string Action = "createUserSession";

        [JsonProperty("access_token")]
        public string AccessToken;

        [JsonProperty("username")]
        public string Username;

        [JsonProperty("password")]
        public string Password;

        [JsonProperty("two_factor_request_id")]
        public string TwoFactorRequestId;

        [JsonProperty("two_factor_code")]
        public string TwoFactorCode;

        [JsonProperty("device_type")]
        public readonly string DeviceType = "Windows";

        public CreateSessionRequestModel(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public CreateSessionRequestModel(string accessToken)
        {
            AccessToken = accessToken;
        }
    }

    /// <summary>
    /// RestService.LoginAsync reads TwoFactorRequestId when Status is 3 and SessionKey when the
    /// reply is OK; the whole object also goes back inside LoginResultModel, so callers can read
    /// the password-change key and rules from it.
    /// </summary>
    public class CreateSessionResponseModel : ResponseModel
    {
        [JsonProperty("session_key")]
        public string SessionKey { get; set; }

        [JsonProperty("password_change_session_key")]
        public string PasswordChangeSessionKey { get; set; }
        /// <summary>
        /// The password rules stay strings exactly as received; callers must parse them before
        /// comparing them as numbers.
        /// </summary>
        [JsonProperty("minimum_password_length")]
        public string MinPasswordLength { get; set; }
        [JsonProperty("minimum_password_non_alphabetical_characters")]
        public string MinNonAlphabeticalChars { get; set; }
        [JsonProperty("two_factor_request_id")]
        public string TwoFactorRequestId { get; set; }
    }

    /// <summary>
    /// Pairs an outcome with the parsed reply and cannot be changed afterwards. Response is null
    /// whenever no reply was parsed: network errors, missing credentials, or a reconnect that kept
    /// the existing session.
    /// </summary>
    public class LoginResultModel
    {
        public DataTypes.LoginResult LoginResult { get; private set; }
        public CreateSessionResponseModel Response { get; private set; }

        public LoginResultModel(DataTypes.LoginResult result, CreateSessionResponseModel response)
        {
            LoginResult = result;
            Response = response;
        }
    }

    /// <summary>
    /// Settable holder with the same password-change key and rule fields as
    /// CreateSessionResponseModel, plus the new password and a session key.
    /// </summary>
    public class PasswordChangeModel
    {
        public string PasswordChangeSessionKey { get; set; }
        public string NewPassword { get; set; }
        public string MinPasswordLength { get; set; }
        public string MinNonAlphabeticalChars { get; set; }
        public string SessionKey { get; set; }
    }
    /// <summary>
    /// PasswordSessionKey is sent under the password_change_session_key key.
    /// </summary>
    public class PasswordChangeRequestModel
    {
        [JsonProperty("action")]
        public const string Action = "changePassword";

        [JsonProperty("password_change_session_key")]
        public string PasswordSessionKey { get; set; }

        [JsonProperty("new_password")]
        public string NewPassword { get; set; }
    }
    public class PanicButton
    {
        /*
		 
		"panic_buttons":
		[
			{
				"physical_button": "1",
				"color": "!",
				"company": {},
				"template": {},
				"id": 444,
				"name": "Fire"
			}
		]
		 
		 
		 */

        public string physical_button;
        public string color;
        /// <summary>
        /// Company and Template are nested objects that bind by field name.
        /// </summary>
        public Company company;
        public Template template;
        public long id;
        public string name;
    }

    public class Template
    {
        //This looks like a Message, but status, and devices are not given as it is in Message
        public string name;
        public long id;
        public string description;
        public string directions;
    }
    public class AckModel
    {
        /*
            "ack":
            {
                "id": 0,
                "acknowledged": true
            },
        */

        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Nullable so an absent or null "acknowledged" can be told apart from false;
        /// MessageModel.CanAcknowledge depends on that difference.
        /// </summary>
        [JsonProperty("acknowledged")]
        public bool? Acknowledged { get; set; }
    }

    public class ButtonLanguage
    {
        public string title { get; set; }
        public string description { get; set; }
        public string directions { get; set; }
        public string language { get; set; }
    }

    /// <summary>
    /// One button template with its per-language texts in languages.
    /// </summary>
    public class ButtonTemplate
    {
        public int id { get; set; }
        public int alarm_level { get; set; }
        public string template_button { get; set; }
        public string panic_button_name { get; set; }
        public ButtonLanguage[] languages { get; set; }
    }

    /// <summary>
    /// Three templates keyed major, minor and ended, each bound by name.
    /// </summary>
    public class ButtonTemplates
    {
        public ButtonTemplate major { get; set; }
        public ButtonTemplate minor { get; set; }
        public ButtonTemplate ended { get; set; }
    }

    /// <summary>
    /// Flags bind by name; show_mobile_map_to and logo_url stay raw strings.
    /// </summary>
    public class Company
    {
        public bool sos_message { get; set; }
        public bool panic_buttons { get; set; }
        public int id { get; set; }
        public bool dead_mans_switch { get; set; }
        public string name { get; set; }
        public bool show_contacts_to_everyone { get; set; }
        public string show_mobile_map_to { get; set; }
        public string logo_url { get; set; }
    }

    public class MainDevice
    {
        public string device_id { get; set; }
        public string device_name { get; set; }
        public string device_os { get; set; }
    }

    /// <summary>
    /// Besides the bound fields, SentTimeAsDate, Priority and CanAcknowledge turn wire values into
    /// ready-to-use ones. ParentId and RootParentId are nullable, so a null in the JSON stays null
    /// instead of becoming 0.
    /// </summary>
    public class MessageModel
    {
        public enum MessagePriority
        {
            Low,
            Medium,
            High,
            Unknown,
        }

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("parent_id")]
        public int? ParentId { get; set; }

        [JsonProperty("root_parent_id")]
        public int? RootParentId { get; set; }

        [JsonProperty("alarm_level")]
        public int AlarmLevel { get; set; }

        [JsonProperty("sender")]
        public string Sender { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("directions")]
        public string Directions { get; set; }

        [JsonProperty("encrypted")]
        public bool Encrypted { get; set; }

        [JsonProperty("ack")]
        public AckModel Ack { get; set; }

        /// <summary>
        /// Raw timestamp as received; SentTimeAsDate converts it.
        /// </summary>
        [JsonProperty("sent_time")]
        public long SentTime { get; set; }

        /// <summary>
        /// ObservableCollection raises change notifications when items are added or removed.
        /// </summary>
        [JsonProperty("attachments")]
        public ObservableCollection<Attachment> Attachments { get; set; }

        [JsonProperty("video_call_url")]
        public string VideoCallUrl { get; set; }

        [JsonProperty("hide_responses")]
        public bool HideResponses { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed value out of serialized output. A zero or negative
        /// SentTime gives the default DateTime (1 January of year 1) instead of a converted value,
        /// so callers can test for that to spot a missing time.
        /// </summary>
        [JsonIgnore]
        public System.DateTime SentTimeAsDate
        {
            get
            {
                if (SentTime > 0)
                {
                    return Util.TimeStampUtil.ToDateTime(SentTime);
                }
                return new System.DateTime();
            }
        }

        /// <summary>
        /// Maps AlarmLevel 1 to Low, 2 to Medium and 3 to High; any other value, including 0 when
        /// alarm_level is absent, gives Unknown. Example: AlarmLevel 3 returns High.
        /// </summary>
        public MessagePriority Priority
        {
            get
            {
                switch (AlarmLevel)
                {
                    case 1:
                        return MessagePriority.Low;
                    case 2:
                        return MessagePriority.Medium;
                    case 3:
                        return MessagePriority.High;
                    default:
                        return MessagePriority.Unknown;
                }
            }
        }

        /// <summary>
        /// True when Ack is null, or when Ack has neither an id nor an Acknowledged value. Example:
        /// Id 0 with Acknowledged null gives true; Id 12 with Acknowledged null, or Id 0 with
        /// Acknowledged false, gives false.
        /// </summary>
        [JsonIgnore]
        public bool CanAcknowledge
        {
            get
            {
                if (Ack != null)
                {
                    return !Ack.Acknowledged.HasValue && Ack.Id == 0;
                }

                return true;
            }
        }

        /// <summary>
        /// Starting with an empty AckModel means a message whose JSON has no ack still counts as
        /// acknowledgeable, and Ack is null only if the JSON sets it to null.
        /// </summary>
        public MessageModel()
        {
            Ack = new AckModel();
        }
    }
    /// <summary>
    /// Defaults ask for 10 messages with roots_only false and my_acks true. LastId and StartTime
    /// stay null unless set, and RestService serializes with nulls ignored, so they are then left
    /// out of the body.
    /// </summary>
    public class GetMessagesRequestModel
    {
        [JsonProperty("action")]
        private const string Action = "getMessages";

        [JsonProperty("start")]
        public int Start { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; } = 10;

        [JsonProperty("last_id")]
        public int? LastId { get; set; }

        [JsonProperty("roots_only")]
        public bool? RootsOnly { get; set; } = false;

        [JsonProperty("children")]
        public bool Children { get; set; }

        [JsonProperty("my_acks")]
        public bool MyAcks { get; set; } = true;

        [JsonProperty("start_time")]
        public long? StartTime { get; set; }

        /// <summary>
        /// Round-trips through StartTime: the getter yields null for a null or non-positive value,
        /// and the setter stores null for null and otherwise the TimeStampUtil.FromDateTime result
        /// cast to long.
        /// </summary>
        [JsonIgnore]
        public System.DateTime? StartTimeAsDate
        {
            get
            {
                if (StartTime == null || StartTime <= 0)
                {
                    return null;
                }

                return Util.TimeStampUtil.ToDateTime((long) StartTime);
            }
            set
            {
                if (value == null)
                {
                    StartTime = null;
                    return;
                }

                StartTime = (long) Util.TimeStampUtil.FromDateTime((System.DateTime) value);
            }
        }
    }
    /// <summary>
    /// Reply to getMessages; Messages holds the listed MessageModel objects.
    /// </summary>
    public class GetMessagesResponseModel : ResponseModel
    {
        [JsonProperty("messages")]
        public ObservableCollection<MessageModel> Messages { get; set; }
    }

	/// <summary>
	/// Body for the updateResponse action, binding id, message and acknowledged by name.
	/// </summary>
	public class AlertReplyModel
    {
		[JsonProperty("action")]
		const string Action = "updateResponse";

		public string id { get; set; }
		public string message { get; set; }
		public bool acknowledged { get; set; }
	}

	public class Attachment
    {
		/*
		 {
				"name": "d\u00e5lig_mark_64300-end.mp3",
				"id": 9443
			},
		*/

		public string name { get; set; }
		public int id { get; set; }
	}
    /// <summary>
    /// FullUserName may hold "prefix/suffix": text before the first '/' is the prefix and text
    /// after it the suffix. UserName, the Has methods and the prefix and suffix properties all
    /// derive from that one string.
    /// </summary>
    public class LoginModel
    {
        private string _userName;

        public DataTypes.AuthenticationProviderType AuthenticationProviderType { get; set; }

        
        /// <summary>
        /// With no explicit value set, falls back to FullUserName, except that a '/' without text
        /// on both sides yields "". Examples: "acme/bob" gives "acme/bob", "bob" gives "bob",
        /// "acme/" or "/bob" gives "". A lone "/" is one character long, so HasEndpoint rejects it
        /// and "/" is returned unchanged.
        /// </summary>
        public string UserName
        {
            get 
            {
                if (string.IsNullOrEmpty(_userName))
                {
                    return FullUserNameHasEndpoint() && !FullUserNameHasEndpointAndUsername() ? "" : FullUserName;
                }
                return _userName;
            }
            set { _userName = value; }
        }

        public string FullUserName { get; set; }

        /// <summary>
        /// Returns the authentication provider part of the username (SaaS Single Sign-On providers only).
        /// </summary>
        public string FullUserNamePrefix
        {
            get { return GetPrefix(FullUserName); }
        }

        /// <summary>
        /// Returns the username part of the username (SaaS Single Sign-On providers only).
        /// </summary>
        public string FullUserNameSuffix
        {
            get { return GetSuffix(FullUserName); }
        }
        public string ExternalUserName { get; set; }
        public string TwoFactorCode { get; set; }
        public System.Security.SecureString Password { get; set; }

        public bool RememberMe { get; set; }

        public string SessionKey { get; set; }

        public bool FullUserNameHasEndpoint()
        {
            return HasEndpoint(FullUserName);
        }

        public bool FullUserNameHasPrefix()
        {
            return HasPrefix(FullUserName);
        }

        public bool FullUserNameHasSuffix()
        {
            return HasSuffix(FullUserName);
        }

        /// <summary>
        /// True only with a '/' and text on both sides; the endpoint check runs first, so prefix
        /// and suffix are read only for a non-null name.
        /// </summary>
        public bool FullUserNameHasEndpointAndUsername()
        {
            return FullUserNameHasEndpoint() && !string.IsNullOrEmpty(FullUserNamePrefix) && !string.IsNullOrEmpty(FullUserNameSuffix);
        }

        int GetEndpointSeparatorIndex()
        {
            return GetEndpointSeparatorIndex(FullUserName);
        }

        /// <summary>
        /// Needs a non-empty value longer than one character that contains '/'; a null value
        /// returns false before IndexOf is reached.
        /// </summary>
        static bool HasEndpoint(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length > 1 && GetEndpointSeparatorIndex(value) >= 0;
        }

        /// <summary>
        /// Text before the first '/', or "" when there is none; "a/b/c" gives "a".
        /// </summary>
        static string GetPrefix(string value)
        {
            int separatorIndex = GetEndpointSeparatorIndex(value);
            return separatorIndex < 0 ? string.Empty : value.Substring(0, separatorIndex);
        }

        static bool HasPrefix(string value)
        {
            return HasEndpoint(value) && !string.IsNullOrEmpty(GetPrefix(value));
        }

        /// <summary>
        /// Text after the first '/', or "" when there is none or it is the last character; "a/b/c"
        /// gives "b/c" and "acme/" gives "".
        /// </summary>
        static string GetSuffix(string value)
        {
            int separatorIndex = GetEndpointSeparatorIndex(value);
            if (separatorIndex < 0) return string.Empty;
            return value.Length <= separatorIndex + 1 ? string.Empty : value.Substring(separatorIndex + 1);
        }

        static bool HasSuffix(string value)
        {
            return HasEndpoint(value) && !string.IsNullOrEmpty(GetSuffix(value));
        }

        /// <summary>
        /// Index of the first '/', or -1. IndexOf is called directly, so value must be non-null;
        /// HasEndpoint checks for null before calling this.
        /// </summary>
        static int GetEndpointSeparatorIndex(string value)
        {
            return value.IndexOf('/');
        }
    }
}
