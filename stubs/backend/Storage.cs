// Stand-in for the backend's object storage (storage/v1): upload, download, delete and list, kept on disk.
// Bucket cases-backup is private (the first path segment must be the caller's id); release-assets is public to read.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    public static class Storage
    {
        static readonly string[] PrivateBuckets = { "cases-backup" };
        static readonly string[] PublicBuckets = { "release-assets" };

        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/storage/v1/object/{bucket}/{**path}", (string bucket, string path, HttpRequest req) => UploadAsync(store, bucket, path, req, req.Headers["x-upsert"] == "true"));
            app.MapPut("/storage/v1/object/{bucket}/{**path}", (string bucket, string path, HttpRequest req) => UploadAsync(store, bucket, path, req, true));
            app.MapGet("/storage/v1/object/authenticated/{bucket}/{**path}", (string bucket, string path, HttpRequest req) => Download(store, bucket, path, req));
            app.MapGet("/storage/v1/object/{bucket}/{**path}", (string bucket, string path, HttpRequest req) => Download(store, bucket, path, req));
            app.MapGet("/storage/v1/object/public/{bucket}/{**path}", (string bucket, string path) => store.Tx(() =>
                !PublicBuckets.Contains(bucket) || !ValidPath(path) ? NotFound() : Send(store, bucket, path)));

            app.MapDelete("/storage/v1/object/{bucket}/{**path}", (string bucket, string path, HttpRequest req) => store.Tx(() =>
            {
                IResult refused = Check(store, bucket, path, req);
                if (refused != null) return refused;
                JsonArray objects = store.Rows("objects");
                JsonObject meta = Meta(objects, bucket, path);
                if (meta == null) return NotFound();
                objects.Remove(meta);
                File.Delete(store.ObjectFile(bucket, path));
                store.Save("objects", objects);
                return Results.Json(new JsonObject { ["message"] = "Successfully deleted" });
            }));

            // Entries directly under the prefix: objects with their id and dates, sub-folders by name only.
            app.MapPost("/storage/v1/object/list/{bucket}", async (string bucket, HttpRequest req) =>
            {
                JsonObject body = await Auth.BodyAsync(req);
                string prefix = (Store.Text(body["prefix"]) ?? "").Trim('/');
                return store.Tx(() =>
                {
                    IResult refused = Check(store, bucket, prefix + "/x", req);
                    if (refused != null) return refused;
                    string start = prefix.Length == 0 ? "" : prefix + "/";
                    var entries = store.Rows("objects").OfType<JsonObject>()
                        .Where(o => Store.Text(o["bucket"]) == bucket && Store.Text(o["name"]).StartsWith(start))
                        .GroupBy(o => Store.Text(o["name"]).Substring(start.Length).Split('/')[0])
                        .Select(g => g.Count() == 1 && !Store.Text(g.First()["name"]).Substring(start.Length).Contains('/')
                            ? new JsonObject
                            {
                                ["name"] = g.Key, ["id"] = Store.Text(g.First()["id"]), ["created_at"] = Store.Text(g.First()["created_at"]),
                                ["updated_at"] = Store.Text(g.First()["updated_at"]),
                                ["metadata"] = new JsonObject { ["size"] = g.First()["size"]?.DeepClone(), ["mimetype"] = Store.Text(g.First()["content_type"]) }
                            }
                            : new JsonObject { ["name"] = g.Key, ["id"] = null, ["created_at"] = null, ["updated_at"] = null, ["metadata"] = null });
                    bool desc = Store.Text(body["sortBy"]?["order"]) == "desc";
                    entries = desc ? entries.OrderByDescending(e => Store.Text(e["name"]), StringComparer.Ordinal) : entries.OrderBy(e => Store.Text(e["name"]), StringComparer.Ordinal);
                    int offset = (int?)body["offset"] ?? 0, limit = (int?)body["limit"] ?? 100;
                    return Results.Json(new JsonArray(entries.Skip(offset).Take(limit).ToArray<JsonNode>()));
                });
            });
        }

        static async Task<IResult> UploadAsync(Store store, string bucket, string path, HttpRequest req, bool upsert)
        {
            var buffer = new MemoryStream();
            await req.Body.CopyToAsync(buffer);
            return store.Tx(() =>
            {
                IResult refused = Check(store, bucket, path, req);
                if (refused != null) return refused;
                JsonArray objects = store.Rows("objects");
                JsonObject meta = Meta(objects, bucket, path);
                if (meta != null && !upsert)
                    return Results.Json(new JsonObject { ["statusCode"] = "409", ["error"] = "Duplicate", ["message"] = "The resource already exists" }, statusCode: 409);
                string file = store.ObjectFile(bucket, path);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, buffer.ToArray());
                if (meta == null)
                {
                    meta = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["bucket"] = bucket, ["name"] = path, ["created_at"] = Store.Now() };
                    objects.Add(meta);
                }
                meta["size"] = buffer.Length;
                meta["content_type"] = req.ContentType ?? "application/octet-stream";
                meta["updated_at"] = Store.Now();
                store.Save("objects", objects);
                return Results.Json(new JsonObject { ["Key"] = bucket + "/" + path, ["Id"] = Store.Text(meta["id"]) });
            });
        }

        static IResult Download(Store store, string bucket, string path, HttpRequest req) => store.Tx(() =>
            Check(store, bucket, path, req) ?? Send(store, bucket, path));

        static IResult Send(Store store, string bucket, string path)
        {
            string file = store.ObjectFile(bucket, path);
            if (!File.Exists(file)) return NotFound();
            JsonObject meta = Meta(store.Rows("objects"), bucket, path);
            return Results.Bytes(File.ReadAllBytes(file), Store.Text(meta?["content_type"]) ?? "application/octet-stream");
        }

        // Signed in, a known private bucket, a clean path, and the caller's own folder.
        static IResult Check(Store store, string bucket, string path, HttpRequest req)
        {
            Caller caller = Auth.Authenticate(store, req);
            if (caller == null) return Results.Json(new JsonObject { ["statusCode"] = "403", ["error"] = "Unauthorized", ["message"] = "Invalid or expired JWT" }, statusCode: 401);
            if (!PrivateBuckets.Contains(bucket)) return Results.Json(new JsonObject { ["statusCode"] = "404", ["error"] = "Bucket not found", ["message"] = "Bucket not found" }, statusCode: 404);
            if (!ValidPath(path)) return Results.Json(new JsonObject { ["statusCode"] = "400", ["error"] = "InvalidKey", ["message"] = "Invalid key: " + path }, statusCode: 400);
            if (path.Split('/')[0] != caller.Uid)
                return Results.Json(new JsonObject { ["statusCode"] = "403", ["error"] = "Unauthorized", ["message"] = "new row violates row-level security policy" }, statusCode: 403);
            return null;
        }

        static bool ValidPath(string path) =>
            !string.IsNullOrEmpty(path) && !path.Contains('\\') && path.Split('/').All(s => s.Length > 0 && s != "." && s != "..");

        static JsonObject Meta(JsonArray objects, string bucket, string path) =>
            objects.OfType<JsonObject>().FirstOrDefault(o => Store.Text(o["bucket"]) == bucket && Store.Text(o["name"]) == path);

        static IResult NotFound() =>
            Results.Json(new JsonObject { ["statusCode"] = "404", ["error"] = "not_found", ["message"] = "Object not found" }, statusCode: 404);
    }
}
