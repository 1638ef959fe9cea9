// Stands in for the update web service's records: the tokens it issued and the installations it
// handed out (in memory), the users the registration page created (users.json), and, one JSON
// line each, the receipts (receipts.jsonl) and logs (log.jsonl) the program sent; uploads are
// kept under uploads/<serial>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UpdateService
{
    public class Store
    {
        private readonly object Gate = new object();
        private readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, JObject> Installations = new Dictionary<string, JObject>();
        private readonly Dictionary<string, byte[]> Generated = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, User> Users;

        public Store(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            var users = Path.Combine(folder, "users.json");
            Users = File.Exists(users)
                ? JsonConvert.DeserializeObject<Dictionary<string, User>>(File.ReadAllText(users))
                : new Dictionary<string, User>();
        }

        public string Folder { get; }

        public class User
        {
            public string UserName;
            public string Serial;
            public string Sku;
            public DateTime Created;
        }

        public string IssueToken(string platform)
        {
            var token = platform + "-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            lock (Gate)
                Tokens[token] = platform;
            return token;
        }

        /// <summary>The platform a token was issued for; null for a token this service did not issue.</summary>
        public string PlatformOf(string token)
        {
            lock (Gate)
                return token != null && Tokens.TryGetValue(token, out var platform) ? platform : null;
        }

        public string CreateUser(string userName, string serial, string sku)
        {
            var id = Guid.NewGuid().ToString();
            lock (Gate)
            {
                Users[id] = new User { UserName = userName, Serial = serial, Sku = sku, Created = DateTime.UtcNow };
                File.WriteAllText(Path.Combine(Folder, "users.json"), JsonConvert.SerializeObject(Users, Formatting.Indented));
            }
            return id;
        }

        public User FindUser(string id)
        {
            lock (Gate)
                return id != null && Users.TryGetValue(id, out var user) ? user : null;
        }

        /// <summary>The name of the user the serial was last registered to, or null.</summary>
        public string LastUserName(string serial)
        {
            lock (Gate)
                return Users.Values.Where(u => u.Serial == serial).OrderBy(u => u.Created).LastOrDefault()?.UserName;
        }

        public void AddInstallation(string id, JObject record, IEnumerable<Delivery> deliveries)
        {
            lock (Gate)
            {
                Installations[id] = record;
                foreach (var d in deliveries.Where(d => d.Generated != null))
                    Generated[d.Identifier] = d.Generated;
            }
        }

        public JObject FindInstallation(string id)
        {
            lock (Gate)
                return id != null && Installations.TryGetValue(id, out var record) ? record : null;
        }

        /// <summary>A file made for one installation, by its identifier; null if there is none.</summary>
        public byte[] FindGenerated(string id)
        {
            lock (Gate)
                return id != null && Generated.TryGetValue(id, out var data) ? data : null;
        }

        /// <summary>Appends the entry, with the time, as one line of the named file.</summary>
        public void Append(string file, JObject entry)
        {
            entry.AddFirst(new JProperty("Time", DateTime.UtcNow));
            lock (Gate)
                File.AppendAllText(Path.Combine(Folder, file), entry.ToString(Formatting.None) + "\n");
        }

        /// <summary>Keeps an upload as uploads/serial/name, with its metadata beside it; returns the path.</summary>
        public string SaveUpload(string serial, string name, byte[] data, string metadata)
        {
            var folder = Path.Combine(Folder, "uploads", Safe(serial));
            var path = Path.Combine(folder, Safe(name));
            lock (Gate)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(path, data);
                File.WriteAllText(path + ".metadata.json", metadata ?? "");
            }
            return path;
        }

        private static string Safe(string name)
        {
            var safe = new string((name ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_').ToArray());
            return safe.Trim('.') == "" ? "_" : safe;
        }
    }
}
