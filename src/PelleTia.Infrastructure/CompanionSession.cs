/*
 * Manages a cookie-based sign-in to a single HTTPS server. The constructor reads the server
 * address from a settings file beside the executable and builds an HttpClient whose handler keeps
 * cookies for every request. LoginAsync posts the credentials and, on success, records the display
 * name and saves the auth cookie encrypted for the current Windows user. RestoreAsync decrypts
 * that file, puts the cookie back into the container and checks it with the server. LogoutAsync
 * and any failed restore delete the file, so callers run RestoreAsync or LoginAsync before using
 * Client for authenticated calls.
 */
using System.Net;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelleTia.Infrastructure;

public sealed record CompanionLoginResult(bool Success, string Message, string DisplayName);

public sealed class CompanionSession : IDisposable
{
    /// <summary>
    /// Extra entropy for Protect and Unprotect; both must use the same bytes, or Unprotect throws a
    /// CryptographicException, which RestoreAsync handles by deleting the file.
    /// </summary>
    private static readonly byte[] SessionEntropy = Encoding.UTF8.GetBytes("PelleTia.Session.v1");
    private readonly string sessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleTia", "session.dat");

    private sealed record Settings(string ServerUrl);
    private sealed record LoginResponse(string Email, string DisplayName);
    public HttpClient Client { get; }
    public string ServerUrl { get; }
    public bool IsConfigured => ServerUrl.Length > 0;
    public bool IsAuthenticated { get; private set; }
    public string DisplayName { get; private set; } = "";
    private readonly HttpClientHandler handler;

    public CompanionSession()
    {
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "companion-settings.json");
        var settings = File.Exists(settingsPath)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            : null;
        // A missing file, a null result, a relative URL or any scheme other than https stops
        // construction; malformed JSON surfaces as a JsonException from Deserialize instead.
        if (settings is null || !Uri.TryCreate(settings.ServerUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Installed server configuration is missing or invalid.");
        }
        ServerUrl = uri.GetLeftPart(UriPartial.Authority);
        // The shared container carries the login cookie on later requests and is where
        // PersistAuthenticationCookie reads it and RestoreAsync puts it back.
        handler = new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true };
        // The trailing slash makes relative paths such as api/v1/auth/login resolve from the
        // server root.
        Client = new HttpClient(handler) { BaseAddress = new Uri(ServerUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(5) };
    }

    public async Task<CompanionLoginResult> LoginAsync(string email, string password, CancellationToken token = default)
    {
        using var response = await Client.PostAsJsonAsync("api/v1/auth/login", new { email, password }, token);
        // 401 and 423 get their own messages; any other failure reports its code, e.g. 500 gives
        // "Sign-in failed (HTTP 500).".
        if (response.StatusCode == HttpStatusCode.Unauthorized) return new(false, "Invalid email or password.", "");
        if (response.StatusCode == HttpStatusCode.Locked) return new(false, "Account temporarily locked. Try again later.", "");
        if (!response.IsSuccessStatusCode) return new(false, $"Sign-in failed (HTTP {(int)response.StatusCode}).", "");
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(token);
        // The typed email is the last fallback for the display name.
        SetAuthenticated(login, email);
        // Runs only after a success status, so a failed sign-in leaves any saved session file as
        // it was.
        PersistAuthenticationCookie();
        return new(true, $"Signed in as {DisplayName}.", DisplayName);
    }

    public async Task<bool> RestoreAsync(CancellationToken token = default)
    {
        // This cookie only identifies the current Companion sign-in; it does not store or cache the password.
        if (!File.Exists(sessionPath)) return false;
        try
        {
            var encoded = await File.ReadAllBytesAsync(sessionPath, token);
            var decoded = JsonSerializer.Deserialize<PersistedCookie>(ProtectedData.Unprotect(encoded, SessionEntropy, DataProtectionScope.CurrentUser));
            // A cookie within one minute of expiry counts as expired, so a restored cookie always
            // has more than a minute left.
            if (decoded is null || decoded.ExpiresUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                ClearPersistedSession();
                return false;
            }
            // Only name and value are restored, attached to the base address.
            handler.CookieContainer.Add(Client.BaseAddress!, new Cookie(decoded.Name, decoded.Value));
            // Asks the server whether the cookie is still valid; any non-success status discards
            // the saved file.
            using var response = await Client.GetAsync("api/v1/auth/me", token);
            if (!response.IsSuccessStatusCode)
            {
                ClearPersistedSession();
                return false;
            }
            var login = await response.Content.ReadFromJsonAsync<LoginResponse>(token);
            // No email is known on restore, so the fallback is empty.
            SetAuthenticated(login, "");
            return true;
        }
        catch (FormatException) { ClearPersistedSession(); return false; }
        catch (JsonException) { ClearPersistedSession(); return false; }
        catch (CryptographicException) { ClearPersistedSession(); return false; }
        catch (IOException) { ClearPersistedSession(); return false; }
    }

    public async Task LogoutAsync(CancellationToken token = default)
    {
        // The finally clears local state and the saved file even if the request throws or is
        // cancelled; the response status is not checked.
        try { await Client.PostAsync("api/v1/auth/logout", null, token); }
        finally { IsAuthenticated = false; DisplayName = ""; ClearPersistedSession(); }
    }

    private void SetAuthenticated(LoginResponse? login, string fallback)
    {
        IsAuthenticated = true;
        // Order is a non-blank DisplayName, then Email, then the fallback; e.g. DisplayName " "
        // with Email "a@b" gives "a@b", and a null login gives the fallback.
        DisplayName = string.IsNullOrWhiteSpace(login?.DisplayName) ? login?.Email ?? fallback : login.DisplayName;
    }

    private sealed record PersistedCookie(string Name, string Value, DateTimeOffset ExpiresUtc);

    private void PersistAuthenticationCookie()
    {
        // ProtectedData is Windows-only, so elsewhere nothing is saved and RestoreAsync finds no
        // file.
        if (!OperatingSystem.IsWindows()) return;
        var cookie = handler.CookieContainer.GetCookies(Client.BaseAddress!).Cast<Cookie>().FirstOrDefault(candidate => candidate.Name.Contains("AltaBex.Auth", StringComparison.Ordinal));
        if (cookie is null || cookie.Expired) return;
        // Session cookies carry DateTime.MinValue as Expires; they are given a local 30-day
        // lifetime.
        var expires = cookie.Expires == DateTime.MinValue ? DateTimeOffset.UtcNow.AddDays(30) : new DateTimeOffset(cookie.Expires.ToUniversalTime());
        var encoded = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new PersistedCookie(cookie.Name, cookie.Value, expires)), SessionEntropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        // Writing a temporary file and moving it over the target means an interrupted write never
        // leaves a truncated session file.
        var temporaryPath = sessionPath + ".tmp";
        File.WriteAllBytes(temporaryPath, encoded);
        File.Move(temporaryPath, sessionPath, true);
    }

    private void ClearPersistedSession()
    {
        // Delete failures are ignored so callers, including the finally in LogoutAsync, do not
        // throw.
        try { if (File.Exists(sessionPath)) File.Delete(sessionPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The handler was passed without a dispose flag, so disposing the client also disposes it and
    /// its cookies.
    /// </summary>
    public void Dispose() => Client.Dispose();
}
