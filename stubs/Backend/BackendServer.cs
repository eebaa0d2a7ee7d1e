// Stand-in for the alerting backend: answers the client's requests from the data file, keeping its state in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bradenix.Backend
{
    /// <summary>
    /// Serves api/action2, api/action, api/user and api/download/{id} on loopback. Requests are
    /// handled one at a time on the listener thread, so the state needs no locks.
    /// </summary>
    public class BackendServer
    {
        private const string SessionHeader = "Bradenix-Session-Key";
        private static readonly object Ok = new { status = 1 };

        private readonly Data _data;
        private readonly TextWriter _log;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Random _random = new Random();
        private readonly Dictionary<string, User> _sessions = new Dictionary<string, User>();
        private readonly Dictionary<string, User> _passwordChangeKeys = new Dictionary<string, User>();
        private readonly Dictionary<string, Tuple<User, string>> _twoFactorRequests = new Dictionary<string, Tuple<User, string>>();
        private readonly List<Message> _messages = new List<Message>();
        private int _nextAckId = 1;
        private Thread _thread;

        /// <param name="dataFilePath">The JSON file with the company, panic buttons, attachments and users.</param>
        /// <param name="port">Port on localhost and 127.0.0.1.</param>
        /// <param name="log">Gets a line per request and the issued two-factor codes.</param>
        public BackendServer(string dataFilePath, int port, TextWriter log)
        {
            _data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFilePath));
            _log = log;
            // Both names resolve to 127.0.0.1, so one loopback socket serves both prefixes.
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
            _log.WriteLine("Backend stand-in listening on " + string.Join(", ", _listener.Prefixes));
        }

        public void Stop()
        {
            _listener.Close();
            _thread?.Join();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    _log.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/');
            var get = request.HttpMethod == "GET";
            _log.WriteLine($"{request.HttpMethod} {path}");

            var body = new JObject();
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
            }

            object answer = null;
            byte[] bytes = null;
            var status = 200;
            var sessionKey = request.Headers[SessionHeader];
            if (!get && path == "api/action2")
            {
                answer = Action2(body);
            }
            else if (sessionKey == null || !_sessions.TryGetValue(sessionKey, out var user))
            {
                status = 401;
            }
            else if (get && path == "api/user")
            {
                answer = UserInfo(user);
            }
            else if (!get && path == "api/action")
            {
                answer = Action(user, body, sessionKey);
            }
            else
            {
                var attachment = get ? _data.attachments.FirstOrDefault(a => path == "api/download/" + a.id) : null;
                if (attachment == null)
                {
                    status = 404;
                }
                else
                {
                    bytes = Convert.FromBase64String(attachment.base64);
                    context.Response.ContentType = "application/octet-stream";
                }
            }

            if (answer != null)
            {
                bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json";
            }
            context.Response.StatusCode = status;
            if (bytes != null)
            {
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private static object Error(string errorCode) => new { status = 0, error_code = errorCode };

        private string NewSession(User user)
        {
            var key = Guid.NewGuid().ToString("N");
            _sessions[key] = user;
            return key;
        }

        /// <summary>
        /// The actions allowed without a session.
        /// </summary>
        private object Action2(JObject body)
        {
            switch ((string)body["action"])
            {
                case "createUserSession":
                    return CreateUserSession(body);
                case "changePassword":
                    return ChangePassword(body);
                default:
                    return Error("unknown_action");
            }
        }

        private object CreateUserSession(JObject body)
        {
            var token = (string)body["access_token"];
            var password = (string)body["password"];
            var user = token != null
                ? _data.users.FirstOrDefault(u => u.access_token == token)
                : _data.users.FirstOrDefault(u => u.username == (string)body["username"] && u.password != null && u.password == password);
            if (user == null)
            {
                return Error("invalid_credentials");
            }

            if (user.must_change_password)
            {
                var changeKey = Guid.NewGuid().ToString("N");
                _passwordChangeKeys[changeKey] = user;
                return new
                {
                    status = 4,
                    password_change_session_key = changeKey,
                    minimum_password_length = _data.minimum_password_length.ToString(),
                    minimum_password_non_alphabetical_characters = _data.minimum_password_non_alphabetical_characters.ToString()
                };
            }

            if (user.two_factor)
            {
                var requestId = (string)body["two_factor_request_id"];
                if (requestId == null)
                {
                    var code = _random.Next(100000, 1000000).ToString();
                    requestId = Guid.NewGuid().ToString("N");
                    _twoFactorRequests[requestId] = Tuple.Create(user, code);
                    _log.WriteLine($"two-factor code for {user.username}: {code}");
                    return new { status = 3, two_factor_request_id = requestId };
                }

                if (!_twoFactorRequests.TryGetValue(requestId, out var issued))
                {
                    return Error("verificationrequestnotfound");
                }
                if (issued.Item1 != user || issued.Item2 != (string)body["two_factor_code"])
                {
                    return Error("invalid_code");
                }
                _twoFactorRequests.Remove(requestId);
            }

            return new { status = 1, session_key = NewSession(user) };
        }

        private object ChangePassword(JObject body)
        {
            var key = (string)body["password_change_session_key"];
            var password = (string)body["new_password"] ?? "";
            if (key == null || !_passwordChangeKeys.TryGetValue(key, out var user))
            {
                return Error("invalid_password_change_session");
            }
            if (password == user.password)
            {
                return Error("identicaloldpassword");
            }
            // The rules that the client states: the length, a lower-case and an upper-case letter,
            // and a digit, or as many non-letters as the minimum when it is above 1.
            var nonLetters = _data.minimum_password_non_alphabetical_characters;
            if (password.Length < _data.minimum_password_length
                || !password.Any(char.IsLower) || !password.Any(char.IsUpper)
                || (nonLetters > 1 ? password.Count(c => !char.IsLetter(c)) < nonLetters : !password.Any(char.IsDigit)))
            {
                return Error("passwordtooshort");
            }

            user.password = password;
            user.must_change_password = false;
            _passwordChangeKeys.Remove(key);
            return new { status = 1, session_key = NewSession(user) };
        }

        private object UserInfo(User user)
        {
            return new
            {
                user.id,
                user.username,
                user.first_name,
                user.last_name,
                user.email,
                is_staff = false,
                message_sender = true,
                profile = new { status = "present", chat_notification_mode = "all", company = _data.company },
                panic_buttons = _data.panic_buttons.Select(b => new { b.id, b.name, b.color, b.physical_button, b.template, _data.company })
            };
        }

        /// <summary>
        /// The actions of a signed-in user.
        /// </summary>
        private object Action(User user, JObject body, string sessionKey)
        {
            switch ((string)body["action"])
            {
                case "getMessages":
                    return GetMessages(user, body);
                case "updateResponse":
                    return UpdateResponse(user, body);
                case "sendTemplate":
                    return SendTemplate(user, body);
                case "closeUserSession":
                    _sessions.Remove(sessionKey);
                    return Ok;
                default:
                    return Error("unknown_action");
            }
        }

        /// <summary>
        /// The user's sent and received messages from start_time on, or newer than last_id, newest
        /// first. Only a recipient has an ack.
        /// </summary>
        private object GetMessages(User user, JObject body)
        {
            var startTime = (long?)body["start_time"];
            var lastId = (int?)body["last_id"];
            var messages = _messages
                .Where(m => (m.Sender == user || m.Acks.ContainsKey(user.id))
                    && (startTime == null || m.SentTime >= startTime)
                    && (lastId == null || m.Id > lastId))
                .OrderByDescending(m => m.Id)
                .Skip((int?)body["start"] ?? 0)
                .Take((int?)body["count"] ?? 10)
                .Select(m => new
                {
                    id = m.Id,
                    parent_id = (int?)null,
                    root_parent_id = (int?)null,
                    alarm_level = m.Button.alarm_level,
                    sender = m.Sender.first_name + " " + m.Sender.last_name,
                    title = m.Button.template.name,
                    m.Button.template.description,
                    m.Button.template.directions,
                    encrypted = false,
                    ack = m.Acks.TryGetValue(user.id, out var ack) ? new { id = ack.Id, acknowledged = ack.Acknowledged } : null,
                    sent_time = m.SentTime,
                    attachments = _data.attachments.Where(a => a.id == m.Button.attachment).Select(a => new { a.name, a.id }),
                    video_call_url = (string)null,
                    hide_responses = false
                })
                .ToList();
            return new { status = 1, messages };
        }

        private object UpdateResponse(User user, JObject body)
        {
            var message = _messages.FirstOrDefault(m => m.Id.ToString() == (string)body["id"]);
            if (message == null || !message.Acks.TryGetValue(user.id, out var ack))
            {
                return Error("message_not_found");
            }

            ack.Acknowledged = (bool?)body["acknowledged"];
            ack.Message = (string)body["message"];
            return Ok;
        }

        /// <summary>
        /// Sends the button template's message to every other user of the company.
        /// </summary>
        private object SendTemplate(User user, JObject body)
        {
            var templateId = (long?)body["id"];
            var button = _data.panic_buttons.FirstOrDefault(b => b.template.id == templateId);
            if (button == null)
            {
                return Error("template_not_found");
            }

            var message = new Message
            {
                Id = _messages.Count + 1,
                Sender = user,
                Button = button,
                SentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            foreach (var recipient in _data.users.Where(u => u != user))
            {
                message.Acks[recipient.id] = new Ack { Id = _nextAckId++ };
            }
            _messages.Add(message);
            return new { status = 1, id = message.Id };
        }

        // The data classes' fields are filled by Json.NET.
#pragma warning disable CS0649
        private class Data
        {
            public JObject company;
            public int minimum_password_length;
            public int minimum_password_non_alphabetical_characters;
            public List<Button> panic_buttons;
            public List<AttachmentData> attachments;
            public List<User> users;
        }

        private class User
        {
            public int id;
            public string username;
            public string password;
            public string access_token;
            public string first_name;
            public string last_name;
            public string email;
            public bool two_factor;
            public bool must_change_password;
        }

        private class Button
        {
            public long id;
            public string name;
            public string color;
            public string physical_button;
            public int alarm_level;
            public int? attachment;
            public Template template;
        }

        private class Template
        {
            public long id;
            public string name;
            public string description;
            public string directions;
        }

        private class AttachmentData
        {
            public int id;
            public string name;
            public string base64;
        }

#pragma warning restore CS0649

        private class Message
        {
            public int Id;
            public User Sender;
            public Button Button;
            public long SentTime;
            public readonly Dictionary<int, Ack> Acks = new Dictionary<int, Ack>();
        }

        private class Ack
        {
            public int Id;
            public bool? Acknowledged;
            public string Message;
        }
    }
}
