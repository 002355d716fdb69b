// A stand-in for the Feishu open platform and its passport sign-in, for running this library here.
// It serves only what OpenFeishuHandle calls, from the app, the signed-in user, the departments and the users of a
// data file (setting "directory", directory.json beside this file by default), in pages of at most "max_page_size"
// (50 by default); sign-in codes, tokens and messages live in memory.
// Start: dotnet run --project stubs/FeishuStub -- --urls http://127.0.0.1:5080 [--directory file] [--max_page_size n]
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

// Each route works from the directory loaded at start and the in-memory maps below. The authorize
// route ties a new code to the directory's signed-in user, and the token route consumes that code
// once, keeping a refresh token and minting access tokens from it. User routes accept only those
// access tokens, while contact and message routes accept only tenant tokens. A sent message is
// remembered so that only it can later be made urgent.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var directory = JsonNode.Parse(File.ReadAllText(app.Configuration["directory"] ?? Path.Combine(AppContext.BaseDirectory, "directory.json")))!;
var maxPageSize = app.Configuration.GetValue("max_page_size", 50);
var feishuApp = directory["app"]!;
var departments = directory["departments"]!.AsArray().Select(d => d!).ToList();
var users = directory["users"]!.AsArray().Select(u => u!).ToList();
var codes = new ConcurrentDictionary<string, string>();         // sign-in code -> open_id, used once
var refreshTokens = new ConcurrentDictionary<string, string>(); // refresh token -> open_id
var userTokens = new ConcurrentDictionary<string, string>();    // user access token -> open_id
var tenantTokens = new ConcurrentDictionary<string, bool>();
var messages = new ConcurrentDictionary<string, string>();      // message_id -> receiver's open_id

string Str(JsonNode? node, string key) => node?[key]?.GetValue<string>() ?? "";
string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N");
JsonNode? UserById(string? openId) => users.FirstOrDefault(u => Str(u, "open_id") == openId);
bool KnownDepartment(string id) => id == "0" || departments.Any(d => Str(d, "open_department_id") == id);
string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : null;
bool IsTenant(HttpRequest request) => Bearer(request) is { } token && tenantTokens.ContainsKey(token);
string? SignedInUser(HttpRequest request) => Bearer(request) is { } token && userTokens.TryGetValue(token, out var openId) ? openId : null;
IResult Answer(object data) => Results.Json(new { code = 0, msg = "success", data });
IResult Refuse(int code, string msg) => Results.Json(new { code, msg, data = new { } }, statusCode: 400);
IResult Page(List<JsonNode> items, HttpRequest request)
{
    var size = int.TryParse(request.Query["page_size"], out var asked) && asked > 0 ? Math.Min(asked, maxPageSize) : maxPageSize;
    var start = int.TryParse(request.Query["page_token"], out var token) ? token : 0;
    var more = start + size < items.Count;
    return Answer(new { has_more = more, page_token = more ? (start + size).ToString() : null, items = items.Skip(start).Take(size) });
}

// This route redirects at once with a code for the fixed signed-in user, whereas the real passport
// first shows the user a sign-in page.
app.MapGet("/suite/passport/oauth/authorize", (string client_id, string redirect_uri, string? state) =>
{
    if (client_id != Str(feishuApp, "app_id"))
    {
        return Results.BadRequest(new { error = "invalid_client" });
    }
    var code = NewId("code_");
    codes[code] = Str(directory, "signed_in_user");
    var separator = redirect_uri.Contains('?') ? '&' : '?';
    return Results.Redirect($"{redirect_uri}{separator}code={code}&state={Uri.EscapeDataString(state ?? "")}");
});

app.MapPost("/suite/passport/oauth/token", (JsonObject body) =>
{
    var grantType = Str(body, "grant_type");
    var refreshToken = Str(body, "refresh_token");
    string? openId;
    if (grantType == "authorization_code" && Str(body, "client_id") == Str(feishuApp, "app_id")
        && Str(body, "client_secret") == Str(feishuApp, "app_secret") && codes.TryRemove(Str(body, "code"), out openId))
    {
        refreshToken = NewId("ur-");
        refreshTokens[refreshToken] = openId;
    }
    else if (grantType != "refresh_token" || !refreshTokens.TryGetValue(refreshToken, out openId))
    {
        return Results.BadRequest(new { error = "invalid_grant" });
    }
    // The expiry values sent here and with tenant tokens are never checked, so tokens stay valid
    // until the stub stops, unlike Feishu's, which lapse.
    var accessToken = NewId("u-");
    userTokens[accessToken] = openId;
    return Results.Json(new { access_token = accessToken, refresh_token = refreshToken, token_type = "Bearer", expires_in = 7200, refresh_expires_in = 2592000 });
});

