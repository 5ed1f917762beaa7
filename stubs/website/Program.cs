// Stand-in for the guild website: the API that PelleTia calls, with its data read from website.json
// and its state kept in memory, changed by each request.
using System.Security.Cryptography;
using System.Text.Json;
using PelleTia.Core;

const string CookieName = "AltaBex.Auth";
var web = JsonSerializer.Deserialize<WebsiteData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "website.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;
var state = new object();
var sessions = new Dictionary<string, Account>();
var failures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
var lockedUntil = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
var snapshots = new List<Snapshot>();
var raffles = new Dictionary<Guid, RaffleData>();
var receipts = new Dictionary<Guid, RaffleReceipt>();
var policies = new Dictionary<Guid, ChapterPolicyEnvelope>();
var profiles = new Dictionary<string, PlayerCharacterProfile>();

var app = WebApplication.CreateBuilder(args).Build();

Account? Caller(HttpContext http)
{
    lock (state) return http.Request.Cookies.TryGetValue(CookieName, out var token) && sessions.TryGetValue(token, out var account) ? account : null;
}

app.MapPost("api/v1/auth/login", (Login login, HttpContext http) =>
{
    lock (state)
    {
        if (lockedUntil.TryGetValue(login.Email, out var until) && until > DateTimeOffset.UtcNow) return Results.StatusCode(StatusCodes.Status423Locked);
        var account = web.Accounts.FirstOrDefault(a => a.Email.Equals(login.Email, StringComparison.OrdinalIgnoreCase));
        if (account is null || account.Password != login.Password)
        {
            // Five wrong passwords in a row lock the email for a quarter of an hour.
            failures[login.Email] = failures.GetValueOrDefault(login.Email) + 1;
            if (failures[login.Email] >= 5) { lockedUntil[login.Email] = DateTimeOffset.UtcNow.AddMinutes(15); failures.Remove(login.Email); }
            return Results.Unauthorized();
        }
        failures.Remove(login.Email);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        sessions[token] = account;
        http.Response.Cookies.Append(CookieName, token, new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Strict });
        return Results.Ok(new { account.Email, account.DisplayName });
    }
});

// The update check runs before anyone signs in, so the release and its installer are public.
app.MapGet("api/v1/companion/releases/latest", (HttpRequest request) =>
    new { web.Release.Version, InstallerUrl = $"{request.Scheme}://{request.Host}/downloads/{web.Release.Installer}" });
app.MapGet("downloads/{file}", (string file) => file == web.Release.Installer
    ? Results.File(Path.Combine(AppContext.BaseDirectory, "downloads", file), "application/octet-stream")
    : Results.NotFound());

var api = app.MapGroup("api/v1").AddEndpointFilter(async (context, next) =>
    Caller(context.HttpContext) is null ? Results.Unauthorized() : await next(context));

api.MapGet("auth/me", (HttpContext http) => Caller(http) is { } account ? Results.Ok(new { account.Email, account.DisplayName }) : Results.Unauthorized());
api.MapPost("auth/logout", (HttpContext http) =>
{
    lock (state) sessions.Remove(http.Request.Cookies[CookieName]!);
    return Results.NoContent();
});

api.MapPost("snapshots", (Snapshot snapshot) =>
{
    if (!web.Guilds.Any(g => g.Name.Equals(snapshot.GuildName, StringComparison.OrdinalIgnoreCase) && g.Realm.Equals(snapshot.GuildRealm, StringComparison.OrdinalIgnoreCase)))
        return Results.Problem(title: "Guild is not registered.", statusCode: StatusCodes.Status404NotFound, extensions: new Dictionary<string, object?> { ["code"] = "guild_not_registered" });
    lock (state) snapshots.Add(snapshot);
    app.Logger.LogInformation("Snapshot stored: account {Account}, guild {Guild} - {Realm}, captured {Captured:u}, {Bytes} bytes",
        snapshot.Account, snapshot.GuildName, snapshot.GuildRealm, snapshot.CapturedUtc, System.Text.Encoding.UTF8.GetByteCount(snapshot.CapturedText ?? ""));
    return Results.Created();
});

api.MapGet("raffles", (string gameVersion, HttpContext http) =>
{
    lock (state)
        return new RaffleDownload(Caller(http)!.ActorId, gameVersion, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            web.RaffleScopes.Where(s => s.GameVersion == gameVersion).ToArray(),
            raffles.Values.Where(r => r.GameVersion == gameVersion || r.GameVersion == "all").ToArray(),
            new Dictionary<string, RaffleSyncResult>());
});

