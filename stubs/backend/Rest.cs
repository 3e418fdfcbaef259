// Stand-in for the backend's PostgREST table access: patients and profiles rows with row-level ownership and the filters the app sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    public static class Rest
    {
        // Owner column of each table and the columns a signed-in user may write.
        static readonly Dictionary<string, string> Owner = new Dictionary<string, string> { ["patients"] = "doctor_id", ["profiles"] = "id" };
        static readonly Dictionary<string, string[]> Writable = new Dictionary<string, string[]>
        {
            ["patients"] = new[] { "first_name", "last_name", "vis_path", "status", "category", "avatar_photo", "notes",
                                   "is_exported", "exported_at", "upper_steps", "lower_steps" },
            ["profiles"] = new[] { "category_labels" }
        };
        static readonly string[] Reserved = { "select", "order", "limit", "offset" };

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/rest/v1/{table}", (string table, HttpRequest req) => store.Tx(() =>
            {
                Caller caller = Auth.Authenticate(store, req);
                if (caller == null) return Auth.Err(401, "PGRST301", "JWT expired or invalid");
                if (!Owner.ContainsKey(table)) return Auth.Err(404, "PGRST205", "Could not find the table '" + table + "'");
                IEnumerable<JsonObject> rows;
                try { rows = Query(store.Rows(table).OfType<JsonObject>(), table, caller, req.Query); }
                catch (FormatException e) { return Auth.Err(400, "PGRST100", e.Message); }
                return Results.Json(Select(rows, req.Query["select"]));
            }));

            app.MapMethods("/rest/v1/{table}", new[] { "PATCH" }, async (string table, HttpRequest req) =>
            {
                JsonObject body = await Auth.BodyAsync(req);
                return store.Tx(() =>
                {
                    Caller caller = Auth.Authenticate(store, req);
                    if (caller == null) return Auth.Err(401, "PGRST301", "JWT expired or invalid");
                    if (!Owner.ContainsKey(table)) return Auth.Err(404, "PGRST205", "Could not find the table '" + table + "'");
                    string denied = body.Select(p => p.Key).FirstOrDefault(k => !Writable[table].Contains(k));
                    if (denied != null) return Auth.Err(403, "42501", "permission denied for column " + denied);
                    JsonArray all = store.Rows(table);
                    List<JsonObject> hit;
                    try { hit = Query(all.OfType<JsonObject>(), table, caller, req.Query).ToList(); }
                    catch (FormatException e) { return Auth.Err(400, "PGRST100", e.Message); }
                    foreach (JsonObject row in hit)
                    {
                        foreach (var p in body) row[p.Key] = p.Value?.DeepClone();
                        row["updated_at"] = Store.Now();
                    }
                    store.Save(table, all);
                    return Representation(req) ? Results.Json(Select(hit, req.Query["select"])) : Results.NoContent();
                });
            });

            app.MapPost("/rest/v1/{table}", async (string table, HttpRequest req) =>
            {
                JsonNode body = await JsonNode.ParseAsync(req.Body);
                return store.Tx(() =>
                {
                    Caller caller = Auth.Authenticate(store, req);
                    if (caller == null) return Auth.Err(401, "PGRST301", "JWT expired or invalid");
                    if (table != "patients") return Auth.Err(403, "42501", "permission denied for table " + table);
                    JsonArray all = store.Rows(table);
                    var added = new List<JsonObject>();
                    foreach (JsonObject given in body is JsonArray list ? list.OfType<JsonObject>() : new[] { body.AsObject() })
                    {
                        string denied = given.Select(p => p.Key).FirstOrDefault(k => !Writable[table].Contains(k) && k != "doctor_id");
                        if (denied != null) return Auth.Err(403, "42501", "permission denied for column " + denied);
                        if (given["doctor_id"] != null && Store.Text(given["doctor_id"]) != caller.Uid)
                            return Auth.Err(403, "42501", "new row violates row-level security policy for table \"patients\"");
                        JsonObject row = NewPatient(caller.Uid, null, null);
                        foreach (var p in given) row[p.Key] = p.Value?.DeepClone();
                        added.Add(row);
                    }
                    foreach (JsonObject row in added) all.Add(row);
                    store.Save(table, all);
                    return Representation(req) ? Results.Json(Select(added, req.Query["select"]), statusCode: 201) : Results.StatusCode(201);
                });
            });
        }

        public static JsonObject NewPatient(string doctorId, string firstName, string lastName) => new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["doctor_id"] = doctorId, ["first_name"] = firstName, ["last_name"] = lastName,
            ["vis_path"] = null, ["status"] = "active", ["category"] = null, ["avatar_photo"] = null, ["notes"] = null,
            ["is_exported"] = false, ["exported_at"] = null, ["upper_steps"] = 0, ["lower_steps"] = 0, ["charged"] = false,
            ["vis_content_version"] = 0, ["locked_by_device"] = null, ["locked_at"] = null,
            ["created_at"] = Store.Now(), ["updated_at"] = Store.Now()
        };

        static bool Representation(HttpRequest req) => req.Headers["Prefer"].ToString().Contains("return=representation");

        // Own rows only, then the PostgREST filters (col=eq.x, neq., in.(a,b), is.null), order, offset, limit.
        static IEnumerable<JsonObject> Query(IEnumerable<JsonObject> rows, string table, Caller caller, IQueryCollection query)
        {
            rows = rows.Where(r => Store.Text(r[Owner[table]]) == caller.Uid);
            foreach (var q in query.Where(q => !Reserved.Contains(q.Key)))
            {
                string column = q.Key, value = q.Value.ToString();
                int dot = value.IndexOf('.');
                if (dot < 0) throw new FormatException("failed to parse filter (" + value + ")");
                string op = value.Substring(0, dot), arg = value.Substring(dot + 1);
                Func<string, bool> test = op switch
                {
                    "eq" => v => v == arg,
                    "neq" => v => v != arg,
                    "in" => v => arg.Trim('(', ')').Split(',').Select(a => a.Trim().Trim('"')).Contains(v),
                    "is" => v => arg == "null" ? v == null : v == arg,
                    _ => throw new FormatException("unknown operator " + op)
                };
                rows = rows.Where(r => test(Store.Text(r[column]))).ToList();
            }
            string order = query["order"];
            if (!string.IsNullOrEmpty(order))
            {
                IOrderedEnumerable<JsonObject> sorted = null;
                foreach (string term in order.Split(','))
                {
                    string[] bits = term.Split('.');
                    bool desc = bits.Length > 1 && bits[1] == "desc";
                    Func<JsonObject, string> key = r => Store.Text(r[bits[0]]) ?? "";
                    sorted = sorted == null
                        ? (desc ? rows.OrderByDescending(key, StringComparer.Ordinal) : rows.OrderBy(key, StringComparer.Ordinal))
                        : (desc ? sorted.ThenByDescending(key, StringComparer.Ordinal) : sorted.ThenBy(key, StringComparer.Ordinal));
                }
                rows = sorted;
            }
            if (int.TryParse(query["offset"], out int offset)) rows = rows.Skip(offset);
            if (int.TryParse(query["limit"], out int limit)) rows = rows.Take(limit);
            return rows;
        }

        static JsonArray Select(IEnumerable<JsonObject> rows, string select)
        {
            string[] columns = string.IsNullOrEmpty(select) || select == "*" ? null : select.Split(',').Select(c => c.Trim()).ToArray();
            var result = new JsonArray();
            foreach (JsonObject row in rows)
            {
                if (columns == null) { result.Add(row.DeepClone()); continue; }
                var picked = new JsonObject();
                foreach (string c in columns) picked[c] = row[c]?.DeepClone();
                result.Add(picked);
            }
            return result;
        }
    }
}
