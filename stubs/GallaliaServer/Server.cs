// Stand-in for the mail server that the libraries talk to: login (Core.*), the forced conf
// (OutlookSync.ConfGet), the contact API (Contact.*, entry_cache) and the calendar API under
// /cgi-bin/cal/calsrv. It keeps users, calendars, events, address books, folders and contacts in
// memory, seeded from a JSON file, and changes them as the calls say. Replies are UTF-8 JSON.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace GallaliaServer
{
    public class Server
    {
        private const int ErrPassword = 65538, ErrSession = 65537, ErrParam = 3, ErrNotFound = 4, ErrPermission = 5;
        private static readonly string[] ContactStrings = { "nick", "name", "lname", "gender", "birth", "memo", "occupation", "orgname", "dept", "title" };
        private static readonly string[] ContactLists = { "email", "tel", "url", "im", "custom" };

        private readonly object gate = new object();
        private readonly JObject seed;
        private readonly Dictionary<string, JObject> sessions = new Dictionary<string, JObject>();
        private readonly List<JObject> calendars = new List<JObject>();
        private readonly List<JObject> books = new List<JObject>();
        private int nextId = 1000;
        private HttpListener listener;

        public Server(string seedJson)
        {
            seed = JObject.Parse(seedJson);
            foreach (JObject calendar in Array("calendars"))
            {
                calendars.Add(calendar);
                foreach (JObject ev in (JArray)calendar["events"] ?? new JArray())
                {
                    ev["calendar_id"] = calendar["id"];
                    ev["feeds"] = calendar["feeds"];
                    if (ev["last_mod"] == null)
                        ev["last_mod"] = Now();
                }
            }
            foreach (JObject book in Array("address_books"))
            {
                books.Add(book);
                foreach (JObject entry in Entries(book).Where(e => e["contact"] != null))
                {
                    entry["contact"]["contact_id"] = entry["id"];
                    entry["contact"]["parent_id"] = entry["parent_id"];
                    entry["contact"]["mtime"] = entry["mtime"];
                }
            }
        }

        /// <summary>The calls that tried to change state, refused ones included, in order; a test may read it.</summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>A calendar's events as stored, for a test to change as another client would.</summary>
        public JArray Events(string feed, string calendarId)
        {
            lock (gate)
                return (JArray)calendars.First(c => (string)c["feeds"] == feed && (string)c["id"] == calendarId)["events"];
        }

        /// <summary>An address book's entries as stored, for a test to change as another client would.</summary>
        public JArray BookEntries(string adbId)
        {
            lock (gate)
                return (JArray)Book(adbId)["entries"];
        }

        public void Start(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    // Raw UTF-8 in a form value is percent-encoded first, as Mono's form parser
                    // reads only ASCII.
                    string body = Regex.Replace(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(), "[^\\x00-\\x7F]+", m => Uri.EscapeDataString(m.Value));
                    string reply;
                    lock (gate)
                        reply = Handle(context.Request, body).ToString(Newtonsoft.Json.Formatting.None);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private JToken Handle(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath;
            Cookie cookie = request.Cookies["key"];
            if (path == "/cgi-bin/cgi_api")
            {
                if (body.StartsWith("API_BATCH=1"))
                    return new JArray(SplitBatch(body).Select(call => Api(call, request.Url.Host, cookie)));
                return Api(HttpUtility.ParseQueryString(body), request.Url.Host, cookie);
            }
            NameValueCollection query = request.QueryString;
            JObject user = User(cookie?.Value);
            if (path == "/cgi-bin/entry_cache")
            {
                if (user == null)
                    return Status(ErrSession);
                JObject book = Book(query["abid"]);
                if (book == null)
                    return Status(ErrNotFound);
                if (query["list"] == "1")
                    return Status(0, EntryList(book, false));
                return new JArray(Entries(book).Where(e => (string)e["type"] == "contact").Select(e => Status(0, e["contact"])));
            }
            if (path.StartsWith("/cgi-bin/cal/calsrv/"))
            {
                if (user == null)
                    return Cal(ErrSession);
                return Calendar(request.HttpMethod, path.Substring("/cgi-bin/cal/calsrv".Length), HttpUtility.ParseQueryString(body), user);
            }
            return Status(ErrNotFound);
        }

        // ---- cgi_api ----

        private JObject Api(NameValueCollection form, string host, Cookie cookie)
        {
            string name = form["API_NAME"];
            switch (name)
            {
                case "Core.HomeServiceGet":
                    return Status(0, host);
                case "Core.Login":
                    return Login(form);
            }
            JObject user = User(form["API_SESSION"] ?? cookie?.Value);
            if (user == null)
                return Status(ErrSession);
            if (name == "OutlookSync.ConfGet")
                return Status(0, seed["conf"] ?? new JObject());
            if (name == "Contact.AddressBookListGet")
                return Status(0, new JArray(books.Select(b => new JObject { ["adb_id"] = b["adb_id"], ["adb_type"] = b["adb_type"], ["adb_name"] = b["adb_name"], ["adb_perm"] = b["adb_perm"] })));
            if (name == null || !name.StartsWith("Contact."))
                return Status(ErrParam);

            string adbId = form["adb_id"];
            JObject book = Book(adbId == (string)user["email"] ? "" : adbId);
            if (book == null)
                return Status(ErrNotFound);
            if (name == "Contact.AddressBookEntryListGet")
                return Status(0, EntryList(book, form["entry_type"] == "directory"));
            if (name == "Contact.ContactFolderGet")
            {
                JObject dir = Entry(book, form["folder_id"], "directory");
                if (dir == null)
                    return Status(ErrNotFound);
                return Status(0, new JObject
                {
                    ["folder_id"] = dir["id"], ["parent_id"] = dir["parent_id"], ["folder_name"] = dir["nickname"],
                    ["adb_name"] = book["adb_name"], ["adb_path"] = Path(book, dir)
                });
            }
            if (name == "Contact.ContactGet")
            {
                JObject contact = Entry(book, form["contact_id"], "contact");
                return contact == null ? Status(ErrNotFound) : Status(0, contact["contact"]);
            }
            Calls.Add(name);
            if ((int?)book["adb_perm"] != 1)
                return Status(ErrPermission);
            switch (name)
            {
                case "Contact.ContactFolderAdd":
                    if (Entry(book, form["parent_id"], "directory") == null)
                        return Status(ErrNotFound);
                    var folder = new JObject { ["type"] = "directory", ["id"] = "D" + nextId++, ["parent_id"] = form["parent_id"], ["nickname"] = form["nick"], ["mtime"] = Now() };
                    ((JArray)book["entries"]).Add(folder);
                    return Status(0, folder["id"]);
                case "Contact.ContactFolderModify":
                {
                    JObject dir = Entry(book, form["folder_id"], "directory");
                    if (dir == null)
                        return Status(ErrNotFound);
                    dir["nickname"] = form["nick"];
                    Touch(dir);
                    return Status(0);
                }
                case "Contact.ContactFolderDelete":
                {
                    JObject dir = Entry(book, form["folder_id"], "directory");
                    if (dir == null || (string)dir["parent_id"] == "")
                        return Status(ErrNotFound);
                    RemoveTree(book, dir);
                    return Status(0);
                }
                case "Contact.ContactAdd":
                {
                    if (Entry(book, form["parent_id"], "directory") == null)
                        return Status(ErrNotFound);
                    string id = "C" + nextId++;
                    var entry = new JObject { ["type"] = "contact", ["id"] = id, ["parent_id"] = form["parent_id"] };
                    SetContact(entry, form);
                    ((JArray)book["entries"]).Add(entry);
                    return Status(0, id);
                }
                case "Contact.ContactModify":
                {
                    JObject entry = Entry(book, form["contact_id"], "contact");
                    if (entry == null)
                        return Status(ErrNotFound);
                    SetContact(entry, form);
                    return Status(0);
                }
                case "Contact.ContactDelete":
                {
                    JObject entry = Entry(book, form["contact_id"], "contact");
                    if (entry == null)
                        return Status(ErrNotFound);
                    entry.Remove();
                    return Status(0);
                }
                case "Contact.EntryMove":
                {
                    JObject entry = Entry(book, form["entry_id"], null);
                    JObject parent = Entry(book, form["parent_id"], "directory");
                    if (entry == null || parent == null)
                        return Status(ErrNotFound);
                    entry["parent_id"] = parent["id"];
                    Touch(entry);
                    if (entry["contact"] != null)
                        entry["contact"]["parent_id"] = parent["id"];
                    return Status(0);
                }
            }
            return Status(ErrParam);
        }

        private JObject Login(NameValueCollection form)
        {
            string userId = form["user_id"];
            JObject user = Array("users").Cast<JObject>().FirstOrDefault(u => (string)u["email"] == userId || (string)u["employee_id"] == userId);
            if (user == null || (string)user["password"] != form["password"])
                return Status(ErrPassword);
            string key = Guid.NewGuid().ToString("N");
            sessions[key] = user;
            if (form["vers"] != "2")
                return Status(0, key);
            string token = form["CLIENT_TOKEN"];
            if (string.IsNullOrEmpty(token) || token != (string)user["client_token"])
                user["client_token"] = token = Guid.NewGuid().ToString("N");
            return Status(0, new JObject { ["key"] = key, ["client_token"] = token });
        }

        private static IEnumerable<NameValueCollection> SplitBatch(string body)
        {
            NameValueCollection call = null;
            foreach (string pair in body.Split('&').Skip(1))
            {
                int eq = pair.IndexOf('=');
                string key = HttpUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? "" : HttpUtility.UrlDecode(pair.Substring(eq + 1));
                if (key == "API_NAME")
                {
                    if (call != null)
                        yield return call;
                    call = new NameValueCollection();
                }
                call?.Add(key, value);
            }
            if (call != null)
                yield return call;
        }

        /// <summary>The root directory first, then every folder before its contents.</summary>
        private JArray EntryList(JObject book, bool directoriesOnly)
        {
            var list = new JArray();
            JObject root = Entries(book).First(e => (string)e["parent_id"] == "");
            Walk(book, root, list, directoriesOnly);
            return list;
        }

        private void Walk(JObject book, JObject dir, JArray list, bool directoriesOnly)
        {
            list.Add(ListEntry(book, dir));
            List<JObject> children = Entries(book).Where(e => (string)e["parent_id"] == (string)dir["id"]).ToList();
            foreach (JObject sub in children.Where(e => (string)e["type"] == "directory"))
                Walk(book, sub, list, directoriesOnly);
            if (!directoriesOnly)
                foreach (JObject contact in children.Where(e => (string)e["type"] != "directory"))
                    list.Add(ListEntry(book, contact));
        }

        private static JObject ListEntry(JObject book, JObject entry)
        {
            JToken contact = entry["contact"];
            return new JObject
            {
                ["entry_id"] = entry["id"], ["mtime"] = entry["mtime"] ?? 0, ["type"] = entry["type"], ["adb_id"] = book["adb_id"],
                ["nickname"] = contact != null ? (string)contact["nick"] ?? (string)contact["name"] : entry["nickname"],
                ["parent_id"] = entry["parent_id"]
            };
        }

        private string Path(JObject book, JObject dir)
        {
            var parts = new List<string>();
            for (JObject d = dir; d != null && (string)d["parent_id"] != ""; d = Entry(book, (string)d["parent_id"], "directory"))
                parts.Insert(0, (string)d["nickname"]);
            return "/" + string.Join("/", parts);
        }

        private void RemoveTree(JObject book, JObject dir)
        {
            foreach (JObject child in Entries(book).Where(e => (string)e["parent_id"] == (string)dir["id"]).ToList())
            {
                if ((string)child["type"] == "directory")
                    RemoveTree(book, child);
                else
                    child.Remove();
            }
            dir.Remove();
        }

        /// <summary>Reads a contact back from the indexed form parameters of the converter.</summary>
        private void SetContact(JObject entry, NameValueCollection form)
        {
            var contact = new JObject { ["contact_id"] = entry["id"], ["parent_id"] = entry["parent_id"] };
            foreach (string field in ContactStrings)
                if (form[field] != null)
                    contact[field] = form[field];
            foreach (string list in ContactLists.Concat(new[] { "address" }))
            {
                var indices = form.AllKeys.Select(k => Regex.Match(k ?? "", "^(" + (list == "address" ? "address|city|country|prefecture|zip" : list) + ")_(\\d+)(_property_type|_custom_type)?$"))
                    .Where(m => m.Success).Select(m => int.Parse(m.Groups[2].Value)).Distinct().OrderBy(i => i);
                var items = new JArray();
                foreach (int i in indices)
                {
                    JToken value = list != "address" ? (JToken)form[list + "_" + i] : new JObject
                    {
                        ["address"] = form["address_" + i], ["city"] = form["city_" + i], ["country"] = form["country_" + i],
                        ["prefecture"] = form["prefecture_" + i], ["zip"] = form["zip_" + i]
                    };
                    items.Add(new JObject
                    {
                        ["is_pref"] = form[list + "_pref_index"] == i.ToString() ? 1 : 0,
                        ["property_type"] = form[list + "_" + i + "_property_type"],
                        ["custom_type"] = form[list + "_" + i + "_custom_type"],
                        ["value"] = value
                    });
                }
                contact[list] = items;
            }
            entry["contact"] = contact;
            Touch(entry);
        }

        // ---- calendar API ----

        private JObject Calendar(string method, string path, NameValueCollection form, JObject user)
        {
            if (method == "GET" && path == "/api/default/preference")
                return Cal(0, "preference", seed["preference"] ?? new JObject());
            if (method == "GET" && path == "/api/default/system/getSystemConfig")
                return Cal(0, "config", seed["system_config"] ?? new JObject());
            Match m = Regex.Match(path, "^/feeds/default/([a-z]+)/(?:([^/]+)(?:/events/(?:([0-9]+))?)?)?$");
            if (!m.Success)
                return Cal(ErrNotFound);
            string feed = m.Groups[1].Value;
            if (!m.Groups[2].Success)
                return Cal(0, "calendars", new JArray(calendars.Where(c => (string)c["feeds"] == feed).Select(c => CalendarReply(c))));
            JObject calendar = calendars.FirstOrDefault(c => (string)c["feeds"] == feed && (string)c["id"] == m.Groups[2].Value);
            if (calendar == null)
                return Cal(ErrNotFound);
            var events = (JArray)(calendar["events"] ?? (calendar["events"] = new JArray()));
            bool eventsPath = path.Contains("/events/");
            if (method == "GET" && eventsPath && !m.Groups[3].Success)
                return Cal(0, "events", events);
            Calls.Add(method + " " + path);
            int perm = (int?)calendar["perm"] ?? 0;
            if (perm == 0)
                return Cal(ErrPermission, null, null, "permission denied");
            if (!eventsPath && method == "PUT")
            {
                calendar["display_name"] = form["display_name"];
                calendar["mod_time"] = Math.Max(Now(), ((int?)calendar["mod_time"] ?? 0) + 1);
                return Cal(0, "calendar", CalendarReply(calendar));
            }
            if (method == "POST" && !m.Groups[3].Success)
            {
                var ev = new JObject { ["id"] = nextId++, ["calendar_id"] = calendar["id"], ["feeds"] = feed, ["creator"] = user["email"], ["created"] = Now() };
                if (!SetEvent(ev, form, user))
                    return Cal(ErrParam);
                events.Add(ev);
                return Cal(0, "event", EventBase(ev));
            }
            JObject target = events.Cast<JObject>().FirstOrDefault(e => (string)e["id"] == m.Groups[3].Value);
            if (target == null)
                return Cal(ErrNotFound);
            if (perm == 1 && (string)target["creator"] != (string)user["email"])
                return Cal(ErrPermission, null, null, "permission denied");
            if (method == "PUT")
                return SetEvent(target, form, user) ? Cal(0, "event", EventBase(target)) : Cal(ErrParam);
            if (method == "DELETE")
            {
                target.Remove();
                return Cal(0);
            }
            return Cal(ErrParam);
        }

        private static JObject CalendarReply(JObject calendar)
        {
            var reply = (JObject)calendar.DeepClone();
            reply.Remove("events");
            return reply;
        }

        private static JObject EventBase(JObject ev)
        {
            return new JObject { ["id"] = ev["id"], ["calendar_id"] = ev["calendar_id"], ["last_mod"] = ev["last_mod"] };
        }

        /// <summary>
        /// Stores an upload of GALLALIAEventUploadObject.getParamString in the fields a reply
        /// carries: timed times are local with an offset, all-day ones dates.
        /// </summary>
        private bool SetEvent(JObject ev, NameValueCollection form, JObject user)
        {
            int offset;
            if (!int.TryParse(form["offset"] ?? "0", out offset))
                return false;
            bool allday = form["allday"] == "true";
            DateTime start, end;
            if (!ParseLocal(form["dtstart"], out start) || !ParseLocal(form["dtend"], out end))
                return false;
            ev["dtstart"] = Seconds(start, offset);
            ev["dtend"] = Seconds(end, offset);
            ev["offset"] = offset.ToString();
            ev["dstart"] = allday ? start.ToString("yyyy-MM-dd") : null;
            ev["dend"] = allday ? end.ToString("yyyy-MM-dd") : null;
            ev["duration"] = (int)(end - start).TotalSeconds;
            ev["uid"] = form["uid"] ?? Guid.NewGuid().ToString();
            ev["summary"] = form["summary"];
            ev["description"] = form["description"];
            ev["location"] = form["location"];
            ev["organizer"] = form["organizer"] ?? (string)user["email"];
            ev["timezone"] = form["timezone_dtstart"];

            var alarms = new JArray();
            for (int i = 1; i <= Int(form["alarm_num"]); i++)
            {
                string trigger = form["alarm_trigger" + i] ?? "PT0S";
                int seconds = Int(Regex.Match(trigger, "[0-9]+").Value) * (trigger.StartsWith("-") ? -1 : 1);
                alarms.Add(new JObject
                {
                    ["action"] = form["alarm_action" + i], ["trigger"] = seconds.ToString(), ["repeat"] = Int(form["alarm_repeat" + i]),
                    ["bgntime"] = (int)ev["dtstart"] + seconds, ["event_id"] = ev["id"]
                });
            }
            ev["alarm"] = alarms;

            var attendees = new JArray();
            for (int i = 1; i <= Int(form["attendee_num"]); i++)
                attendees.Add(new JObject
                {
                    ["attendee"] = form["attendee" + i], ["attendee_cn"] = form["attendee_cn" + i],
                    ["attendee_role"] = form["attendee_role" + i] == "REQ-PARTICIPANT" ? 1 : 2, ["event_id"] = ev["id"]
                });
            ev["attendee"] = attendees;

            bool recurring = form["has_rrule"] == "true";
            ev["info"] = (allday ? 2 : 0) | (recurring ? 8 : 0);
            ev.Remove("rrule");
            if (recurring)
            {
                DateTime until;
                ev["rrule"] = new JObject
                {
                    ["freq"] = form["freq"], ["interval"] = Int(form["interval"]), ["by_day"] = form["by_day"] ?? "",
                    ["by_monthday"] = form["by_monthday"] ?? "", ["by_month"] = form["by_month"] ?? "", ["by_setpos"] = form["by_setpos"] ?? "",
                    ["count"] = Int(form["count"]), ["until"] = ParseLocal(form["until"], out until) ? Seconds(until, offset) : 0
                };
            }
            ev.Remove("exdate");
            var exdates = new JArray();
            for (int i = 1; i <= Int(form["exdate_num"]); i++)
            {
                DateTime exdate;
                if (ParseLocal(form["exdate" + i], out exdate))
                    exdates.Add(new JObject { ["exdate"] = Seconds(exdate, offset).ToString(), ["event_id"] = ev["id"] });
            }
            if (exdates.Count > 0)
                ev["exdate"] = exdates;
            ev["last_mod"] = Math.Max(Now(), ((int?)ev["last_mod"] ?? 0) + 1);
            return true;
        }

        // ---- helpers ----

        private IEnumerable<JToken> Array(string name)
        {
            return (JArray)seed[name] ?? new JArray();
        }

        private JObject User(string key)
        {
            JObject user;
            return key != null && sessions.TryGetValue(key, out user) ? user : null;
        }

        private JObject Book(string adbId)
        {
            return books.FirstOrDefault(b => (string)b["adb_id"] == (adbId ?? ""));
        }

        private static IEnumerable<JObject> Entries(JObject book)
        {
            return ((JArray)book["entries"]).Cast<JObject>();
        }

        private static JObject Entry(JObject book, string id, string type)
        {
            return Entries(book).FirstOrDefault(e => (string)e["id"] == id && (type == null || (string)e["type"] == type));
        }

        /// <summary>mtime moves on every change, by at least a second.</summary>
        private static void Touch(JObject entry)
        {
            entry["mtime"] = Math.Max(Now(), ((int?)entry["mtime"] ?? 0) + 1);
            if (entry["contact"] != null)
                entry["contact"]["mtime"] = entry["mtime"];
        }

        private static bool ParseLocal(string text, out DateTime time)
        {
            return DateTime.TryParseExact(text ?? "", new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
        }

        private static int Seconds(DateTime local, int offset)
        {
            return (int)(local - new DateTime(1970, 1, 1)).TotalSeconds - offset;
        }

        private static int Int(string text)
        {
            int value;
            return int.TryParse(text, out value) ? value : 0;
        }

        private static int Now()
        {
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        private static JObject Status(int code, JToken data = null)
        {
            var reply = new JObject { ["status"] = new JObject { ["code"] = code, ["message"] = code == 0 ? "" : "error " + code } };
            if (data != null)
                reply["data"] = data;
            return reply;
        }

        private static JObject Cal(int code, string member = null, JToken value = null, string message = "")
        {
            var reply = new JObject { ["rspCode"] = code, ["rspMsg"] = message };
            if (member != null)
                reply[member] = value;
            return reply;
        }
    }
}
