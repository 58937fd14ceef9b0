/*
 * Talks to the auth endpoints on the API and web hosts over one shared HttpClient. Each public
 * call builds a request, which is a JSON body from JsonRequest plus a Bearer header where needed,
 * and passes it through SendRawAsync. SendRawAsync turns network failures and timeouts into
 * AuthTransportException. EnsureSuccessAsync then turns a non-success status into
 * AuthProblemException or AuthUnexpectedStatusException. SendAsync adds typed body reading on top.
 * SignOutAsync and SeedWebSessionAsync call the lower two steps directly because they read no
 * typed body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsavio.Core.Auth;

/// <summary>
/// Shape returned by both the code exchange and the refresh. The explicit snake_case names decide
/// which JSON keys bind, because the Web defaults would otherwise look for camelCase keys.
/// </summary>
public sealed record SessionTokens(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("workspace_id")] string WorkspaceId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("access_exp")] long AccessExp,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("refresh_exp")] long RefreshExp,
    [property: JsonPropertyName("timezone")] string Timezone);

/// <summary>
/// Body of the /me call. The nested records bind their snake_case keys the same way.
/// </summary>
public sealed record MeSnapshot(
    [property: JsonPropertyName("user")] MeUser User,
    [property: JsonPropertyName("onboarding")] MeOnboarding Onboarding);

public sealed record MeUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email);

public sealed record MeOnboarding(
    [property: JsonPropertyName("is_completed")] bool IsCompleted);

/// BFF auth plumbing. Codes and tokens ride the JSON body.
public sealed class AuthClient
{
    // Web defaults for reading response and error bodies.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly WelsavioEnvironment _env;

    public AuthClient(HttpClient http, WelsavioEnvironment env)
    {
        _http = http;
        _env = env;
    }

    /// POST /auth/desktop/token → fresh session.
    public Task<SessionTokens> ExchangeAsync(
        string code, string verifier, CancellationToken ct = default) =>
        PostAsync<SessionTokens>(
            _env.ApiV2("/auth/desktop/token"),
            new() { ["code"] = code, ["code_verifier"] = verifier },
            bearer: null, ct);

    /// POST /auth/refresh: rotated tokens.
    public Task<SessionTokens> RefreshAsync(string refreshToken, CancellationToken ct = default) =>
        PostAsync<SessionTokens>(
            _env.ApiV2("/auth/refresh"),
            new() { ["refresh_token"] = refreshToken },
            bearer: null, ct);

    /// GET /me: current user and onboarding snapshot.
    public async Task<MeSnapshot> FetchMeAsync(string accessToken, CancellationToken ct = default)
    {
        // The request is disposed when the method returns, which happens only after SendAsync has
        // finished reading the body.
        using var request = new HttpRequestMessage(HttpMethod.Get, _env.ApiV2("/me"));
        request.Headers.Authorization = new("Bearer", accessToken);
        return await SendAsync<MeSnapshot>(request, ct).ConfigureAwait(false);
    }

    /// POST /auth/signout: revoke the refresh token server-side.
    public async Task SignOutAsync(
        string refreshToken, string accessToken, CancellationToken ct = default)
    {
        // No typed body is read here because success is the only result. A non-success status
        // still throws through EnsureSuccessAsync.
        using var request = JsonRequest(
            HttpMethod.Post,
            _env.ApiV2("/auth/signout"),
            new() { ["refresh_token"] = refreshToken });
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await SendRawAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    /// POST api/bff/auth/desktop/seed-session on the web host. The access token goes in
    /// the JSON body; the cookies the response sets are parsed and returned.
    public async Task<IReadOnlyList<SeedCookie>> SeedWebSessionAsync(
        string accessToken, CancellationToken ct = default)
    {
        // This goes to the web host, not the API host, so it uses _env.Web instead of ApiV2.
        Uri url = _env.Web("api/bff/auth/desktop/seed-session");
        using var request = JsonRequest(HttpMethod.Post, url,
            new() { ["access_token"] = accessToken });
        // Mark the request as coming from the desktop app.
        request.Headers.Add("x-welsavio-desktop", "1");
        using var response = await SendRawAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        // Cookies come only from the response headers. When none are set, an empty array is
        // returned instead of null, so the caller always gets a list.
        return response.Headers.TryGetValues("Set-Cookie", out var setCookie)
            ? SetCookieParser.ParseAll(setCookie)
            : Array.Empty<SeedCookie>();
    }

    /// <summary>
    /// Shared by the exchange and the refresh, which both pass a null bearer and so send no
    /// Authorization header.
    /// </summary>
    private async Task<T> PostAsync<T>(
        Uri url, Dictionary<string, string> body, string? bearer, CancellationToken ct)
    {
        using var request = JsonRequest(HttpMethod.Post, url, body);
        if (bearer is not null)
            request.Headers.Authorization = new("Bearer", bearer);
        return await SendAsync<T>(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The body is a flat string-to-string map serialized with default options, so keys go out
    /// exactly as written, for example code_verifier.
    /// </summary>
    private static HttpRequestMessage JsonRequest(
        HttpMethod method, Uri url, Dictionary<string, string> body) =>
        new(method, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"),
        };

    /// <summary>
    /// The typed body is read only after EnsureSuccessAsync, so an error status never reaches
    /// deserialization. A JSON null body hits the ?? branch, and malformed JSON is caught as
    /// JsonException. Both cases surface as AuthTransportException, so callers see one exception
    /// type for unreadable payloads.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await SendRawAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
                   ?? throw new AuthTransportException(new JsonException("empty body"));
        }
        catch (JsonException typing)
        {
            throw new AuthTransportException(typing);
        }
    }

    private async Task<HttpResponseMessage> SendRawAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            // Errors raised by HttpClient itself are wrapped here, and any other exception type
            // passes through unchanged.
            return await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException transport)
        {
            throw new AuthTransportException(transport);
        }
        catch (TaskCanceledException timeout) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException. The filter wraps it
            // only when the caller's token was not cancelled, so a real caller cancellation
            // propagates unchanged.
            throw new AuthTransportException(timeout);
        }
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        // Tries to read an error body in problem form. For example, a 502 HTML page from a proxy
        // fails to parse, problem stays null, and AuthUnexpectedStatusException(502) is thrown.
        ProblemDetails? problem = null;
        try
        {
            problem = await response.Content.ReadFromJsonAsync<ProblemDetails>(Json, ct)
                .ConfigureAwait(false);
        }
        catch (Exception parse) when (parse is JsonException or NotSupportedException)
        {
            // Non-problem body (proxy error page): treat as unexpected status below.
        }

        // A parsed problem with a null Code counts as no problem and falls through to the
        // status-only exception.
        if (problem?.Code is not null)
            throw new AuthProblemException(problem);

        throw new AuthUnexpectedStatusException((int)response.StatusCode);
    }
}
