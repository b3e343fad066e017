// Stand-in for the servers of MELTETIX.SimpleTestGUI, on 127.0.0.1 only:
//  - the call-tree REST server "test-gui-service" (sign-in, projects, calls, act state, history),
//    keeping its data in memory while it runs;
//  - the update manifest (/files/zst/update.json) offering the newest package SimpleTestGUI-<version>.<ext>
//    in its updates folder (env STANDIN_UPDATES_DIR, else updates/ beside the stand-in's dll), and the
//    image upload (/FileUploadHandler.ashx, /pic/);
//  - plain Google and Apple sign-in stand-ins (authorize redirect, token, user info) for one test user.
// Start: dotnet run --project stubs/TestGuiService -- [--urls http://127.0.0.1:5080]
// and point the program at it with MELTETIX_HOST_BASE=http://127.0.0.1:5080.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();

var store = new Store();
// The one user the sign-in stand-ins know; settable for runs.
var testEmail = Environment.GetEnvironmentVariable("STANDIN_USER_EMAIL") ?? "tester@localhost";
var testName = Environment.GetEnvironmentVariable("STANDIN_USER_NAME") ?? "Test User";
var updatesDir = Environment.GetEnvironmentVariable("STANDIN_UPDATES_DIR") ?? Path.Combine(AppContext.BaseDirectory, "updates");

static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
static IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json", Encoding.UTF8);
static IResult Error(string message) => Json(new { error = message });
static async Task<JsonObject> Body(HttpRequest request)
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    var text = await reader.ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
}
static string Str(JsonObject o, string key) => o[key] is JsonValue v ? v.ToString() : null;
// Value of #NAME=value; in the directives, the way the program writes them.
static string Directive(string text, string name)
{
    var m = Regex.Match(text ?? "", "#" + name + "=([^;]*);");
    return m.Success ? m.Groups[1].Value : "";
}

// ---------------------------------------------------------------- sign-in for the program
IResult SignIn(JsonObject body, string provider)
{
    var email = Str(body, "email");
    if (string.IsNullOrEmpty(email))
        return Error("Chybí e-mail uživatele.");
    var user = store.Users.GetOrAdd(email, _ => new User { Email = email });
    user.Name = Str(body, "name") ?? email;
    user.Picture = Str(body, "picture") ?? "";
    if (provider == "google") user.Google = "1"; else user.Apple = "1";
    var session = new Session(user, NewId(), DateTime.Now.AddHours(8));
    store.Sessions[session.Token] = session;
    return Json(UserReply(session));
}
object UserReply(Session s) => new
{
    status = "OK", role = "user", role_meltetix = "0", login_token = s.Token,
    login_token_valid = s.ValidUntil.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
    name = s.User.Name, picture = s.User.Picture, jazyk = "cs", google = s.User.Google, apple = s.User.Apple
};
User CurrentUser(HttpRequest request)
{
    var token = request.Headers["auth-token"].ToString();
    return store.Sessions.TryGetValue(token, out var s) && s.ValidUntil > DateTime.Now ? s.User : null;
}

var api = app.MapGroup("/test-gui-service");
api.MapPost("/auth/google", async (HttpRequest r) => SignIn(await Body(r), "google"));
api.MapPost("/auth/apple", async (HttpRequest r) => SignIn(await Body(r), "apple"));
api.MapGet("/auth/refresh", (HttpRequest r) =>
{
    var token = r.Headers["auth-token"].ToString();
    if (!store.Sessions.TryGetValue(token, out var s) || s.ValidUntil <= DateTime.Now)
        return Json(new { status = "EXPIRED" });
    return Json(UserReply(s));
});

