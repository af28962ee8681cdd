// Stand-in for the VPN provider's account and server API, which can't be had here. It answers the
// requests that the app's ApiManager and DataFetch make, on 127.0.0.1, from data.json beside it:
// accounts and their passwords, the server list, OpenVPN templates, GeoIP table and newest version.
// Tokens from sign-in must be carried by the account calls. A changed password is kept, support
// tickets are kept with their files, and WireGuard configs are made per account and server.
// Services are billing data: no account's service is active unless a test calls ActivateService.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Calrivel.Stubs;

public class ApiServer : IAsyncDisposable
{
    private readonly string folder;
    private readonly ConcurrentDictionary<string, JsonObject> tokens = new();
    private WebApplication app;

    public JsonObject Data { get; }

    /// <summary>
    /// Each ticket: email, name, subject, body, and attachments as {name, content}.
    /// </summary>
    public List<JsonObject> Tickets { get; } = new();

    public ApiServer(string folder)
    {
        this.folder = folder;
        Data = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "data.json"))).AsObject();
    }

    public string Url { get; private set; }

    public async Task StartAsync(int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        app = builder.Build();
        Map();
        await app.StartAsync();
        Url = $"http://127.0.0.1:{port}/";
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    /// <summary>
    /// Billing: gives the account an active service.
    /// </summary>
    public void ActivateService(string email) => FindAccount(email)["service"]["status"] = "Active";

    private JsonObject FindAccount(string email) =>
        Data["accounts"].AsArray().Select(a => a.AsObject()).FirstOrDefault(a => string.Equals((string)a["email"], email, StringComparison.OrdinalIgnoreCase));

    private JsonObject Server(long id) => Data["servers"].AsArray().Select(s => s.AsObject()).FirstOrDefault(s => (long)s["id"] == id);

    private JsonObject Account(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out JsonObject account) ? account : null;
    }

    private static IResult Success(JsonNode data) => Results.Json(new JsonObject { ["success"] = data });

    private static IResult Failure(int status, string message) => Results.Json(new JsonObject { ["error"] = "failed", ["message"] = message }, statusCode: status);

    private static IResult Unauthorized() => Failure(401, "Sign in first.");

    /// <summary>
    /// A stable key of 32 bytes, derived from the text.
    /// </summary>
    private static string Key(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private void Map()
    {
        app.MapGet("/ping", (HttpContext context) => Results.Json(new JsonObject
        {
            ["request_ip"] = context.Connection.RemoteIpAddress.MapToIPv4().ToString(),
            ["authenticated"] = Account(context) != null
        }));

        app.MapPost("/oauth/token", async (HttpContext context) =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            JsonObject account = FindAccount(form["username"]);
            if (account == null || (string)account["password"] != form["password"])
                return Failure(401, "The e-mail address or the password is wrong.");
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tokens[token] = account;
            return Results.Json(new JsonObject { ["token_type"] = "Bearer", ["access_token"] = token, ["expires_in"] = 3600, ["refresh_token"] = Key(token) });
        });

        app.MapGet("/servers", (HttpContext context) => Account(context) == null ? Unauthorized() : Success(Data["servers"].DeepClone()));

        app.MapGet("/servers/{id}/openvpn", (HttpContext context, long id) =>
        {
            if (Account(context) == null)
                return Unauthorized();
            if (Server(id) == null)
                return Failure(404, "No such server.");
            return Success(new JsonObject
            {
                ["tcp"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)Data["openvpn"]["tcp"])),
                ["udp"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)Data["openvpn"]["udp"]))
            });
        });

        app.MapGet("/servers/{id}/wireguard", (HttpContext context, long id) =>
        {
            JsonObject account = Account(context);
            JsonObject server = Server(id);
            if (account == null)
                return Unauthorized();
            if (server == null)
                return Failure(404, "No such server.");
            int index = Data["accounts"].AsArray().IndexOf(account);
            JsonNode wireguard = Data["wireguard"];
            return Success(new JsonObject
            {
                ["config"] = new JsonObject
                {
                    ["interface"] = new JsonObject
                    {
                        ["private_key"] = Key((string)account["email"] + "/" + id),
                        ["address"] = $"10.64.{index + 1}.{id % 250 + 2}/32",
                        ["dns"] = (string)wireguard["dns"]
                    },
                    ["peer"] = new JsonObject
                    {
                        ["public_key"] = Key("server/" + id),
                        ["allowed_ips"] = (string)wireguard["allowed_ips"],
                        ["endpoint"] = $"{server["ip_address"]}:{wireguard["port"]}",
                        ["persistent_keepalive"] = (string)wireguard["persistent_keepalive"]
                    }
                }
            });
        });

        app.MapGet("/account/services", (HttpContext context) => Account(context) is JsonObject account ? Success(new JsonArray(account["service"].DeepClone())) : Unauthorized());
        app.MapGet("/account/product", (HttpContext context) => Account(context) is JsonObject account ? Success(new JsonObject { ["product"] = account["product"].DeepClone() }) : Unauthorized());
        app.MapGet("/account/profile", (HttpContext context) => Account(context) is JsonObject account ? Success(new JsonObject { ["email"] = (string)account["email"], ["fullname"] = (string)account["fullname"] }) : Unauthorized());

        app.MapPost("/account/password", async (HttpContext context) =>
        {
            JsonObject account = Account(context);
            if (account == null)
                return Unauthorized();
            string password = (await context.Request.ReadFormAsync())["password"];
            if (string.IsNullOrWhiteSpace(password))
                return Failure(422, "The new password is empty.");
            account["password"] = password;
            return Success(new JsonObject { ["status"] = "updated" });
        });

        app.MapPost("/support/ticket", async (HttpContext context) =>
        {
            if (Account(context) == null)
                return Unauthorized();
            IFormCollection form = await context.Request.ReadFormAsync();
            JsonArray attachments = new();
            foreach (IFormFile file in form.Files)
            {
                using StreamReader reader = new(file.OpenReadStream());
                attachments.Add(new JsonObject { ["name"] = file.FileName, ["content"] = await reader.ReadToEndAsync() });
            }
            JsonObject ticket = new() { ["email"] = (string)form["email"], ["name"] = (string)form["name"], ["subject"] = (string)form["subject"], ["body"] = (string)form["body"], ["attachments"] = attachments };
            int number;
            lock (Tickets)
            {
                Tickets.Add(ticket);
                number = Tickets.Count;
            }
            return Success(new JsonObject { ["message"] = $"Thank you. Your ticket #{number} has been received." });
        });

        app.MapGet("/geoip", (HttpContext context) =>
        {
            string ip = context.Connection.RemoteIpAddress.MapToIPv4().ToString();
            JsonNode place = Data["geoip"].AsArray().FirstOrDefault(g => (string)g["ip"] == ip);
            if (place == null)
                return Failure(404, "The address " + ip + " is not in the table.");
            return Success(new JsonObject { ["ipAddress"] = ip, ["countryCode"] = (string)place["countryCode"], ["country"] = (string)place["country"], ["city"] = (string)place["city"] });
        });

        app.MapGet("/version", () => Success(new JsonObject { ["version"] = (string)Data["version"]["version"], ["releasenotes"] = (string)Data["version"]["releasenotes"] }));
        app.MapGet("/version/installer", () => Results.File(Path.Combine(folder, (string)Data["version"]["installer"]), "application/octet-stream"));
    }
}
