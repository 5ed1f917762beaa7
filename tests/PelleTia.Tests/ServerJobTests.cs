/*
 * Integration tests that run the companion's sign-in, upload, update and sync classes against a
 * live HTTPS server at localhost:5443, on temporary WoW folders built by the Wow helper. Most sync
 * tests follow the same path: sign in through CompanionSession, install the addon over
 * SavedVariables holding chosen sections, run one sync class, then read back the Lua import file
 * it wrote. They check that file with the Lua helper, which rebuilds the escaped form of each key
 * and value.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using PelleTia.Core;
using PelleTia.Desktop.Services;
using PelleTia.Infrastructure;

namespace PelleTia.Tests;

/// <summary>Jobs that talk to the website stand-in, which test.sh starts at https://localhost:5443.</summary>
public class ServerJobTests
{
    /// <summary>
    /// Fails the test at once if the server refuses the login, so later asserts never run on an
    /// unauthenticated client; the caller disposes the returned session.
    /// </summary>
    private static async Task<CompanionSession> SignInAsync()
    {
        var session = new CompanionSession();
        Assert.True((await session.LoginAsync("pelle@altabex.test", "kraken-tide")).Success);
        return session;
    }

    /// <summary>A WoW folder with the addon installed and one account whose SavedVariables hold the given sections.</summary>
    private static async Task<CompanionConfiguration> InstalledAsync(string sections)
    {
        // The given fields are placed inside the AltaBexGuildAuditDB table for account ALPHA, with
        // upload opt-in set. The install has to succeed because Import later reads files from the
        // addon's folder under AddOns.
        var configuration = new CompanionConfiguration { WowRetailDirectory = Wow.Folder(("ALPHA", "AltaBexGuildAuditDB = { " + sections + " }")), EnableDataUpload = true };
        Assert.True((await new AddonManager().InstallOrUpdateAsync(configuration)).Success);
        return configuration;
    }

    /// <summary>
    /// Throws if the sync under test did not write the named file.
    /// </summary>
    private static string Import(CompanionConfiguration configuration, string file) =>
        File.ReadAllText(Path.Combine(configuration.WowRetailDirectory, "_retail_", "Interface", "AddOns", "AltaBexGuildAudit", file));

    /// <summary>A string as the import files write it: every UTF-8 byte as a decimal escape.</summary>
    private static string Lua(string text) => "\"" + string.Concat(Encoding.UTF8.GetBytes(text).Select(b => "\\" + b.ToString("D3"))) + "\"";

    [Fact]
    public async Task SignInRejectsAWrongPasswordThenConnectsAndUploadsThePendingSnapshot()
    {
        var root = Wow.Folder(("ALPHA", Wow.ValidLua));
        // Upload is enabled in the stored configuration before start-up, so the one queued
        // snapshot should reach Uploaded as soon as sign-in succeeds, with no separate sync
        // command.
        var (model, store) = await Wow.StartAsync(root, new CompanionConfiguration { WowRetailDirectory = root, EnableDataUpload = true });
        // With both fields empty, the login is refused before any wrong-password check.
        await model.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Enter your email and password.", model.LoginStatus);
        model.Email = "pelle@altabex.test";
        model.Password = "wrong";
        await model.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Invalid email or password.", model.LoginStatus);
        model.Password = "kraken-tide";
        await model.LoginCommand.ExecuteAsync(null);
        Assert.Equal(("Signed in as Pelle.", "Connected to https://localhost:5443"), (model.LoginStatus, model.ConnectionStatus));
        Assert.Equal("Uploaded", Assert.Single(await new JsonIngestionQueue(store).ReadAsync()).Status);
    }

    [Fact]
    public async Task SessionLocksAfterRepeatedWrongPasswordsAndLogoutEndsTheServerSession()
    {
        using var locked = new CompanionSession();
        CompanionLoginResult result = null!;
        // Six wrong attempts are made; only the last result is kept and must carry the lockout
        // message. This uses a different email from SignInAsync.
        for (var attempt = 0; attempt < 6; attempt++) result = await locked.LoginAsync("tia@altabex.test", "guess");
        Assert.Equal((false, "Account temporarily locked. Try again later."), (result.Success, result.Message));

        using var session = await SignInAsync();
        // The same client gets 200 before logout and 401 after, which shows the server session
        // ended and not just the local flag.
        Assert.Equal(HttpStatusCode.OK, (await session.Client.GetAsync("api/v1/auth/me")).StatusCode);
        await session.LogoutAsync();
        Assert.False(session.IsAuthenticated);
        Assert.Equal(HttpStatusCode.Unauthorized, (await session.Client.GetAsync("api/v1/auth/me")).StatusCode);
    }

    [Fact]
    public async Task SyncNowUploadsTheRegisteredGuildAndSkipsTheUnregisteredOne()
    {
        // CHARLIE's copy renames the guild to Strangers, giving one snapshot for a guild the
        // server does not accept.
        var root = Wow.Folder(("ALPHA", Wow.ValidLua), ("CHARLIE", Wow.ValidLua.Replace("\"AltaBex\"", "\"Strangers\"")));
        var (model, store) = await Wow.StartAsync(root);
        model.Email = "pelle@altabex.test";
        model.Password = "kraken-tide";
        await model.LoginCommand.ExecuteAsync(null);
        // The opt-in is switched on after sign-in; the last assert checks that the view model
        // saved it to the store.
        model.EnableDataUpload = true;
        await model.SyncNowCommand.ExecuteAsync(null);
        Assert.Equal("Uploaded 1; skipped 1 unregistered guild snapshot(s).", model.ConnectionStatus);
        Assert.Equal("0 queued", model.PendingStatus);
        Assert.True((await store.LoadAsync()).EnableDataUpload);
    }

    [Fact]
    public async Task UploadMonitorWaitsForTheQueueASignInAndTheOptInAndKeepsRejectedRecords()
    {
        var store = new JsonConfigurationStore(Wow.Temp());
        var queue = new JsonIngestionQueue(store);
        await queue.ImportAsync(new WowDiscoveryService().FindSavedVariables(Wow.Folder(("ALPHA", Wow.ValidLua)))[0]);
        using var session = new CompanionSession();
        var signedIn = false;
        // The lambda is read on each pass, so flipping the local variable changes the monitor's
        // sign-in answer without a real login.
        using var monitor = new QueueUploadMonitor(store, session.Client, () => signedIn);
        var result = await monitor.UploadPendingAsync();
        Assert.Equal((false, "Sign in before uploading."), (result.Ready, result.Message));
        signedIn = true;
        Assert.Equal("Upload is disabled. Check Allow guild data upload.", (await monitor.UploadPendingAsync()).Message);
        await store.SaveAsync(new CompanionConfiguration { EnableDataUpload = true });
        // While the shared gate is held, the monitor returns a busy message instead of waiting.
        // The release in finally keeps later passes from blocking.
        await QueueFileCoordinator.Gate.WaitAsync();
        try { Assert.Equal("Queue is busy. Try again in a moment.", (await monitor.UploadPendingAsync()).Message); }
        finally { QueueFileCoordinator.Gate.Release(); }

        // Signed in here but not on the server: the 401 keeps the record for the next pass.
        result = await monitor.UploadPendingAsync();
        // Ready is true, one record was pending, none uploaded and one failed, because this client
        // never signed in on the server.
        Assert.Equal((true, 1, 0, 1, "No upload completed. HTTP 401 Unauthorized"), (result.Ready, result.PendingBefore, result.Uploaded, result.Failed, result.Message));
        Assert.Equal("Authentication failed", Assert.Single(await queue.ReadAsync()).Status);

        // A 15-second pass that throws, here on an unreadable queue file, leaves the later passes running.
        var queuePath = Path.Combine(store.DataDirectory, "ingestion", "queue.json");
        // The rows are kept with their status reset to Pending before the file is corrupted, so
        // they can be restored and retried.
        var rows = File.ReadAllText(queuePath).Replace("Authentication failed", "Pending");
        // A lone bracket is unparseable JSON, so any pass that reads the queue now throws.
        File.WriteAllText(queuePath, "[");
        // 17 seconds covers at least one 15-second timer pass on the broken file.
        await Task.Delay(TimeSpan.FromSeconds(17));
        File.WriteAllText(queuePath, rows);
        // Polls for up to 350 × 100 ms = 35 s until a background pass moves the row off Pending.
        // The final assert shows the timer survived the throw and met the 401 again.
        for (var i = 0; i < 350 && (await queue.ReadAsync())[0].Status == "Pending"; i++) await Task.Delay(100);
        Assert.Equal("Authentication failed", Assert.Single(await queue.ReadAsync()).Status);
    }

    [Fact]
    public async Task UpdateServiceFindsTheNewerReleaseAndDownloadsIt()
    {
        var service = new DesktopUpdateService();
        var update = await service.CheckAsync();
        // The server offers 1.1.0; the downloaded file's text is read back to check it arrived
        // whole.
        Assert.Equal("1.1.0", update?.Version);
        var installer = await service.DownloadInstallerAsync(update!, new Progress<int>());
        Assert.StartsWith("Stand-in for the guild website's companion installer", File.ReadAllText(installer));
    }

    [Fact]
    public async Task ChapterPolicySyncUploadsTheNewerLocalPolicyAndStagesTheServerRules()
    {
        // Current Unix milliseconds are used as the revision, so the local policy is newer than
        // anything the server kept from earlier runs.
        var revision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Doubled braces in the interpolated string become literal Lua table braces.
        var configuration = await InstalledAsync($"chapterPolicies = {{ [\"3:12345\"] = {{ revision = {revision}, author = \"Pelle\", openRealms = {{ \"Silvermoon\" }} }} }}");
        using var session = await SignInAsync();
        var message = await new ChapterPolicySync(session.Client, new WowDiscoveryService()).SyncAsync(configuration);
        Assert.Equal("Uploaded 1 chapter policy/policies; staged 1 for /reload. SavedVariables were not modified.", message);
        var import = Import(configuration, "AltaBexChapterImport.lua");
        // For example, Lua("3:12345") gives "\051\058\049\050\051\052\053", one three-digit escape
        // per byte.
        Assert.Contains($"[{Lua("3:12345")}]=", import);
        // Numbers are written bare, not escaped, so the revision appears as plain digits.
        Assert.Contains($"[{Lua("revision")}]={revision},", import);
    }

    [Fact]
    public async Task RaffleSyncPostsTheQueuedOperationsAndStagesTheirResults()
    {
        // The $$ raw string lets {{ }} interpolate while single braces stay Lua. Each operation
        // gets a fresh raffle id and is keyed by its mutation id.
        static string Operation(Guid mutation, long expectedVersion)
        {
            var raffle = Guid.NewGuid();
            return $$"""
                ["{{mutation}}"] = { actorId = "actor-pelle", gameVersion = "retail", mutation = { mutationId = "{{mutation}}", raffleId = "{{raffle}}", action = "save", expectedVersion = {{expectedVersion}},
                  data = { id = "{{raffle}}", guildId = "{{RaffleRules.AltaBexGuild}}", scope = "guild", title = "Mount raffle", status = "active", opensAt = 1, closesAt = 2, gameVersion = "retail", prizes = { { name = "Mount" } } } } },
                """;
        }
        // The assertions expect expectedVersion 0 to be accepted and 3 to come back as a conflict.
        Guid accepted = Guid.NewGuid(), conflict = Guid.NewGuid();
        var configuration = await InstalledAsync($"raffleSync = {{ operations = {{ {Operation(accepted, 0)} {Operation(conflict, 3)} }} }}");
        using var session = await SignInAsync();
        var message = await new RaffleSync(session.Client, new WowDiscoveryService()).SyncAsync(configuration);
        Assert.Equal("Raffles synced: 1 accepted, 1 pending/failed/conflicted. /reload in WoW to apply. Local SavedVariables were kept.", message);
        var import = Import(configuration, "AltaBexRaffleImport.lua");
        // Each result is staged under its own mutation id with its state first.
        Assert.Contains($"[{Lua(accepted.ToString())}]={{[{Lua("state")}]={Lua("accepted")}", import);
        Assert.Contains($"[{Lua(conflict.ToString())}]={{[{Lua("state")}]={Lua("conflict")}", import);
        Assert.Contains($"[{Lua("title")}]={Lua("Mount raffle")}", import);
    }

    [Fact]
    public async Task PlayerCharacterSyncSavesThePendingEditAndStagesEveryRegion()
    {
        using var session = await SignInAsync();
        // The current server revision is read first so baseRevision matches it and the edit is not
        // treated as stale.
        var current = await session.Client.GetFromJsonAsync<PlayerCharacterDownload>("api/v1/player-characters?gameVersion=retail&region=eu", PlayerCharacterCodec.Json);
        var configuration = await InstalledAsync($$"""
            playerCharacters = { ["retail:eu"] = { pending = true, profileId = "profile-pelle", gameVersion = "retail", region = "eu", baseRevision = {{current!.Own.Revision}},
              mainKey = "pelle-argentdawn", manualCharacters = { { name = "Pelle", realm = "Argent Dawn" } }, mutationId = "{{Guid.NewGuid()}}" } }
            """);
        var message = await new PlayerCharacterSync(session.Client, new WowDiscoveryService()).SyncAsync(configuration);
        Assert.Equal("Character links downloaded; /reload in WoW to apply. Your saved character choices are synced.", message);
        var import = Import(configuration, "AltaBexCharacterImport.lua");
        // retail:tw is staged even though only retail:eu was edited.
        Assert.Contains($"[{Lua("retail:tw")}]=", import);
        // After the save, the staged eu revision is one above the server's earlier revision.
        Assert.Contains($"[{Lua("retail:eu")}]={{[{Lua("profileId")}]={Lua("profile-pelle")},[{Lua("gameVersion")}]={Lua("retail")},[{Lua("region")}]={Lua("eu")},[{Lua("revision")}]={current.Own.Revision + 1},", import);
        Assert.Contains($"[{Lua("realm")}]={Lua("Argent Dawn")}", import);
    }
}
