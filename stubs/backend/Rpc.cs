// Stand-in for the backend's database functions (rest/v1/rpc/*) and Edge Functions (functions/v1/*).
// Licence calls always refuse; billing calls answer unpaid unless a test set the account paid (Store.SetPaid).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    public static class Rpc
    {
        const int KeptVersions = 5;
        static readonly TimeSpan LockLifetime = TimeSpan.FromMinutes(10);

        class Call
        {
            public Store Store;
            public Caller Caller;
            public JsonObject Args;
            public string S(string key) => Store.Text(Args[key]);
            public JsonObject Profile => Store.Find(Store.Rows("profiles"), "id", Caller.Uid);
        }

        static readonly Dictionary<string, Func<Call, IResult>> Functions = new Dictionary<string, Func<Call, IResult>>
        {
            // Licence: always refused.
            ["register_device_heartbeat"] = c => Results.Json(new JsonObject
            {
                ["success"] = false,
                ["message"] = Store.IsPaid(c.Profile) ? "Device registration suspended: no device licence can be granted."
                                                      : "Subscription expired: no active licence for this account.",
                ["offline_valid_until"] = null, ["active_devices"] = 0, ["max_devices"] = c.Profile?["max_devices"]?.DeepClone(),
                ["is_editor_device"] = false
            }),
            ["unregister_device"] = c => Results.Json(new JsonObject { ["success"] = false, ["message"] = "Device is not registered." }),
            ["get_device_capabilities"] = c => Results.Json(new JsonObject
            {
                ["success"] = false, ["tier"] = "viewer", ["can_edit"] = false, ["can_export"] = false, ["can_sync"] = false,
                ["can_segment"] = false, ["is_editor_device"] = false, ["plan"] = Store.Text(c.Profile?["plan"]),
                ["trial_blocked"] = false, ["assistant_over_cap"] = false
            }),
            ["assign_editor_seat"] = c => Results.Json(new JsonObject
            {
                ["success"] = false, ["need_purchase"] = !Store.IsPaid(c.Profile), ["message"] = "No editor seat can be assigned to this device."
            }),
            ["begin_edit_session"] = c => Results.Json(new JsonObject { ["success"] = false, ["reason"] = "licence_required" }),
            ["renew_edit_session"] = c => Results.Json(new JsonObject { ["success"] = false, ["reason"] = "no_session" }),
            ["end_edit_session"] = c => Results.Json(new JsonObject { ["success"] = false, ["reason"] = "no_session" }),

            // Billing and credits: unpaid unless the account was set paid by a test.
            ["consume_credit_for_case"] = c =>
            {
                JsonArray patients = c.Store.Rows("patients");
                JsonObject p = Own(patients, c, c.S("p_patient_id"));
                if (p == null) return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Case not found." });
                if ((bool)p["charged"]) return Results.Json(new JsonObject { ["success"] = true, ["already_charged"] = true });
                if (!Store.IsPaid(c.Profile))
                    return Results.Json(new JsonObject { ["success"] = false, ["need_purchase"] = true, ["message"] = "No case credits left." });
                p["charged"] = true;
                c.Store.Save("patients", patients);
                return Results.Json(new JsonObject { ["success"] = true, ["unlimited"] = true });
            },
            ["consume_case_and_create_patient"] = c =>
            {
                if (!Store.IsPaid(c.Profile))
                    return Results.Json(new JsonObject { ["success"] = false, ["message"] = "No case credits left.", ["balance"] = c.Profile?["cases_balance"]?.DeepClone() });
                JsonObject p = AddPatient(c, c.S("p_first_name"), c.S("p_last_name"));
                p["charged"] = true;
                return SavedPatient(c, p);
            },
            ["redeem_promo_code"] = c => Results.Json(new JsonObject { ["success"] = false, ["message"] = "This promo code is not valid." }),

            // Cases.
            ["create_case_free"] = c => SavedPatient(c, AddPatient(c, c.S("p_case_label"), "")),
            ["get_patients_metadata"] = c =>
            {
                var ids = (c.Args["p_patient_ids"] as JsonArray ?? new JsonArray()).Select(Store.Text).ToHashSet();
                var rows = new JsonArray();
                foreach (JsonObject p in c.Store.Rows("patients").OfType<JsonObject>().Where(p => Store.Text(p["doctor_id"]) == c.Caller.Uid && ids.Contains(Store.Text(p["id"]))))
                    rows.Add(new JsonObject
                    {
                        ["patient_id"] = Store.Text(p["id"]), ["updated_at"] = Store.Text(p["updated_at"]), ["vis_path"] = Store.Text(p["vis_path"]),
                        ["category"] = Store.Text(p["category"]), ["is_exported"] = p["is_exported"]?.DeepClone(), ["exported_at"] = p["exported_at"]?.DeepClone(),
                        ["upper_steps"] = p["upper_steps"]?.DeepClone(), ["lower_steps"] = p["lower_steps"]?.DeepClone(), ["status"] = Store.Text(p["status"]),
                        ["locked_by_device"] = p["locked_by_device"]?.DeepClone(), ["locked_at"] = p["locked_at"]?.DeepClone(),
                        ["vis_content_version"] = p["vis_content_version"]?.DeepClone()
                    });
                return Results.Json(rows);
            },

            // Case file versions.
            ["upload_vis_version"] = c => AddVersion(c, (bool?)c.Args["p_is_conflict"] == true, (bool?)c.Args["p_is_exported"] == true,
                (patients, p, v) => Results.Json(JsonValue.Create(Store.Text(v["version_id"])))),
            ["upload_vis_version_cas"] = c =>
            {
                JsonObject p0 = Own(c.Store.Rows("patients"), c, c.S("p_patient_id"));
                bool conflict = p0 != null && (long)p0["vis_content_version"] != ((long?)c.Args["p_baseline_content_version"] ?? -1);
                return AddVersion(c, conflict, false, (patients, p, v) =>
                {
                    var pruned = new JsonArray();
                    JsonArray versions = c.Store.Rows("vis_versions");
                    var old = versions.OfType<JsonObject>()
                        .Where(x => Store.Text(x["patient_id"]) == Store.Text(p["id"]) && !(bool)x["is_conflict"])
                        .OrderByDescending(x => (long)x["content_version"]).Skip(KeptVersions).ToList();
                    foreach (JsonObject x in old)
                    {
                        versions.Remove(x);
                        if (Store.Text(x["storage_path"]) != Store.Text(p["vis_path"])) pruned.Add(Store.Text(x["storage_path"]));
                    }
                    c.Store.Save("vis_versions", versions);
                    return Results.Json(new JsonObject
                    {
                        ["version_id"] = Store.Text(v["version_id"]), ["was_conflict"] = conflict,
                        ["content_version"] = p["vis_content_version"]?.DeepClone(), ["pruned_paths"] = pruned
                    });
                });
            },
            ["update_vis_version"] = c =>
            {
                JsonArray versions = c.Store.Rows("vis_versions");
                JsonObject v = Store.Find(versions, "version_id", c.S("p_version_id"));
                if (v == null || Store.Text(v["doctor_id"]) != c.Caller.Uid) return Auth.Err(400, "P0001", "version not found");
                JsonArray patients = c.Store.Rows("patients");
                JsonObject p = Own(patients, c, Store.Text(v["patient_id"]));
                v["storage_path"] = c.S("p_storage_path");
                v["file_size"] = c.Args["p_file_size"]?.DeepClone();
                ApplyContent(c, v);
                if ((bool)v["is_main"] && p != null)
                {
                    p["vis_path"] = c.S("p_storage_path");
                    p["vis_content_version"] = (long)p["vis_content_version"] + 1;
                    v["content_version"] = p["vis_content_version"]?.DeepClone();
                    ApplyContent(c, p);
                    p["updated_at"] = Store.Now();
                    c.Store.Save("patients", patients);
                }
                c.Store.Save("vis_versions", versions);
                return Results.NoContent();
            },

            // Case edit locks (a lock lapses after LockLifetime without heartbeat).
            ["lock_patient"] = c => Lock(c, (p, mine, free) =>
            {
                if (!mine && !free) return false;
                p["locked_by_device"] = c.S("p_device_id");
                p["locked_at"] = Store.Now();
                return true;
            }),
            ["heartbeat_patient_lock"] = c => Lock(c, (p, mine, free) =>
            {
                if (!mine && !(free && p["locked_by_device"] == null)) return false;
                p["locked_by_device"] = c.S("p_device_id");
                p["locked_at"] = Store.Now();
                return true;
            }),
            ["unlock_patient"] = c => Lock(c, (p, mine, free) =>
            {
                if (!mine) return false;
                p["locked_by_device"] = null;
                p["locked_at"] = null;
                return true;
            }),

            // Legal documents (tables/legal_documents.json lists them) and error reports.
            ["get_legal_status"] = c =>
            {
                JsonArray accepted = c.Store.Rows("legal_acceptances");
                var rows = new JsonArray();
                foreach (JsonObject d in c.Store.Rows("legal_documents").OfType<JsonObject>())
                {
                    string type = Store.Text(d["doc_type"]);
                    int version = accepted.OfType<JsonObject>()
                        .Where(a => Store.Text(a["user_id"]) == c.Caller.Uid && Store.Text(a["doc_type"]) == type)
                        .Select(a => (int)a["version"]).DefaultIfEmpty(0).Max();
                    rows.Add(new JsonObject
                    {
                        ["doc_type"] = type, ["required_version"] = d["version"]?.DeepClone(), ["url"] = Store.Text(d["url"]),
                        ["requires_acceptance"] = d["requires_acceptance"]?.DeepClone(), ["summary_of_changes"] = Store.Text(d["summary_of_changes"]),
                        ["accepted_version"] = version
                    });
                }
                return Results.Json(rows);
            },
            ["accept_legal_documents"] = c =>
            {
                JsonArray accepted = c.Store.Rows("legal_acceptances");
                int recorded = 0;
                foreach (JsonObject d in (c.Args["p_docs"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    accepted.Add(new JsonObject
                    {
                        ["user_id"] = c.Caller.Uid, ["doc_type"] = Store.Text(d["doc_type"]), ["version"] = d["version"]?.DeepClone(), ["accepted_at"] = Store.Now()
                    });
                    recorded++;
                }
                c.Store.Save("legal_acceptances", accepted);
                return Results.Json(new JsonObject { ["success"] = true, ["recorded"] = recorded });
            },
            ["log_client_error"] = c =>
            {
                JsonArray errors = c.Store.Rows("client_errors");
                JsonObject row = (JsonObject)c.Args.DeepClone();
                row["user_id"] = c.Caller.Uid;
                row["received_at"] = Store.Now();
                errors.Add(row);
                c.Store.Save("client_errors", errors);
                return Results.NoContent();
            },
        };

        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/rest/v1/rpc/{name}", async (string name, HttpRequest req) =>
            {
                JsonObject args = await Auth.BodyAsync(req);
                return store.Tx(() =>
                {
                    if (name == "get_client_requirements") return Results.Json(store.Object("client_requirements"));
                    if (!Functions.TryGetValue(name, out var function))
                        return Auth.Err(404, "PGRST202", "Could not find the function public." + name);
                    Caller caller = Auth.Authenticate(store, req);
                    if (caller == null) return Auth.Err(401, "PGRST301", "JWT expired or invalid");
                    return function(new Call { Store = store, Caller = caller, Args = args });
                });
            });

            // Edge Functions: the signed licence grant is always refused; checkout answers unpaid.
            app.MapPost("/functions/v1/signed-capabilities", (HttpRequest req) => store.Tx(() =>
                Auth.Authenticate(store, req) == null
                    ? Auth.Err(401, "invalid_token", "Invalid or expired JWT")
                    : Results.Json(new JsonObject { ["payload"] = null, ["sig"] = null, ["error"] = "licence_required" }, statusCode: 403)));
            app.MapPost("/functions/v1/create-checkout", (HttpRequest req) => store.Tx(() =>
                Auth.Authenticate(store, req) == null
                    ? Auth.Err(401, "invalid_token", "Invalid or expired JWT")
                    : Results.Json(new JsonObject { ["url"] = null, ["provider"] = null, ["error"] = "unpaid: no payment provider is available" }, statusCode: 402)));
        }

        static JsonObject Own(JsonArray patients, Call c, string id) =>
            patients.OfType<JsonObject>().FirstOrDefault(p => Store.Text(p["id"]) == id && Store.Text(p["doctor_id"]) == c.Caller.Uid);

        static JsonObject AddPatient(Call c, string firstName, string lastName) => Rest.NewPatient(c.Caller.Uid, firstName, lastName);

        static IResult SavedPatient(Call c, JsonObject p)
        {
            JsonArray patients = c.Store.Rows("patients");
            patients.Add(p);
            c.Store.Save("patients", patients);
            return Results.Json(new JsonObject
            {
                ["success"] = true, ["message"] = "", ["patient_id"] = Store.Text(p["id"]), ["balance"] = c.Profile?["cases_balance"]?.DeepClone()
            });
        }

        static void ApplyContent(Call c, JsonObject row)
        {
            foreach (string key in new[] { "upper_steps", "lower_steps", "notes" })
                if (c.Args["p_" + key] != null) row[key] = c.Args["p_" + key].DeepClone();
        }

        // Records a version row; a main version moves the case's vis_path and content version on.
        static IResult AddVersion(Call c, bool conflict, bool exported, Func<JsonArray, JsonObject, JsonObject, IResult> answer)
        {
            JsonArray patients = c.Store.Rows("patients");
            JsonObject p = Own(patients, c, c.S("p_patient_id"));
            if (p == null) return Auth.Err(400, "P0001", "patient not found");
            JsonArray versions = c.Store.Rows("vis_versions");
            if (!conflict)
            {
                foreach (JsonObject x in versions.OfType<JsonObject>().Where(x => Store.Text(x["patient_id"]) == Store.Text(p["id"]))) x["is_main"] = false;
                p["vis_path"] = c.S("p_storage_path");
                p["vis_content_version"] = (long)p["vis_content_version"] + 1;
                ApplyContent(c, p);
                if (exported) { p["is_exported"] = true; p["exported_at"] = Store.Now(); }
                p["updated_at"] = Store.Now();
            }
            var v = new JsonObject
            {
                ["version_id"] = Guid.NewGuid().ToString(), ["patient_id"] = Store.Text(p["id"]), ["doctor_id"] = c.Caller.Uid,
                ["storage_path"] = c.S("p_storage_path"), ["version_label"] = c.S("p_version_label"), ["file_size"] = c.Args["p_file_size"]?.DeepClone(),
                ["is_main"] = !conflict, ["is_conflict"] = conflict, ["is_exported"] = exported, ["exported_at"] = exported ? Store.Now() : null,
                ["upper_steps"] = c.Args["p_upper_steps"]?.DeepClone(), ["lower_steps"] = c.Args["p_lower_steps"]?.DeepClone(),
                ["notes"] = c.S("p_notes"), ["uploaded_by_device"] = c.S("p_device_name"), ["created_at"] = Store.Now(),
                ["content_version"] = p["vis_content_version"]?.DeepClone()
            };
            versions.Add(v);
            c.Store.Save("vis_versions", versions);
            c.Store.Save("patients", patients);
            return answer(patients, p, v);
        }

        static IResult Lock(Call c, Func<JsonObject, bool, bool, bool> change)
        {
            JsonArray patients = c.Store.Rows("patients");
            JsonObject p = Own(patients, c, c.S("p_patient_id"));
            if (p == null) return Auth.Err(400, "P0001", "patient not found");
            bool mine = Store.Text(p["locked_by_device"]) == c.S("p_device_id");
            bool free = p["locked_by_device"] == null
                || !DateTime.TryParse(Store.Text(p["locked_at"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime at)
                || DateTime.UtcNow - at > LockLifetime;
            bool result = change(p, mine, free);
            c.Store.Save("patients", patients);
            return Results.Json(JsonValue.Create(result));
        }
    }
}
