// Stand-in for the family-safety portal (the product's own web server), which can't be had here. It serves only what
// the manager calls: the device API, the plain pages the manager shows, and the /settings-updates SignalR hub.
// Accounts, children and their allow/block lists come from a seed file (--seed, default seed.json beside it); devices,
// check-ins and reports are kept in memory, and GET /api/Recorded lists them.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var seedFile = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var portal = new Portal(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), Portal.Json)!);
builder.Services.AddSingleton(portal);
var app = builder.Build();

app.MapGet("/api/CheckinCurrentUser", (string deviceId, string? computer_name, string? os, string? version, string? user) =>
{
    portal.Checkins.Enqueue(new { deviceId, computer_name, os, version, user, at = DateTime.UtcNow });
    return Results.Json(new { deviceId, registered = portal.Devices.ContainsKey(deviceId) });
});

app.MapGet("/api/GetUsersForDeviceId", (string deviceId) => Results.Json(portal.AssignedUsers(deviceId)));

app.MapPost("/api/SetDesktopSettings", (DesktopSettings settings) =>
{
    var account = portal.Account(settings.Token);
    if (account == null) return Results.Unauthorized();
    portal.Devices[settings.DeviceId] = new Device(settings.DeviceId, settings.Name, settings.Computer_users ?? new(), settings.DeviceBrand, account);
    return Results.Json(new { settings.DeviceId, assignedUsers = portal.AssignedUsers(settings.DeviceId) });
});

app.MapGet("/api/GetChildAccountDevices", (string? token) =>
{
    var account = portal.Account(token);
    return account == null ? Results.Unauthorized() : Results.Json(account.Children.ToDictionary(c => c.Username, c => c.UserId));
});

app.MapGet("/api/GetUserSettingsByDeviceId", (string device_id, string? computer_name, string? username) =>
{
    var settings = portal.Settings(device_id, username);
    return settings == null ? Results.NotFound() : Results.Content(settings, "application/json");
});

app.MapPost("/api/ReportChildStatusProblem", async (HttpRequest request) =>
{
    using var report = await JsonDocument.ParseAsync(request.Body);
    portal.Reports.Enqueue(report.RootElement.Clone());
    return Results.Json(new { stored = portal.Reports.Count });
});

app.MapGet("/api/Recorded", () => Results.Json(new
{
    checkins = portal.Checkins,
    reports = portal.Reports,
    registrations = portal.Registrations,
    devices = portal.Devices.Values.Select(d => new { d.DeviceId, d.Name, d.ComputerUsers, d.DeviceBrand, account = d.Account.Email }),
}));

app.MapGet("/Signin", (string? handler, string? deviceId) =>
{
    if (handler == "Signout") return Page("Signed out", "<p>The parent session has ended.</p>");
    var device = deviceId != null && portal.Devices.TryGetValue(deviceId, out var d) ? $"registered to {d.Account.Email}" : "not registered yet";
    return Page("Sign in", $"<p>Device {E(deviceId)} is {E(device)}.</p><p>Signing in hands the account's token to the app (updateData|token).</p>");
});

app.MapGet("/AssignDesktopUsers", (string? deviceId) =>
{
    if (deviceId == null || !portal.Devices.TryGetValue(deviceId, out var device)) return Page("Assign users", "<p>Unknown device.</p>");
    var rows = device.ComputerUsers.Select(u => $"<li>{E(u)}: {E(device.Account.Children.FirstOrDefault(c => c.Owns(u))?.Username ?? "not assigned")}</li>");
    return Page("Assign users", $"<p>Computer {E(device.Name)}</p><ul>{string.Concat(rows)}</ul>");
});

app.MapGet("/Allow", (string xd) =>
{
    XElement request;
    try { request = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(xd))); }
    catch (Exception ex) when (ex is FormatException or System.Xml.XmlException) { return Results.BadRequest("Unreadable request"); }
    return Page("Ask a parent", $"<p>{E((string?)request.Element("u"))} asks to visit <b>{E((string?)request.Element("url"))}</b> on device {E((string?)request.Element("did"))}.</p>");
});

app.MapHub<SettingsHub>("/settings-updates");
app.Run();

static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

static IResult Page(string title, string body) =>
    Results.Content($"<!DOCTYPE html><html><head><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", "text/html");

class Portal(Seed seed)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public ConcurrentQueue<object> Checkins { get; } = new();
    public ConcurrentQueue<object> Reports { get; } = new();
    public ConcurrentQueue<object> Registrations { get; } = new();
    public ConcurrentDictionary<string, Device> Devices { get; } = new();

    public SeedAccount? Account(string? token) => seed.Accounts.FirstOrDefault(a => token != null && a.Token == token);

    /// <summary>The device's computer usernames that belong to a child of its account; none for an unknown device.</summary>
    public List<string> AssignedUsers(string deviceId) =>
        Devices.TryGetValue(deviceId, out var device)
            ? device.ComputerUsers.Where(u => device.Account.Children.Any(c => c.Owns(u))).ToList()
            : new();

    /// <summary>
    /// AllUserSettings JSON of the children on this device: the one that owns the username if any, else all of them.
    /// Null for an unknown device.
    /// </summary>
    public string? Settings(string deviceId, string? username)
    {
        if (!Devices.TryGetValue(deviceId, out var device)) return null;
        var children = device.Account.Children.Where(c => device.ComputerUsers.Any(c.Owns)).ToList();
        if (username != null && children.Any(c => c.Owns(username))) children = children.Where(c => c.Owns(username)).ToList();

        return JsonSerializer.Serialize(new
        {
            blacklists = children.SelectMany(c => c.Blacklists.Select(url => new { Url = url, UserId = c.UserId })),
            whitelists = children.SelectMany(c => c.Whitelists.Select(url => new { Url = url, IsApproved = true, ChildUserId = c.UserId })),
            computerUsers = children.SelectMany(c => device.ComputerUsers.Where(c.Owns).Select(u => new { computer_username = u, jalvidex_user_id = c.UserId })),
            accessWindows = Array.Empty<object>(),
        });
    }
}

class SettingsHub(Portal portal) : Hub
{
    public Task RegisterDevice(DeviceRegistration device)
    {
        portal.Registrations.Enqueue(device);
        var settings = portal.Settings(device.DeviceId ?? "", device.Name);
        return settings == null
            ? Clients.Caller.SendAsync("RegistrationFailed", $"Device {device.DeviceId} is not registered")
            : Clients.Caller.SendAsync("RegistrationComplete", settings);
    }
}

record Seed(List<SeedAccount> Accounts);

record SeedAccount(string Email, string Token, List<SeedChild> Children);

record SeedChild(string Username, string UserId, List<string> ComputerUsernames, List<string> Whitelists, List<string> Blacklists)
{
    public bool Owns(string computerUser) => ComputerUsernames.Contains(computerUser, StringComparer.OrdinalIgnoreCase);
}

record Device(string DeviceId, string? Name, List<string> ComputerUsers, string? DeviceBrand, SeedAccount Account);

record DesktopSettings(string DeviceId, string? Name, List<string>? Computer_users, string? DeviceBrand, string? Token);

record DeviceRegistration(string? DeviceId, string? DeviceType, string? Name);