// ---------------------------------------------------------------- call tree
api.MapGet("/calls-tree", (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    lock (user) return Json(new { items = user.Items.Select(i => i.ToJson()).ToList() });
});
api.MapPost("/proj/create", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var body = await Body(r);
    var name = Str(body, "nazev");
    // test = 1 with no name comes from the home page as it opens: a user with no project yet gets
    // the initial one, anyone else gets no project (the page then adds nothing).
    if (string.IsNullOrWhiteSpace(name) && Str(body, "test") == "1")
    {
        lock (user) if (user.Items.Count > 0) return Json(new { status = "OK" });
        name = "Testovací projekt";
    }
    if (string.IsNullOrWhiteSpace(name)) return Error("Název projektu je povinný.");
    var project = new Item { Id = NewId(), Name = name };
    var call = new Item { Id = NewId(), Name = "_ new call", ParentId = project.Id, Timeout = "60000", SourceDirs = "#METHOD=GET;\n#URL=;" };
    lock (user) { user.Items.Add(project); user.Items.Add(call); }
    return Json(new
    {
        id_proj_zst = project.Id, nazev = project.Name, id_call = call.Id, call_name = call.Name,
        timeout = call.Timeout, source_dirs = call.SourceDirs, status = "0", duration = "0", length = "0"
    });
});
api.MapPost("/call/create", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var body = await Body(r);
    var projectId = Str(body, "id");
    lock (user)
    {
        var project = user.Items.FirstOrDefault(i => i.Id == projectId && i.ParentId == null);
        if (project == null) return Error("Projekt nebyl nalezen.");
        var call = new Item { Id = NewId(), Name = Str(body, "new_call_name"), ParentId = project.Id, Timeout = "60000", SourceDirs = "#METHOD=GET;\n#URL=;" };
        user.Items.Add(call);
        return Json(call.ToCallReply());
    }
});
api.MapPost("/call/duplicate", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var body = await Body(r);
    var sourceId = Str(body, "id");
    lock (user)
    {
        var source = user.Items.FirstOrDefault(i => i.Id == sourceId && i.ParentId != null);
        if (source == null) return Error("Volání nebylo nalezeno.");
        var copy = source with { Id = NewId(), Name = Str(body, "new_call_name") };
        user.Items.Add(copy);
        return Json(copy.ToCallReply());
    }
});
api.MapPost("/tree/update", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var body = await Body(r);
    lock (user)
    {
        var index = user.Items.FindIndex(i => i.Id == Str(body, "id") && (Str(body, "type") == "proj") == (i.ParentId == null));
        if (index < 0) return Error("Položka nebyla nalezena.");
        user.Items[index] = user.Items[index] with { Name = Str(body, "new_name") };
    }
    return Json(new { status = "OK" });
});
api.MapDelete("/call/delete", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var id = Str(await Body(r), "id");
    lock (user)
    {
        if (user.Items.RemoveAll(i => i.Id == id || i.ParentId == id) == 0) return Error("Položka nebyla nalezena.");
        store.History.RemoveAll(h => h.CallId == id);
    }
    return Json(new { status = "OK" });
});
api.MapPost("/call/act-state", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var body = await Body(r);
    lock (user)
    {
        var index = user.Items.FindIndex(i => i.Id == Str(body, "ActMainTreeSelectedId") && i.ParentId != null);
        if (index >= 0)
            user.Items[index] = user.Items[index] with
            {
                Name = Str(body, "ActCallName"), Timeout = Str(body, "ActTimeOut"),
                SourceDirs = Str(body, "ActEditorSourceDirectives"), SourceBody = Str(body, "ActEditorSource"),
                ResultDirs = Str(body, "ActEditorResultDirectives"), ResultBody = Str(body, "ActEditorResult"),
                Status = Str(body, "ActResultStatusCodeInfo"), Duration = Str(body, "ActResultDurationInfo"), Length = Str(body, "ActResultSizeInfo")
            };
    }
    return Json(new { status = "OK" });
});

