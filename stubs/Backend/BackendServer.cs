// Stand-in for the game's backend server (not the real server): answers the SDK's HTTP requests from content.json and in-memory state.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace Backend.Stub
{
    /// <summary>
    /// Serves http://localhost:8080/ on a background thread, one request at a time. Users, players,
    /// stats and sessions are kept in memory for the life of the process, across Stop and Start.
    /// </summary>
    public static class BackendServer
    {
        private const string Address = "http://localhost:8080/";

        private static readonly object Gate = new object();
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static readonly List<UserRecord> Users = new List<UserRecord>();
        private static readonly List<PlayerRecord> Players = new List<PlayerRecord>();
        private static readonly List<StatRecord> Stats = new List<StatRecord>();
        private static readonly List<(string UserId, DateTime Day, int Minutes)> Sessions = new List<(string UserId, DateTime Day, int Minutes)>();
        private static readonly List<(string UserId, DateTime Day)> MaxSessions = new List<(string UserId, DateTime Day)>();
        private static readonly HashSet<string> Subscribers = new HashSet<string>();

        private static ContentData _content;
        private static HttpListener _listener;
        private static Thread _worker;

        public static void Start()
        {
            lock (Gate)
            {
                if (_listener != null)
                {
                    return;
                }
                if (_content == null)
                {
                    string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content.json"));
                    _content = JsonSerializer.Deserialize<ContentData>(text, ReadOptions);
                }
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add(Address);
                listener.Start();
                _listener = listener;
                _worker = new Thread(() => Serve(listener)) { IsBackground = true };
                _worker.Start();
            }
        }

        public static void Stop()
        {
            HttpListener listener;
            Thread worker;
            lock (Gate)
            {
                listener = _listener;
                worker = _worker;
                _listener = null;
                _worker = null;
            }
            if (listener != null)
            {
                listener.Close();
                worker.Join();
            }
        }

        // The only way a user becomes a subscriber.
        public static void MakeSubscriber(string userId)
        {
            lock (Gate)
            {
                Subscribers.Add(userId);
            }
        }

        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Waits in short steps: a wait begun just as Stop closes the listener may never be answered.
                    IAsyncResult pending = listener.BeginGetContext(null, null);
                    while (!pending.AsyncWaitHandle.WaitOne(200))
                    {
                        if (!listener.IsListening)
                        {
                            return;
                        }
                    }
                    context = listener.EndGetContext(pending);
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                Answer answer;
                try
                {
                    answer = Handle(context.Request);
                }
                catch (Exception e)
                {
                    answer = Message(400, "Bad request: " + e.Message);
                }
                try
                {
                    context.Response.StatusCode = answer.Status;
                    context.Response.ContentType = answer.ContentType;
                    context.Response.ContentLength64 = answer.Body.Length;
                    context.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                    context.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
                {
                    // The client went away; there is no one to answer.
                }
            }
        }

        private static Answer Handle(HttpListenerRequest request)
        {
            // The SDK joins its address and the action with a slash, so paths arrive as "//action".
            string path = request.Url.AbsolutePath.TrimStart('/');
            string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            JsonElement body = JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            lock (Gate)
            {
                return Route(path, body, request.QueryString);
            }
        }

        private static Answer Route(string path, JsonElement body, NameValueCollection query)
        {
            Dictionary<string, JsonElement> settings = _content.Settings;
            switch (path)
            {
                case "user/create": return CreateUser(body);
                case "user/login": return Login(body);
                case "user/updateuser": return UpdateUser(body);
                case "user/confirmTerms": return ConfirmTerms(body);
                case "user/requestReset":
                    return FindByEmail(Text(body, "email")) == null ? Message(404, "No user with this email") : Message(200, "Reset email sent");
                case "user/addplayer": return AddPlayer(body);
                case "user/updateplayer": return UpdatePlayer(body);
                case "user/device-email": return DeviceEmail(body);
                case "question": return Questions(body);
                case "stats": return SaveStats(body);
                case "stats/getstat": return GetStat(body);
                case "settings/get":
                    return Json(200, Map("sessionSettings", settings["sessionRule"], "crosspromotionSettings", InLanguage(settings["crosspromotionSettings"], Text(body, "language")), "urls", settings["urls"]));
                case "settings/getAssetsBundle": return AssetBundle(body);
                case "settings/userflows": return Screens(query, "flows", settings["userFlows"]);
                case "settings/apphomescreens": return Screens(query, "screens", settings["homeScreens"]);
                case "health": return Json(200, Map("status", "ok"));
                case "games":
                    return Json(200, _content.Games.Select(g => Map("name", g["name"], "id", g["id"], "iconLink", Address + "icon.png", "link", g["link"])).ToList());
                case "icon.png": return new Answer(200, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "icon.png")), "image/png");
                case "subscription/getSessionRule": return Json(200, settings["sessionRule"]);
                case "subscription/sessionDone": return SessionDone(body);
                case "subscription/maxSessionReached": return MaxSessionReached(body);
                case "subscription/checkFreePlays": return CheckFreePlays(body);
                case "subscription":
                case "subscription/checkSubscription":
                    // Nothing of the request is echoed: the SDK reads certain digits in this reply as a purchase.
                    return Json(200, Map("hasSubscription", Subscribers.Contains(Text(body, "userId") ?? ""), "hasProduct", false));
                default: return Message(404, "Unknown path: " + path);
            }
        }

        private static Answer CreateUser(JsonElement body)
        {
            if (FindByEmail(Text(body, "email")) != null)
            {
                return Message(400, "Email already taken");
            }
            UserRecord user = new UserRecord { Id = Guid.NewGuid().ToString("N"), Email = Text(body, "email"), Password = Text(body, "password"), Registered = true };
            user.TermsConfirmed = Flag(body, "termsConfirmed");
            Users.Add(user);
            return Json(200, Map("id", user.Id));
        }

        private static Answer Login(JsonElement body)
        {
            UserRecord user;
            if (Integer(body, "skip") == 1)
            {
                // A skipped signup sends the device id as email and password.
                string deviceId = Text(body, "email");
                user = Users.FirstOrDefault(u => !u.Registered && u.DeviceId == deviceId);
                if (user == null)
                {
                    user = new UserRecord { Id = Guid.NewGuid().ToString("N"), DeviceId = deviceId };
                    Users.Add(user);
                }
            }
            else
            {
                user = FindByEmail(Text(body, "email"));
                if (user == null || user.Password != Text(body, "password"))
                {
                    return Message(401, "Wrong email or password");
                }
            }
            List<PlayerRecord> players = Players.Where(p => p.UserId == user.Id).ToList();
            Dictionary<string, object> reply = Map("userId", user.Id, "email", user.Email ?? "", "termsConfirmed", user.TermsConfirmed,
                "userNames", players.Select(p => Map("id", p.Id, "nickname", p.Nickname, "gender", p.Gender, "grade", p.Grade, "subject", p.Subject)).ToList());
            if (players.Count > 0)
            {
                AddSubtopics(reply, SubtopicsOf(players[0].Subject, players[0].Grade), Text(body, "language"));
            }
            return Json(200, reply);
        }

        private static Answer UpdateUser(JsonElement body)
        {
            UserRecord user = Users.FirstOrDefault(u => u.Id == Text(body, "id"));
            if (user == null)
            {
                return Message(404, "No user with this id");
            }
            UserRecord owner = FindByEmail(Text(body, "email"));
            if (owner != null && owner != user)
            {
                return Message(400, "Email already taken");
            }
            // A skipped-signup user becomes registered and keeps its device id.
            user.Email = Text(body, "email");
            user.Password = Text(body, "password");
            user.TermsConfirmed = Flag(body, "termsConfirmed");
            user.Registered = true;
            return Json(200, Map("id", user.Id));
        }

        private static Answer ConfirmTerms(JsonElement body)
        {
            UserRecord user = Users.FirstOrDefault(u => u.Id == Text(body, "id"));
            if (user == null)
            {
                return Message(404, "No user with this id");
            }
            user.TermsConfirmed = Flag(body, "confirmed");
            return Json(200, Map("id", user.Id, "termsConfirmed", user.TermsConfirmed));
        }

        private static Answer AddPlayer(JsonElement body)
        {
            UserRecord user = Users.FirstOrDefault(u => u.Id == Text(body, "userId"));
            if (user == null)
            {
                return Message(404, "No user with this id");
            }
            PlayerRecord player = new PlayerRecord { Id = Guid.NewGuid().ToString("N"), UserId = user.Id };
            Players.Add(player);
            return ApplyPlayer(player, body);
        }

        private static Answer UpdatePlayer(JsonElement body)
        {
            PlayerRecord player = Players.FirstOrDefault(p => p.Id == Text(body, "playerId"));
            if (player == null)
            {
                return Message(404, "No player with this id");
            }
            return ApplyPlayer(player, body);
        }

        // Sets the player from an addplayer or updateplayer request and answers with its subtopics.
        private static Answer ApplyPlayer(PlayerRecord player, JsonElement body)
        {
            player.Nickname = Text(body, "username");
            player.Grade = Integer(body, "grade");
            player.Gender = Text(body, "gender") ?? "";
            player.Subject = Text(body, "subject");
            player.Language = Text(body, "language");
            player.DefaultSubtopicId = Text(body, "defaultSubtopicId") ?? "";
            Dictionary<string, object> reply = Map("playerId", player.Id);
            AddSubtopics(reply, SubtopicsOf(player.Subject, player.Grade), player.Language);
            return Json(200, reply);
        }

        private static Answer DeviceEmail(JsonElement body)
        {
            string deviceId = Text(body, "deviceId");
            UserRecord user = Users.FirstOrDefault(u => u.Registered && u.DeviceId != null && u.DeviceId == deviceId);
            return user == null ? Message(404, "No registered user from this device") : Json(200, Map("email", user.Email));
        }

        private static Answer Questions(JsonElement body)
        {
            string subtopicId = Text(body, "subtopicId");
            List<SubtopicData> subtopics = string.IsNullOrEmpty(subtopicId)
                ? SubtopicsOf(Text(body, "subject"), Integer(body, "grade"))
                : _content.Subtopics.Where(s => s.Id == subtopicId).ToList();
            if (subtopics.Count == 0)
            {
                return Message(404, "No subtopics for this subject, grade or id");
            }
            Dictionary<string, object> reply = new Dictionary<string, object>();
            AddSubtopics(reply, subtopics, Text(body, "language"));
            return Json(200, reply);
        }

        private static Answer SaveStats(JsonElement body)
        {
            if (body.ValueKind != JsonValueKind.Array)
            {
                return Message(400, "Expected a JSON array of stat items");
            }
            List<string> subtopicIds = new List<string>();
            foreach (JsonElement item in body.EnumerateArray())
            {
                Stats.Add(new StatRecord { PlayerId = Text(item, "playerId"), Subject = Text(item, "subject"), SubtopicId = Text(item, "subtopicId"),
                    Grade = Integer(item, "grade"), Answer = Integer(item, "answer"), Attempts = Integer(item, "attempts"),
                    Date = DateTime.UnixEpoch.AddSeconds(Number(item, "date")) });
                subtopicIds.Add(Text(item, "subtopicId"));
            }
            return Json(200, _content.Subtopics.Where(s => subtopicIds.Contains(s.Id)).Select(s => Map("id", s.Id, "qList", s.QList)).ToList());
        }

        private static Answer GetStat(JsonElement body)
        {
            PlayerRecord player = Players.FirstOrDefault(p => p.Id == Text(body, "playerId"));
            if (player == null)
            {
                return Message(404, "No player with this id");
            }
            string subject = Text(body, "subject") ?? player.Subject;
            List<StatRecord> all = Stats.Where(s => s.PlayerId == player.Id).ToList();
            List<StatRecord> stats = all.Where(s => s.Subject == subject).ToList();
            DateTime weekAgo = DateTime.UtcNow.AddDays(-7);
            // One entry per operation of the player's current grade.
            List<SubtopicData> gradeSubtopics = SubtopicsOf(subject, player.Grade);
            List<object> operations = new List<object>();
            foreach (string operation in gradeSubtopics.Select(s => s.Operation).Distinct().OrderBy(o => _content.Operations[o]))
            {
                List<SubtopicData> subtopics = gradeSubtopics.Where(s => s.Operation == operation).ToList();
                List<int> levels = subtopics.Where(s => !s.Tutorial).Select(s => s.Level).Distinct().ToList();
                int covered = levels.Count(l => subtopics.Any(s => s.Level == l && stats.Any(x => x.SubtopicId == s.Id)));
                List<object> subtopicStats = new List<object>();
                foreach (SubtopicData subtopic in subtopics.Where(s => !s.Tutorial))
                {
                    List<StatRecord> answers = stats.Where(s => s.SubtopicId == subtopic.Id).ToList();
                    if (answers.Count > 0)
                    {
                        subtopicStats.Add(Map("Id", subtopic.Id, "PlayerId", player.Id, "Grade", subtopic.Grade, "EnglishName", subtopic.Name,
                            "LocalisedName", Localise(player.Language, subtopic.Name), "AnswersCount", answers.Count,
                            "CorrectAnswersPercent", Percent(answers, s => s.Answer == 1)));
                    }
                }
                // The levels the operation has in each other grade.
                IEnumerable<SubtopicData> others = _content.Subtopics.Where(s => s.Subject == subject && s.Grade != player.Grade && s.Operation == operation && !s.Tutorial);
                List<object> ranges = others.GroupBy(s => s.Grade).OrderBy(g => g.Key)
                    .Select(g => (object)Map("FromLevel", g.Min(s => s.Level), "ToLevel", g.Max(s => s.Level), "Grade", g.Key, "Operation", operation)).ToList();
                operations.Add(Map("EnglishName", operation, "TotalLevelsCount", levels.Count, "LevelsCovered", covered,
                    "SubtopicStatistics", subtopicStats, "LevelRanges", ranges));
            }

            return Json(200, Map("Summary", Summaries(player.Id, stats), "Weekly", Summaries(player.Id, stats.Where(s => s.Date >= weekAgo).ToList()),
                "Subjects", all.Select(s => s.Subject).Distinct().ToList(), "Operations", operations));
        }

        // One summary per grade the stats are in.
        private static List<object> Summaries(string playerId, List<StatRecord> stats)
        {
            return stats.GroupBy(s => s.Grade).OrderBy(g => g.Key).Select(g => (object)Map("PlayerId", playerId, "Grade", g.Key, "AnswersCount", g.Count(),
                "CorrectAnswersPercent", Percent(g.ToList(), s => s.Answer == 1),
                "FirstAttemptPercent", Percent(g.ToList(), s => s.Answer == 1 && s.Attempts == 1))).ToList();
        }

        private static double Percent(List<StatRecord> stats, Func<StatRecord, bool> test)
        {
            return stats.Count == 0 ? 0 : 100.0 * stats.Count(test) / stats.Count;
        }

        private static Answer AssetBundle(JsonElement body)
        {
            string eventType = Text(body, "eventType");
            if (!_content.Settings["assetBundles"].EnumerateArray().Any(e => e.GetString() == eventType))
            {
                return Message(404, "Unknown event type: " + eventType);
            }
            return new Answer(200, Encoding.UTF8.GetBytes("bundle:" + eventType + ":" + Integer(body, "grade")), "application/octet-stream");
        }

        private static Answer Screens(NameValueCollection query, string key, JsonElement names)
        {
            string gameId = query["gameId"];
            return string.IsNullOrEmpty(gameId) ? Message(400, "gameId is required") : Json(200, Map("gameId", gameId, key, names));
        }

        private static Answer SessionDone(JsonElement body)
        {
            Sessions.Add((Text(body, "userId"), DateTime.UtcNow.Date, Integer(body, "duration")));
            return Json(200, Map("userId", Text(body, "userId"), "duration", Integer(body, "duration")));
        }

        private static Answer MaxSessionReached(JsonElement body)
        {
            MaxSessions.Add((Text(body, "userId"), DateTime.UtcNow.Date));
            return Json(200, Map("userId", Text(body, "userId"), "ruleId", Text(body, "ruleId")));
        }

        private static Answer CheckFreePlays(JsonElement body)
        {
            string userId = Text(body, "userId");
            DateTime today = DateTime.UtcNow.Date;
            List<string> playerIds = Players.Where(p => p.UserId == userId).Select(p => p.Id).ToList();
            bool answeredBefore = Stats.Any(s => playerIds.Contains(s.PlayerId) && s.Date < today);
            int minutes = Sessions.Where(s => s.UserId == userId && s.Day == today).Sum(s => s.Minutes);
            bool maxReached = MaxSessions.Any(s => s.UserId == userId && s.Day == today);
            // The session rule's duration is the daily limit in minutes.
            int limit = _content.Settings["sessionRule"].GetProperty("duration").GetInt32();
            return Json(200, Map("today", Map("1", answeredBefore ? 1 : 0, "2", minutes >= limit ? 1 : 0, "3", maxReached ? 1 : 0,
                "remainingMins", Math.Max(0, limit - minutes))));
        }

        private static List<SubtopicData> SubtopicsOf(string subject, int grade)
        {
            return _content.Subtopics.Where(s => s.Subject == subject && s.Grade == grade).ToList();
        }

        // Puts the subtopics, and the names map of their subtopic and operation names, in the language into the reply.
        private static void AddSubtopics(Dictionary<string, object> reply, List<SubtopicData> subtopics, string language)
        {
            List<object> list = new List<object>();
            Dictionary<string, string> names = new Dictionary<string, string>();
            foreach (SubtopicData s in subtopics)
            {
                List<string> templateIds = s.QList.Select(q => q.GetProperty("templateId").GetString()).ToList();
                list.Add(Map("id", s.Id, "level", s.Level, "tutorial", s.Tutorial, "tutorialId", s.TutorialId ?? "",
                    "subtopic", Map("englishName", s.Name, "localisedName", Localise(language, s.Name), "stOrder", s.StOrder),
                    "operation", Map("englishName", s.Operation, "localisedName", Localise(language, s.Operation), "stOrder", _content.Operations[s.Operation]),
                    "templates", _content.Templates.Where(t => templateIds.Contains(t.GetProperty("id").GetString())).ToList(),
                    "qList", s.QList));
                names[s.Name] = Localise(language, s.Name);
                names[s.Operation] = Localise(language, s.Operation);
            }
            reply["subtopics"] = list;
            reply["subtopicNames"] = names;
        }

        // The name in the two-letter language; English for an unknown language.
        private static string Localise(string language, string englishName)
        {
            if (language != null && _content.Names.TryGetValue(language.ToLowerInvariant(), out Dictionary<string, string> names) &&
                names.TryGetValue(englishName, out string localised))
            {
                return localised;
            }
            return englishName;
        }

        // The entry of the two-letter language; English for an unknown language.
        private static JsonElement InLanguage(JsonElement byLanguage, string language)
        {
            return byLanguage.TryGetProperty(language ?? "", out JsonElement entry) ? entry : byLanguage.GetProperty("en");
        }

        private static UserRecord FindByEmail(string email)
        {
            return Users.FirstOrDefault(u => u.Email != null && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        // A member of a JSON object as text: strings as they are, numbers and bools as written; null when missing.
        private static string Text(JsonElement body, string name)
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }

        // A member as a number, whether sent as 3, 3.5, "2" or a bool; 0 when missing.
        private static double Number(JsonElement body, string name)
        {
            string text = Text(body, name);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : text == "true" ? 1 : 0;
        }

        private static int Integer(JsonElement body, string name)
        {
            return (int)Math.Round(Number(body, name));
        }

        private static int Flag(JsonElement body, string name)
        {
            return Number(body, name) != 0 ? 1 : 0;
        }

        private static Dictionary<string, object> Map(params object[] pairs)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                map[(string)pairs[i]] = pairs[i + 1];
            }
            return map;
        }

        private static Answer Json(int status, object value)
        {
            return new Answer(status, JsonSerializer.SerializeToUtf8Bytes(value, WriteOptions), "application/json; charset=utf-8");
        }

        private static Answer Message(int status, string text)
        {
            return Json(status, Map("message", text));
        }

        private sealed record Answer(int Status, byte[] Body, string ContentType);

        private class UserRecord
        {
            public string Id, Email, Password;
            public int TermsConfirmed;
            // The device a skipped-signup user was made on; kept when it registers.
            public string DeviceId;
            public bool Registered;
        }

        private class PlayerRecord
        {
            public string Id, UserId, Nickname, Gender, Subject, Language, DefaultSubtopicId;
            public int Grade;
        }

        private class StatRecord
        {
            public string PlayerId, Subject, SubtopicId;
            public int Grade, Answer, Attempts;
            public DateTime Date;
        }

        private class ContentData
        {
            public Dictionary<string, int> Operations { get; set; }
            // Per two-letter language, the localised name of each English name.
            public Dictionary<string, Dictionary<string, string>> Names { get; set; }
            public List<JsonElement> Templates { get; set; }
            public List<SubtopicData> Subtopics { get; set; }
            public Dictionary<string, JsonElement> Settings { get; set; }
            public List<Dictionary<string, string>> Games { get; set; }
        }

        private class SubtopicData
        {
            public string Id { get; set; }
            public string Subject { get; set; }
            public int Grade { get; set; }
            public string Operation { get; set; }
            public int Level { get; set; }
            public string Name { get; set; }
            public int StOrder { get; set; }
            public bool Tutorial { get; set; }
            public string TutorialId { get; set; }
            public List<JsonElement> QList { get; set; }
        }
    }
}
