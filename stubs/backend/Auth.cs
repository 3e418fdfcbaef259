// Stand-in for the backend's GoTrue-style auth: accounts, sessions, HS256 access tokens, refresh tokens, password recovery.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    public class Caller
    {
        public JsonObject User;
        public string Uid;
        public string SessionId;
    }

    public static class Auth
    {
        const int TokenSeconds = 3600;

        public static IResult Err(int status, string code, string message) =>
            Results.Json(new JsonObject { ["error"] = code, ["error_description"] = message, ["message"] = message }, statusCode: status);

        public static async Task<JsonObject> BodyAsync(HttpRequest request)
        {
            try { return (await JsonNode.ParseAsync(request.Body)) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/auth/v1/signup", async (HttpRequest req) =>
            {
                JsonObject body = await BodyAsync(req);
                string email = (Store.Text(body["email"]) ?? "").Trim().ToLowerInvariant();
                string password = Store.Text(body["password"]) ?? "";
                if (!email.Contains('@')) return Err(400, "validation_failed", "Unable to validate email address: invalid format");
                if (password.Length < 6) return Err(422, "weak_password", "Password should be at least 6 characters.");
                return store.Tx(() =>
                {
                    JsonArray users = store.Rows("users");
                    if (Store.Find(users, "email", email) != null) return Err(422, "user_already_exists", "User already registered");
                    byte[] salt = RandomNumberGenerator.GetBytes(16);
                    var user = new JsonObject
                    {
                        ["id"] = Guid.NewGuid().ToString(),
                        ["email"] = email,
                        ["salt"] = Convert.ToBase64String(salt),
                        ["password_hash"] = Hash(password, salt),
                        ["user_metadata"] = body["data"]?.DeepClone() ?? new JsonObject(),
                        ["created_at"] = Store.Now(),
                        ["sessions"] = new JsonArray()
                    };
                    users.Add(user);
                    JsonArray profiles = store.Rows("profiles");
                    profiles.Add(new JsonObject
                    {
                        ["id"] = Store.Text(user["id"]), ["email"] = email,
                        ["profession"] = Store.Text(body["data"]?["profession"]),
                        ["plan"] = "", ["plan_interval"] = "", ["license_expiry_date"] = null,
                        ["cases_balance"] = 0, ["monthly_cases_remaining"] = 0, ["monthly_cases_quota"] = 0,
                        ["max_devices"] = 2, ["category_labels"] = null, ["created_at"] = Store.Now()
                    });
                    JsonObject session = NewSession(store, user);
                    store.Save("users", users);
                    store.Save("profiles", profiles);
                    return Results.Json(session);
                });
            });

            app.MapPost("/auth/v1/token", async (HttpRequest req) =>
            {
                string grant = req.Query["grant_type"];
                JsonObject body = await BodyAsync(req);
                return store.Tx(() =>
                {
                    JsonArray users = store.Rows("users");
                    JsonObject user;
                    if (grant == "password")
                    {
                        user = Store.Find(users, "email", (Store.Text(body["email"]) ?? "").Trim().ToLowerInvariant());
                        if (user == null || !Verify(Store.Text(body["password"]) ?? "", user))
                            return Err(400, "invalid_grant", "Invalid login credentials");
                    }
                    else if (grant == "refresh_token")
                    {
                        string refresh = Store.Text(body["refresh_token"]) ?? "";
                        user = users.OfType<JsonObject>().FirstOrDefault(u => u["sessions"].AsArray().Any(s => Store.Text(s["refresh_token"]) == refresh));
                        if (user == null || refresh == "") return Err(400, "invalid_grant", "Invalid Refresh Token: Refresh Token Not Found");
                        JsonObject old = user["sessions"].AsArray().OfType<JsonObject>().First(s => Store.Text(s["refresh_token"]) == refresh);
                        old["refresh_token"] = NewRefreshToken();
                        store.Save("users", users);
                        return Results.Json(SessionBody(store, user, Store.Text(old["id"]), Store.Text(old["refresh_token"])));
                    }
                    else return Err(400, "unsupported_grant_type", "Unsupported grant type");
                    JsonObject session = NewSession(store, user);
                    store.Save("users", users);
                    return Results.Json(session);
                });
            });

            app.MapGet("/auth/v1/user", (HttpRequest req) => store.Tx(() =>
            {
                Caller caller = Authenticate(store, req);
                return caller == null ? Err(401, "invalid_token", "Invalid or expired JWT") : Results.Json(PublicUser(caller.User));
            }));

            app.MapPost("/auth/v1/logout", (HttpRequest req) => store.Tx(() =>
            {
                Caller caller = Authenticate(store, req);
                if (caller == null) return Err(401, "invalid_token", "Invalid or expired JWT");
                JsonArray users = store.Rows("users");
                JsonArray sessions = Store.Find(users, "id", caller.Uid)["sessions"].AsArray();
                foreach (JsonNode s in sessions.Where(s => Store.Text(s["id"]) == caller.SessionId).ToList()) sessions.Remove(s);
                store.Save("users", users);
                return Results.NoContent();
            }));

            // Unknown addresses get the same answer as known ones; only known ones get a mail.
            app.MapPost("/auth/v1/recover", async (HttpRequest req) =>
            {
                JsonObject body = await BodyAsync(req);
                string email = (Store.Text(body["email"]) ?? "").Trim().ToLowerInvariant();
                if (!email.Contains('@')) return Err(400, "validation_failed", "Unable to validate email address: invalid format");
                return store.Tx(() =>
                {
                    JsonArray users = store.Rows("users");
                    JsonObject user = Store.Find(users, "email", email);
                    if (user != null)
                    {
                        // No mail is sent in this stub: the plain token is only stored as a
                        // mail_outbox row, while the real service mails the recovery link to the
                        // user.
                        string token = NewRefreshToken();
                        user["recovery_token_hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
                        user["recovery_sent_at"] = Store.Now();
                        store.Save("users", users);
                        JsonArray outbox = store.Rows("mail_outbox");
                        outbox.Add(new JsonObject { ["to"] = email, ["kind"] = "recovery", ["token"] = token, ["sent_at"] = Store.Now() });
                        store.Save("mail_outbox", outbox);
                    }
                    return Results.Json(new JsonObject());
                });
            });
        }

        // Checks the bearer token: signature, expiry, account and session still present.
        public static Caller Authenticate(Store store, HttpRequest req)
        {
            string header = req.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ")) return null;
            string[] parts = header.Substring(7).Trim().Split('.');
            if (parts.Length != 3) return null;
            byte[] expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(store.Secret), Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
            byte[] given;
            JsonObject claims;
            try
            {
                given = B64UrlDecode(parts[2]);
                claims = JsonNode.Parse(B64UrlDecode(parts[1])).AsObject();
            }
            catch (Exception) { return null; }
            if (!CryptographicOperations.FixedTimeEquals(expected, given)) return null;
            if ((long)claims["exp"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            JsonObject user = Store.Find(store.Rows("users"), "id", Store.Text(claims["sub"]));
            string sid = Store.Text(claims["session_id"]);
            if (user == null || !user["sessions"].AsArray().Any(s => Store.Text(s["id"]) == sid)) return null;
            return new Caller { User = user, Uid = Store.Text(user["id"]), SessionId = sid };
        }

        static JsonObject NewSession(Store store, JsonObject user)
        {
            var session = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["refresh_token"] = NewRefreshToken(), ["created_at"] = Store.Now() };
            user["sessions"].AsArray().Add(session);
            return SessionBody(store, user, Store.Text(session["id"]), Store.Text(session["refresh_token"]));
        }

        static JsonObject SessionBody(Store store, JsonObject user, string sessionId, string refreshToken)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new JsonObject
            {
                ["sub"] = Store.Text(user["id"]), ["email"] = Store.Text(user["email"]), ["role"] = "authenticated",
                ["aud"] = "authenticated", ["session_id"] = sessionId, ["iat"] = now, ["exp"] = now + TokenSeconds
            };
            string head = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
            string jwt = head + "." + B64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(store.Secret), Encoding.UTF8.GetBytes(head)));
            return new JsonObject
            {
                ["access_token"] = jwt, ["token_type"] = "bearer", ["expires_in"] = TokenSeconds,
                ["expires_at"] = now + TokenSeconds, ["refresh_token"] = refreshToken, ["user"] = PublicUser(user)
            };
        }

        static JsonObject PublicUser(JsonObject user) => new JsonObject
        {
            ["id"] = Store.Text(user["id"]), ["aud"] = "authenticated", ["role"] = "authenticated",
            ["email"] = Store.Text(user["email"]), ["user_metadata"] = user["user_metadata"]?.DeepClone(),
            ["created_at"] = Store.Text(user["created_at"])
        };

        static string NewRefreshToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        static string Hash(string password, byte[] salt) =>
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32));

        static bool Verify(string password, JsonObject user) =>
            Hash(password, Convert.FromBase64String(Store.Text(user["salt"]))) == Store.Text(user["password_hash"]);

        static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] B64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}