// ---------------------------------------------------------------- history of calls
api.MapPost("/call/history/creeate", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var b = await Body(r);
    var dirs = (Str(b, "source_dirs") ?? "") + (Str(b, "source_body") ?? "");
    var record = new HistoryRecord(Interlocked.Increment(ref store.LastIntId), Str(b, "id"), user.Email)
    {
        Fields = new()
        {
            ["int_id"] = null, ["id"] = Str(b, "id"), ["name"] = Str(b, "name"), ["created"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
            ["url"] = Directive(dirs, "URL") + Directive(dirs, "URL_PATH"), ["method"] = Directive(dirs, "METHOD"),
            ["timeout"] = Str(b, "timeout"), ["source_dirs"] = Str(b, "source_dirs") ?? "", ["source_body"] = Str(b, "source_body") ?? "",
            ["result_dirs"] = Str(b, "result_dirs") ?? "", ["result_body"] = Str(b, "result_body") ?? "", ["status"] = Str(b, "status"),
            ["duration"] = Str(b, "duration"), ["length"] = Str(b, "length"), ["hash"] = Str(b, "hash")
        }
    };
    lock (user) store.History.Add(record);
    return Json(new { status = "OK", int_id = record.IntId });
});
api.MapGet("/call/history", (HttpRequest r, string id) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    lock (user)
        return Json(new { items = store.History.Where(h => h.Owner == user.Email && h.CallId == id).OrderByDescending(h => h.IntId).Select(h => h.ToJson()).ToList() });
});
api.MapGet("/call/history/get-item", (HttpRequest r, int int_id) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    lock (user)
    {
        var h = store.History.FirstOrDefault(x => x.IntId == int_id && x.Owner == user.Email);
        if (h == null) return Error("Záznam historie nebyl nalezen.");
        var reply = h.ToJson();
        reply["call_name"] = h.Fields["name"];
        return Json(reply);
    }
});
api.MapDelete("/call/history/delete-call", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var intId = (await Body(r))["id_call"]?.GetValue<int>() ?? 0;
    lock (user)
        if (store.History.RemoveAll(h => h.IntId == intId && h.Owner == user.Email) == 0) return Error("Záznam historie nebyl nalezen.");
    return Json(new { status = "OK" });
});
api.MapDelete("/call/history/delete-all", async (HttpRequest r) =>
{
    var user = CurrentUser(r);
    if (user == null) return Error("Nepřihlášený uživatel.");
    var id = Str(await Body(r), "id");
    lock (user) store.History.RemoveAll(h => h.CallId == id && h.Owner == user.Email);
    return Json(new { status = "OK" });
});

// ---------------------------------------------------------------- update manifest, upload
// The newest package in the updates folder, SimpleTestGUI-<version>.<ext>, its version read from the
// file name; with no package there is no manifest (404) and the program offers no update.
app.MapGet("/files/zst/update.json", () =>
{
    var latest = (Directory.Exists(updatesDir) ? Directory.GetFiles(updatesDir) : [])
        .Select(f => (File: Path.GetFileName(f), Match: Regex.Match(Path.GetFileName(f), @"^SimpleTestGUI-(\d+(?:\.\d+){1,3})\.[^.]+$")))
        .Where(p => p.Match.Success).OrderByDescending(p => Version.Parse(p.Match.Groups[1].Value)).FirstOrDefault();
    return latest.File == null ? Results.NotFound() : Json(new { version = latest.Match.Groups[1].Value, url = latest.File });
});
app.MapGet("/files/zst/{file}", (string file) =>
{
    var path = Path.Combine(updatesDir, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});
app.MapPost("/FileUploadHandler.ashx", async (HttpRequest r) =>
{
    using var ms = new MemoryStream();
    await r.Body.CopyToAsync(ms);
    if (ms.Length == 0) return Error("Prázdný soubor.");
    var name = NewId() + ".bin";
    store.Uploads[name] = ms.ToArray();
    return Json(new { file = name, size = ms.Length });
});
app.MapGet("/pic/{file}", (string file) => store.Uploads.TryGetValue(file, out var data) ? Results.Bytes(data, "application/octet-stream") : Results.NotFound());

// ---------------------------------------------------------------- Google sign-in stand-in
app.MapGet("/o/oauth2/v2/auth", (string redirect_uri, string state) =>
{
    // A code for the fixed test user is issued at once, with no sign-in page and no check of
    // client_id, redirect_uri or scope. Google's authorization endpoint signs the user in first
    // and rejects a redirect_uri not registered for the client.
    var code = NewId();
    store.Codes[code] = testEmail;
    return Results.Redirect(redirect_uri + "?code=" + code + "&state=" + Uri.EscapeDataString(state ?? ""));
});
app.MapPost("/token", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    // Only the code is checked, and it is removed so it works once; client_id, client_secret,
    // redirect_uri and grant_type are ignored. Google's token endpoint rejects a request whose
    // client or redirect_uri does not match.
    if (!store.Codes.TryRemove(form["code"].ToString(), out var email))
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    var access = NewId();
    store.AccessTokens[access] = email;
    return Json(new { access_token = access, token_type = "Bearer", expires_in = 3600 });
});
app.MapGet("/oauth2/v2/userinfo", (HttpRequest r) =>
{
    var bearer = r.Headers.Authorization.ToString().Replace("Bearer ", "");
    return store.AccessTokens.TryGetValue(bearer, out var email)
        ? Json(new { id = "standin-" + email, email, name = testName, picture = "" })
        : Results.Json(new { error = "invalid_token" }, statusCode: 401);
});

