// Stand-in for the BELVILIX API portal and its PPT service, so that the desktop assistant can be tried
// and tested on a machine that cannot reach them. It is not the portal: it serves, on 127.0.0.1, the
// endpoints that BelvilixApiClient calls, doing their work on state held in memory and loaded from a
// JSON data file (portal-data.json). Given a state file, it keeps there what a portal keeps between
// starts (users, API tokens, access tokens) and loads them from it when it exists. Quota cards are sold
// in the shop, so it starts with none and only a test's own in-process call (AddCard) adds one. The PPT
// service leases licensed packages, so its stand-in always refuses.
// It reads HTTP itself: Mono's HttpListener answers a POST without a Content-Length with 411 before the
// stand-in sees it, and that is how Mono's client sends a POST without a body.
//   mono PortalStandIn.exe <port> <data file> [<state file>]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace RenroRel.Stubs
{
    public sealed class PortalStandIn : IDisposable
    {
        private sealed class User
        {
            internal int Id;
            internal string Username, Email, Password, Group;
            internal long Quota, UsedQuota, RequestCount;
            internal bool Require2fa;
        }

        private sealed class Token
        {
            internal int Id, UserId, Status;
            internal string Name, Group, Key;
        }

        private sealed class Request
        {
            internal string Method, Path, Body = "";
            internal NameValueCollection Query;
            internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal string SetCookie;

            internal string Header(string name)
            {
                string value;
                return Headers.TryGetValue(name, out value) ? value : null;
            }
        }

        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly TcpListener listener;
        private readonly TextWriter log;
        private readonly Random random = new Random();
        private readonly Dictionary<string, object> data;
        private readonly List<User> users = new List<User>();
        private readonly List<Token> tokens = new List<Token>();
        private readonly Dictionary<string, int> sessions = new Dictionary<string, int>();
        private readonly Dictionary<string, int> accessTokens = new Dictionary<string, int>();
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> cards = new Dictionary<string, long>();
        private readonly string stateFile;
        private string savedState;

        /// <summary>Port 0 takes a free one; Url tells which. Without a state file, all is kept in memory.</summary>
        public PortalStandIn(int port, string dataFile, TextWriter log, string stateFile = null)
        {
            this.log = log;
            this.stateFile = stateFile;
            data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(dataFile, Encoding.UTF8));
            Dictionary<string, object> state = stateFile != null && File.Exists(stateFile)
                ? (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(stateFile, Encoding.UTF8))
                : data;
            foreach (Dictionary<string, object> item in List(state, "users"))
            {
                users.Add(new User {
                    Id = (int)Number(item, "id"), Username = Text(item, "username"), Email = Text(item, "email"),
                    Password = Text(item, "password"), Group = Text(item, "group"), Quota = (long)Number(item, "quota"),
                    UsedQuota = (long)Number(item, "used_quota"), RequestCount = (long)Number(item, "request_count"),
                    Require2fa = item.ContainsKey("require_2fa") && (bool)item["require_2fa"]
                });
            }
            foreach (Dictionary<string, object> item in List(state, "tokens"))
            {
                tokens.Add(new Token {
                    Id = (int)Number(item, "id"), UserId = (int)Number(item, "user_id"), Status = (int)Number(item, "status"),
                    Name = Text(item, "name"), Group = Text(item, "group"), Key = Text(item, "key")
                });
            }
            foreach (KeyValuePair<string, object> pair in List(state, "access_tokens"))
            {
                accessTokens[pair.Key] = Convert.ToInt32(pair.Value, CultureInfo.InvariantCulture);
            }
            savedState = stateFile == null ? null : State();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public static void Main(string[] args)
        {
            using (var standIn = new PortalStandIn(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], Console.Out,
                args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("BELVILIX API stand-in listening on " + standIn.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Adds an unused quota card: for a test's own call, never reachable over HTTP.</summary>
        public void AddCard(string key, long quota)
        {
            lock (cards)
            {
                cards[key] = quota;
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient connection;
                try { connection = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (connection)
                using (NetworkStream stream = connection.GetStream())
                {
                    int status = 200;
                    Dictionary<string, object> answer;
                    Request request = new Request();
                    try
                    {
                        Read(stream, request);
                        lock (cards)
                        {
                            answer = Handle(request, ref status);
                            SaveState();
                        }
                    }
                    catch (Exception ex)
                    {
                        status = 500;
                        answer = Fail(ex.Message);
                    }
                    byte[] body = Encoding.UTF8.GetBytes(json.Serialize(answer));
                    string head = "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + " " + (status == 200 ? "OK" : "Error")
                        + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture)
                        + (request.SetCookie == null ? "" : "\r\nSet-Cookie: " + request.SetCookie) + "\r\nConnection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    try
                    {
                        stream.Write(headBytes, 0, headBytes.Length);
                        stream.Write(body, 0, body.Length);
                    }
                    catch (IOException)
                    {
                        // The caller went away without waiting for the answer.
                    }
                }
            }
        }

        /// <summary>Writes users, API tokens and access tokens to the state file when they changed.</summary>
        private void SaveState()
        {
            string state = stateFile == null ? null : State();
            if (state != savedState)
            {
                File.WriteAllText(stateFile, state, Encoding.UTF8);
                savedState = state;
            }
        }

        private string State()
        {
            return json.Serialize(new Dictionary<string, object> {
                { "users", users.Select(u => new Dictionary<string, object> {
                    { "id", u.Id }, { "username", u.Username }, { "email", u.Email }, { "password", u.Password },
                    { "group", u.Group }, { "quota", u.Quota }, { "used_quota", u.UsedQuota },
                    { "request_count", u.RequestCount }, { "require_2fa", u.Require2fa }
                }).ToArray() },
                { "tokens", tokens.Select(t => new Dictionary<string, object> {
                    { "id", t.Id }, { "user_id", t.UserId }, { "status", t.Status }, { "name", t.Name },
                    { "group", t.Group }, { "key", t.Key }
                }).ToArray() },
                { "access_tokens", accessTokens }
            });
        }

        private static void Read(Stream stream, Request request)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int next = stream.ReadByte();
                if (next < 0) throw new IOException("连接已断开。");
                head.Append((char)next);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] start = lines[0].Split(' ');
            string[] target = start[1].Split(new[] { '?' }, 2);
            request.Method = start[0];
            request.Path = target[0];
            request.Query = HttpUtility.ParseQueryString(target.Length > 1 ? target[1] : "");
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            int length = int.Parse(request.Header("Content-Length") ?? "0", CultureInfo.InvariantCulture);
            byte[] body = new byte[length];
            for (int read = 0; read < length; )
            {
                int count = stream.Read(body, read, length - read);
                if (count <= 0) throw new IOException("连接已断开。");
                read += count;
            }
            request.Body = Encoding.UTF8.GetString(body);
        }

        private Dictionary<string, object> Handle(Request request, ref int status)
        {
            string route = request.Method + " " + request.Path;
            Dictionary<string, object> body = (request.Body == "" ? null : json.DeserializeObject(request.Body) as Dictionary<string, object>)
                ?? new Dictionary<string, object>();
            switch (route)
            {
                case "GET /api/status":
                    return Ok(new Dictionary<string, object> { { "quota_per_unit", data["quota_per_unit"] } });
                case "GET /api/verification":
                    return SendCode(request.Query["email"] ?? "");
                case "POST /api/user/register":
                    return Register(body);
                case "POST /api/user/login":
                    return Login(body, request);
                case "GET /api/pricing":
                    Dictionary<string, object> pricing = Ok(data["models"]);
                    pricing["group_ratio"] = data["group_ratio"];
                    pricing["auto_groups"] = data["auto_groups"];
                    return pricing;
                case "POST /v1/ppt/lease":
                case "POST /v1/ppt/complete":
                    status = 403;
                    return Fail("PPT 服务未授权此设备，无法发放制作包。");
            }

            User user = Authenticate(request, route == "GET /api/user/token");
            if (user == null)
            {
                status = 401;
                return Fail("无权进行此操作，访问令牌无效或已过期。");
            }
            Match keyRoute = Regex.Match(route, "^POST /api/token/([0-9]+)/key$");
            if (keyRoute.Success)
            {
                Token token = tokens.FirstOrDefault(t => t.UserId == user.Id && t.Id == int.Parse(keyRoute.Groups[1].Value, CultureInfo.InvariantCulture));
                return token == null ? Fail("令牌不存在。") : Ok(new Dictionary<string, object> { { "key", token.Key } });
            }
            switch (route)
            {
                case "GET /api/user/token":
                    string accessToken = RandomText(32);
                    accessTokens[accessToken] = user.Id;
                    return Ok(accessToken);
                case "GET /api/user/self":
                    return Ok(new Dictionary<string, object> {
                        { "id", user.Id }, { "username", user.Username }, { "email", user.Email }, { "group", user.Group },
                        { "quota", user.Quota }, { "used_quota", user.UsedQuota }, { "request_count", user.RequestCount }
                    });
                case "GET /api/user/self/groups":
                    return Ok(UsableGroups(user));
                case "GET /api/token/search":
                    return SearchTokens(user, request.Query);
                case "POST /api/token/":
                    tokens.Add(new Token {
                        Id = tokens.Count + 1, UserId = user.Id, Status = 1, Name = Text(body, "name"),
                        Group = Text(body, "group"), Key = RandomText(48)
                    });
                    return Ok("");
                case "POST /api/user/topup":
                    return Redeem(user, Text(body, "key"));
            }
            status = 404;
            return Fail("接口不存在：" + route);
        }

        private Dictionary<string, object> SendCode(string email)
        {
            if (!Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$"))
            {
                return Fail("邮箱地址格式不正确。");
            }
            string code = random.Next(0, 1000000).ToString("000000", CultureInfo.InvariantCulture);
            codes[email] = code;
            log.WriteLine("verification code for " + email + ": " + code);
            log.Flush();
            return Ok("");
        }

        private Dictionary<string, object> Register(Dictionary<string, object> body)
        {
            string username = Text(body, "username"), email = Text(body, "email"), password = Text(body, "password");
            string code;
            if (!codes.TryGetValue(email, out code) || code != Text(body, "verification_code"))
            {
                return Fail("验证码错误或已过期。");
            }
            if (username == "" || password == "")
            {
                return Fail("用户名和密码不能为空。");
            }
            if (users.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
            {
                return Fail("用户名或邮箱已被占用。");
            }
            codes.Remove(email);
            users.Add(new User {
                Id = users.Max(u => u.Id) + 1, Username = username, Email = email, Password = password,
                Group = Text(data, "default_group")
            });
            return Ok("");
        }

        private Dictionary<string, object> Login(Dictionary<string, object> body, Request request)
        {
            string account = Text(body, "username");
            User user = users.FirstOrDefault(u => (u.Username == account
                || string.Equals(u.Email, account, StringComparison.OrdinalIgnoreCase)) && u.Password == Text(body, "password"));
            if (user == null)
            {
                return Fail("用户名或密码错误。");
            }
            if (!user.Require2fa)
            {
                string session = RandomText(32);
                sessions[session] = user.Id;
                request.SetCookie = "session=" + session + "; Path=/; HttpOnly";
            }
            return Ok(new Dictionary<string, object> {
                { "id", user.Id }, { "username", user.Username }, { "require_2fa", user.Require2fa }
            });
        }

        /// <summary>
        /// The caller named in New-Api-User, when the access token (or, where none is sent and the
        /// route allows it, the session cookie) belongs to that user.
        /// </summary>
        private User Authenticate(Request request, bool sessionAllowed)
        {
            int owner = 0;
            string accessToken = request.Header("Authorization");
            Match session = Regex.Match(request.Header("Cookie") ?? "", "(?:^|;\\s*)session=([^;]+)");
            bool known = !string.IsNullOrEmpty(accessToken)
                ? accessTokens.TryGetValue(accessToken, out owner)
                : session.Success && sessions.TryGetValue(session.Groups[1].Value, out owner);
            if (!known || (string.IsNullOrEmpty(accessToken) && !sessionAllowed)
                || request.Header("New-Api-User") != owner.ToString(CultureInfo.InvariantCulture))
            {
                return null;
            }
            return users.First(u => u.Id == owner);
        }

        private Dictionary<string, object> UsableGroups(User user)
        {
            var ratios = (Dictionary<string, object>)data["group_ratio"];
            var groups = new Dictionary<string, object>();
            foreach (object name in new object[] { user.Group }.Concat(List(data, "usable_groups")))
            {
                if (ratios.ContainsKey((string)name))
                {
                    groups[(string)name] = new Dictionary<string, object> { { "ratio", ratios[(string)name] }, { "desc", name } };
                }
            }
            return groups;
        }

        private Dictionary<string, object> SearchTokens(User user, NameValueCollection query)
        {
            int page = Math.Max(1, int.Parse(query["p"] ?? "1", CultureInfo.InvariantCulture));
            int size = Math.Max(1, int.Parse(query["size"] ?? "10", CultureInfo.InvariantCulture));
            List<Token> found = tokens.Where(t => t.UserId == user.Id && t.Name.Contains(query["keyword"] ?? "")).ToList();
            return Ok(new Dictionary<string, object> {
                { "items", found.Skip((page - 1) * size).Take(size).Select(t => new Dictionary<string, object> {
                    { "id", t.Id }, { "status", t.Status }, { "name", t.Name }, { "group", t.Group }
                }).ToArray() },
                { "total", found.Count }, { "page", page }, { "page_size", size }
            });
        }

        private Dictionary<string, object> Redeem(User user, string key)
        {
            long quota;
            if (!cards.TryGetValue(key, out quota))
            {
                return Fail("无效的充值码。");
            }
            if (quota < 0)
            {
                return Fail("该充值码已被使用。");
            }
            cards[key] = -1;
            user.Quota += quota;
            return Ok(quota);
        }

        private static Dictionary<string, object> Ok(object value)
        {
            return new Dictionary<string, object> { { "success", true }, { "message", "" }, { "data", value } };
        }

        private static Dictionary<string, object> Fail(string message)
        {
            return new Dictionary<string, object> { { "success", false }, { "message", message }, { "data", null } };
        }

        private string RandomText(int length)
        {
            const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var text = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                text.Append(letters[random.Next(letters.Length)]);
            }
            return text.ToString();
        }

        private static IEnumerable<object> List(Dictionary<string, object> item, string key)
        {
            object value;
            return item.TryGetValue(key, out value) && value is IEnumerable ? ((IEnumerable)value).Cast<object>() : new object[0];
        }

        private static string Text(Dictionary<string, object> item, string key)
        {
            object value;
            return item.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        private static double Number(Dictionary<string, object> item, string key)
        {
            object value;
            return item.TryGetValue(key, out value) && value != null ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0.0;
        }
    }
}