api.MapPost("raffles/mutations", (RaffleMutation mutation) =>
{
    lock (state)
    {
        // A repeated mutation gets its first receipt back instead of being applied twice.
        if (receipts.TryGetValue(mutation.MutationId, out var receipt)) return Results.Ok(receipt);
        var problem = mutation.Data is null ? "Raffle details are required." : RaffleRules.Validate(mutation.Data);
        if (problem.Length > 0) return Results.BadRequest(new { message = problem });
        var version = raffles.TryGetValue(mutation.RaffleId, out var stored) ? stored.Version : 0;
        if (mutation.ExpectedVersion != version)
            return Results.Conflict(new { message = $"The raffle is at version {version}; refresh it before changing it." });
        mutation.Data!.Version = version + 1;
        mutation.Data.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        raffles[mutation.RaffleId] = mutation.Data;
        receipts[mutation.MutationId] = receipt = new RaffleReceipt(mutation.MutationId, mutation.RaffleId, version + 1, "Raffle saved.");
        return Results.Ok(receipt);
    }
});

// Policies are keyed by the region digit and the Blizzard guild id, such as "3:12345" for an EU guild.
static string Key(Chapter chapter) => (chapter.Region.ToLowerInvariant() switch { "us" => "1", "kr" => "2", "eu" => "3", "tw" => "4", "cn" => "5", _ => "" }) + ":" + chapter.BlizzardGuildId;

api.MapGet("chapters", () => web.Chapters);
api.MapGet("chapter-policies", (string gameVersion) =>
{
    lock (state)
        return web.Chapters.Where(c => c.GameVersion == gameVersion && policies.ContainsKey(c.Id)).ToDictionary(Key, c => policies[c.Id].Policy);
});
api.MapPost("chapters/{id:guid}/policy", (Guid id, ChapterPolicyEnvelope envelope) =>
{
    var chapter = web.Chapters.FirstOrDefault(c => c.Id == id);
    if (chapter is null) return Results.NotFound();
    if (envelope.Key != Key(chapter) || envelope.Policy?.IsValid() != true) return Results.BadRequest(new { message = "The policy is invalid or belongs to another chapter." });
    lock (state)
    {
        if (policies.TryGetValue(id, out var stored) && envelope.Policy.Revision <= stored.Policy.Revision)
            return Results.Conflict(new { message = $"The chapter already has revision {stored.Policy.Revision}." });
        policies[id] = envelope;
    }
    return Results.Ok();
});

PlayerCharacterProfile Profile(Account account, string game, string region) =>
    profiles.GetValueOrDefault($"{account.ProfileId}|{game}|{region}") ?? new PlayerCharacterProfile(account.ProfileId, game, region, 0, "", []);

api.MapGet("player-characters", (string gameVersion, string region, HttpContext http) =>
{
    lock (state)
        return new PlayerCharacterDownload(Profile(Caller(http)!, gameVersion, region), new Dictionary<string, Dictionary<string, GuildCharacterLink>>());
});
api.MapPost("player-characters", (PlayerCharacterEdit edit, HttpContext http) =>
{
    var account = Caller(http)!;
    if (!PlayerCharacterCodec.ValidScope(edit.GameVersion, edit.Region) || edit.ManualCharacters.Any(c => !c.IsValid()))
        return Results.BadRequest(new { message = "Choose a valid game, region and character names." });
    lock (state)
    {
        var current = Profile(account, edit.GameVersion, edit.Region);
        if (edit.BaseRevision != current.Revision)
            return Results.Conflict(new { message = "Your characters changed on the website; sync again before editing." });
        var saved = current with { Revision = current.Revision + 1, MainKey = edit.MainKey, Characters = edit.ManualCharacters, MutationId = edit.MutationId };
        profiles[$"{account.ProfileId}|{edit.GameVersion}|{edit.Region}"] = saved;
        return Results.Ok(saved);
    }
});

app.Run("https://localhost:5443");

record Account(string Email, string Password, string DisplayName, string ActorId, string ProfileId);
record Guild(string Name, string Realm);
record Chapter(Guid Id, string BlizzardGuildId, string Region, string GameVersion);
record Release(string Version, string Installer);
record WebsiteData(Account[] Accounts, Guild[] Guilds, Chapter[] Chapters, RaffleScope[] RaffleScopes, Release Release);
record Login(string Email, string Password);
record Snapshot(string Account, string GameVersion, string GuildName, string GuildRealm, DateTimeOffset CapturedUtc, string? CapturedText);
