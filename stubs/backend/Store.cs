// Stand-in for the backend's database and object store: JSON files (one per table) and stored objects under a data folder.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend
{
    public class Store
    {
        static readonly object gate = new object();
        public readonly string Dir;

        public Store(string dir)
        {
            Dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(Path.Combine(Dir, "tables"));
            Directory.CreateDirectory(Path.Combine(Dir, "storage"));
        }

        // Every request works on the files under one lock, so what it reads is what was stored last.
        public T Tx<T>(Func<T> work)
        {
            lock (gate) return work();
        }

        string TablePath(string table) => Path.Combine(Dir, "tables", table + ".json");

        public JsonArray Rows(string table)
        {
            string path = TablePath(table);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsArray() : new JsonArray();
        }

        public void Save(string table, JsonArray rows)
        {
            string path = TablePath(table);
            File.WriteAllText(path + ".tmp", rows.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(path + ".tmp", path, true);
        }

        // Optional settings object stored as tables/NAME.json (e.g. client_requirements).
        public JsonObject Object(string name)
        {
            string path = TablePath(name);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
        }

        public string Secret
        {
            get
            {
                string path = Path.Combine(Dir, "jwt_secret");
                if (!File.Exists(path)) File.WriteAllText(path, Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
                return File.ReadAllText(path).Trim();
            }
        }

        public string ObjectFile(string bucket, string name) => Path.Combine(Dir, "storage", bucket, name.Replace('/', Path.DirectorySeparatorChar));

        public static JsonObject Find(JsonArray rows, string key, string value) =>
            rows.OfType<JsonObject>().FirstOrDefault(r => Text(r[key]) == value);

        public static string Text(JsonNode node) =>
            node == null ? null : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

        public static string Now() => DateTime.UtcNow.ToString("o");

        // A paid account: a licence that runs a year from now. Only a test's own code calls this;
        // no route, setting or argument reaches it.
        public static void SetPaid(string dataDir, string email, bool paid)
        {
            var store = new Store(dataDir);
            store.Tx(() =>
            {
                JsonObject user = Find(store.Rows("users"), "email", email.Trim().ToLowerInvariant())
                    ?? throw new ArgumentException("No account " + email);
                JsonArray profiles = store.Rows("profiles");
                JsonObject profile = Find(profiles, "id", Text(user["id"]));
                profile["plan"] = paid ? "pro" : "";
                profile["plan_interval"] = paid ? "yearly" : "";
                profile["license_expiry_date"] = paid ? DateTime.UtcNow.AddYears(1).ToString("o") : null;
                store.Save("profiles", profiles);
                return 0;
            });
        }

        public static bool IsPaid(JsonObject profile) =>
            profile != null && DateTime.TryParse(Text(profile["license_expiry_date"]), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime until) && until > DateTime.UtcNow;
    }
}