app.MapGet("/suite/passport/oauth/userinfo", (HttpRequest request) =>
{
    if (UserById(SignedInUser(request)) is not { } user)
    {
        return Results.Unauthorized();
    }
    var avatar = user["avatar"];
    return Results.Json(new
    {
        sub = Str(user, "open_id"), name = Str(user, "name"), en_name = Str(user, "en_name"), tenant_key = Str(feishuApp, "tenant_key"),
        picture = Str(avatar, "avatar_origin"), avatar_url = Str(avatar, "avatar_origin"), avatar_thumb = Str(avatar, "avatar_72"),
        avatar_middle = Str(avatar, "avatar_240"), avatar_big = Str(avatar, "avatar_640"),
        open_id = Str(user, "open_id"), union_id = Str(user, "union_id"), mobile = Str(user, "mobile")
    });
});

app.MapPost("/open-apis/auth/v3/tenant_access_token/internal", (JsonObject body) =>
{
    if (Str(body, "app_id") != Str(feishuApp, "app_id") || Str(body, "app_secret") != Str(feishuApp, "app_secret"))
    {
        return Refuse(10014, "app_id or app_secret is invalid");
    }
    var token = NewId("t-");
    tenantTokens[token] = true;
    return Results.Json(new { code = 0, msg = "ok", tenant_access_token = token, expire = 7200 });
});

app.MapPost("/open-apis/contact/v3/departments/search", (HttpRequest request, JsonObject body) =>
    SignedInUser(request) == null
        ? Results.Unauthorized()
        : Answer(new { has_more = false, items = departments.Where(d => Str(d, "name").Contains(Str(body, "query"))) }));

app.MapGet("/open-apis/contact/v3/departments/{id}/children", (string id, bool? fetch_child, HttpRequest request) =>
{
    if (!IsTenant(request))
    {
        return Results.Unauthorized();
    }
    if (!KnownDepartment(id))
    {
        return Refuse(40004, "no such department");
    }
    var found = new List<JsonNode>();
    void Collect(string parent)
    {
        foreach (var department in departments.Where(d => Str(d, "parent_department_id") == parent))
        {
            found.Add(department);
            if (fetch_child == true)
            {
                Collect(Str(department, "open_department_id"));
            }
        }
    }
    Collect(id);
    return Page(found, request);
});

app.MapGet("/open-apis/contact/v3/users/find_by_department", (string department_id, HttpRequest request) =>
{
    if (!IsTenant(request))
    {
        return Results.Unauthorized();
    }
    if (!KnownDepartment(department_id))
    {
        return Refuse(40004, "no such department");
    }
    return Page(users.Where(u => u["department_ids"]!.AsArray().Any(d => d!.GetValue<string>() == department_id)).ToList(), request);
});

app.MapPost("/open-apis/im/v1/messages", (HttpRequest request, JsonObject body) =>
{
    if (!IsTenant(request))
    {
        return Results.Unauthorized();
    }
    var receiver = Str(body, "receive_id");
    if (UserById(receiver) == null)
    {
        return Refuse(230013, $"the receiver {receiver} is outside the app's availability");
    }
    var messageId = NewId("om_");
    messages[messageId] = receiver;
    Console.WriteLine($"message {messageId} to {receiver}: {Str(body, "msg_type")} {Str(body, "content")}");
    return Answer(new
    {
        message_id = messageId, chat_id = "oc_" + receiver, msg_type = Str(body, "msg_type"), body = new { content = Str(body, "content") },
        sender = new { id = Str(feishuApp, "app_id"), id_type = "app_id", sender_type = "app", tenant_key = Str(feishuApp, "tenant_key") },
        create_time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
    });
});

app.MapPatch("/open-apis/im/v1/messages/{id}/{mode:regex(^urgent_(app|sms|phone)$)}", (string id, string mode, HttpRequest request, JsonObject body) =>
{
    if (!IsTenant(request))
    {
        return Results.Unauthorized();
    }
    if (!messages.TryGetValue(id, out var receiver))
    {
        return Refuse(230001, $"no such message {id}");
    }
    var ids = body["user_id_list"]?.AsArray().Select(n => n!.GetValue<string>()).ToList() ?? new List<string>();
    foreach (var openId in ids.Where(i => i == receiver))
    {
        Console.WriteLine($"{mode}: message {id} to {openId}");
    }
    return Answer(new { invalid_user_id_list = ids.Where(i => i != receiver) });
});

app.Run();