// ---------------------------------------------------------------- Apple sign-in stand-in
// Plays Apple and the vendor's callback page: the program's listener on port 5005 gets the code.
app.MapGet("/auth/authorize", (string state) =>
{
    var code = NewId();
    // The code goes straight to the program's listener at a fixed localhost address, ignoring
    // client_id and redirect_uri and skipping Apple's sign-in, and the names travel as plain query
    // fields. Apple itself returns the code to the client's registered redirect URI.
    store.Codes[code] = testEmail;
    var parts = testName.Split(' ', 2);
    return Results.Redirect("http://localhost:5005/?code=" + code + "&state=" + Uri.EscapeDataString(state ?? "")
        + "&firstName=" + Uri.EscapeDataString(parts[0]) + "&lastName=" + Uri.EscapeDataString(parts.Length > 1 ? parts[1] : ""));
});
app.MapPost("/auth/token", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    // Only the code is checked and client_id and client_secret are ignored, unlike Apple's token
    // endpoint, which verifies the client secret as a signed JWT.
    if (!store.Codes.TryRemove(form["code"].ToString(), out var email))
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    // The id_token is unsigned, with alg none and an empty signature part, and carries only email
    // and sub. Apple signs its id_token with RS256, adds claims such as iss, aud, exp and iat, and
    // also returns an access token with its expiry.
    var idToken = B64("{\"alg\":\"none\"}") + "." + B64(JsonSerializer.Serialize(new { email, sub = "standin-" + email })) + ".";
    return Json(new { id_token = idToken });
});

app.Run();

record Session(User User, string Token, DateTime ValidUntil);

class User
{
    public string Email = "", Name = "", Picture = "", Google = "0", Apple = "0";
    public List<Item> Items = new();
}

record Item
{
    public string Id, Name, ParentId, Timeout, SourceDirs, SourceBody, ResultDirs, ResultBody, Status, Duration, Length;
    public object ToJson() => new
    {
        id = Id, name = Name, parent_id = ParentId, timeout = Timeout ?? "", source_dirs = SourceDirs ?? "", source_body = SourceBody ?? "",
        result_dirs = ResultDirs ?? "", result_body = ResultBody ?? "", status = Status ?? "", duration = Duration ?? "", length = Length ?? ""
    };
    public object ToCallReply() => new
    {
        id_call = Id, call_name = Name, id_proj_zst = ParentId, timeout = Timeout ?? "", source_dirs = SourceDirs ?? "", source_body = SourceBody ?? "",
        result_dirs = ResultDirs ?? "", result_body = ResultBody ?? "", status = Status ?? "", duration = Duration ?? "", length = Length ?? ""
    };
}

record HistoryRecord(int IntId, string CallId, string Owner)
{
    public Dictionary<string, object> Fields { get; init; } = new();
    public Dictionary<string, object> ToJson() => new(Fields) { ["int_id"] = IntId };
}

class Store
{
    public readonly ConcurrentDictionary<string, User> Users = new();
    public readonly ConcurrentDictionary<string, Session> Sessions = new();
    public readonly ConcurrentDictionary<string, string> Codes = new();
    public readonly ConcurrentDictionary<string, string> AccessTokens = new();
    public readonly ConcurrentDictionary<string, byte[]> Uploads = new();
    public readonly List<HistoryRecord> History = new();
    public int LastIntId;
}
