/*
 * Tests browser sign-in and the stored-session lifecycle against an in-memory HTTP handler and
 * token store. Each test builds the same AuthClient, SessionManager and LoginFlow over one FakeApi
 * and scripts replies per path through FakeApi.Answer. It then asserts on the requests FakeApi
 * recorded (path, body, bearer), on session state and on the stored refresh token. Fixtures name
 * refresh tokens r0, r1 and r2, and each access token is "access-" plus its refresh token, so a
 * bearer shows which rotation issued it. Hold freezes replies so a test can watch concurrent
 * callers, or a sign-out, while a rotation is in flight.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;
using Welsavio.Core;
using Welsavio.Core.Auth;

namespace WelsavioCore.Tests;

/// Browser sign-in and the stored session, composed as the shell's ShellServices does.
public sealed class AuthTests
{
    /// <summary>
    /// Paths that Answer switches on and that tests look up in the recorded calls; only the
    /// absolute path is compared, so the base address plays no part.
    /// </summary>
    private const string Token = "/api/v2/auth/desktop/token";
    private const string Refresh = "/api/v2/auth/refresh";
    private const string Me = "/api/v2/me";
    private const string SignOut = "/api/v2/auth/signout";

    /// <summary>
    /// Fresh for each test, since xUnit builds a new instance per test; _store holds the one
    /// refresh token the session persists.
    /// </summary>
    private readonly FakeApi _api = new();
    private readonly MemoryTokenStore _store = new();
    private readonly SessionManager _session;
    private readonly LoginFlow _login;

    /// <summary>
    /// All three objects share one client, so sign-in, restore, renewal and sign-out requests all
    /// land in _api, and the session's Save and Delete show up in _store.Value.
    /// </summary>
    public AuthTests()
    {
        var env = new WelsavioEnvironment(new Uri("https://api.test/"), new Uri("https://web.test/"));
        var client = new AuthClient(new HttpClient(_api), env);
        _session = new SessionManager(client, _store);
        _login = new LoginFlow(env, client, _session);
    }

    // --- browser sign-in ---

    [Theory]
    [InlineData(true, AuthState.SignedIn)]
    [InlineData(false, AuthState.NeedsOnboarding)]
    public async Task Browser_sign_in_exchanges_the_code_with_its_verifier_and_gates_on_me(bool onboarded, AuthState expected)
    {
        // MeDone contains the word true only in is_completed, so the Replace flips just the
        // onboarding flag that picks SignedIn or NeedsOnboarding.
        _api.Answer = path => path switch
        {
            Token => Json(Tokens("r1")),
            Me => Json(MeDone.Replace("true", onboarded ? "true" : "false")),
            _ => new(HttpStatusCode.NotFound),
        };

        Uri authorize = _login.BeginBrowserSignIn();
        NameValueCollection query = HttpUtility.ParseQueryString(authorize.Query);
        // Starting sign-in yields an authorize page on the web host with an S256 challenge and
        // marks the flow as waiting for the browser.
        Assert.Equal(("web.test", "S256", true), (authorize.Host, query["code_challenge_method"], _login.AwaitingBrowser));

        // The state read back from the authorize URL is echoed so the callback matches; true means
        // the flow consumed it.
        Assert.True(await _login.HandleCallbackAsync(Callback("c1", query["state"]!)));

        JsonElement exchange = JsonDocument.Parse(_api.Body(Token)).RootElement;
        Assert.Equal("c1", exchange.GetProperty("code").GetString());
        // The verifier posted to the token endpoint must hash to the challenge sent earlier, which
        // ties the exchange to this attempt.
        Assert.Equal(query["code_challenge"], PkcePair.ChallengeFor(exchange.GetProperty("code_verifier").GetString()!));
        // Tokens("r1") issued access-r1, so the onboarding check used the freshly exchanged access
        // token.
        Assert.Equal("access-r1", _api.Bearer(Me));
        Assert.Equal((expected, "a@b.test", "r1"), (_session.State, _session.UserEmail, _store.Value));
        Assert.Equal((LoginError.None, false, false), (_login.Error, _login.AwaitingBrowser, _login.IsExchanging));
    }

    [Theory]
    [InlineData("code=c1&state=forged", LoginError.StateMismatch)]
    [InlineData("state={state}", LoginError.InvalidResponse)]
    public async Task A_bad_callback_fails_without_exchanging_and_ends_the_attempt(string query, LoginError expected)
    {
        // Arms a sign-in and keeps its genuine state, which replaces the {state} placeholder in
        // the second case.
        string state = HttpUtility.ParseQueryString(_login.BeginBrowserSignIn().Query)["state"]!;

        // The first case has a code but the wrong state; the second has the right state but no
        // code.
        Assert.True(await _login.HandleCallbackAsync(new Uri("welsavio://auth/callback?" + query.Replace("{state}", state))));
        Assert.Equal(expected, _login.Error);

        // The genuine callback arriving afterwards finds nothing armed.
        Assert.False(await _login.HandleCallbackAsync(Callback("c1", state)));
        // Neither the bad callback nor the later genuine one reached any endpoint.
        Assert.Empty(_api.Calls);
    }

    [Fact]
    public async Task A_callback_nothing_asked_for_is_ignored()
    {
        Assert.False(await _login.HandleCallbackAsync(Callback("c1", "s1")));

        Assert.Empty(_api.Calls);
        // With no restore run yet, the session stays in its starting Loading state.
        Assert.Equal((AuthState.Loading, LoginError.None), (_session.State, _login.Error));
    }

    [Theory]
    [InlineData(400, """{"status":400,"code":"auth.desktop_code_reused"}""", LoginError.LinkExpired)]
    [InlineData(502, "<html>Bad gateway</html>", LoginError.ExchangeFailed)]
    public async Task A_rejected_exchange_reports_the_error_and_adopts_nothing(int status, string body, LoginError expected)
    {
        // Every path gets the same failing reply, so the test only passes if the flow stops after
        // the token call.
        _api.Answer = _ => Json(body, status);
        string state = HttpUtility.ParseQueryString(_login.BeginBrowserSignIn().Query)["state"]!;

        Assert.True(await _login.HandleCallbackAsync(Callback("c1", state)));

        // A known error code maps to LinkExpired, while a non-JSON gateway page falls back to
        // ExchangeFailed.
        Assert.Equal((expected, false), (_login.Error, _login.IsExchanging));
        Assert.Equal(new[] { Token }, _api.Calls);
        Assert.Null(_store.Value);
    }

    // --- the stored session ---

    [Fact]
    public async Task A_stored_session_is_rotated_then_gated()
    {
        await RestoreAsync();

        // Restore posts the stored r0 in the body with no bearer, then gates on me with the
        // rotated access token.
        Assert.Equal("r0", JsonDocument.Parse(_api.Body(Refresh)).RootElement.GetProperty("refresh_token").GetString());
        Assert.Null(_api.Bearer(Refresh));
        Assert.Equal("access-r1", _api.Bearer(Me));
        Assert.Equal((AuthState.SignedIn, "r1"), (_session.State, _store.Value));
    }

    [Theory]
    [InlineData("auth.refresh_reused", null)]
    [InlineData(null, "r0")]   // no response at all: the token was never spent
    public async Task A_failed_restore_signs_out_and_keeps_the_token_only_when_it_is_not_terminal(string? code, string? kept)
    {
        _store.Value = "r0";
        // A null code makes the handler throw, which reaches the session as a transport failure;
        // otherwise a 401 carries the code.
        _api.Answer = _ => code is null
            ? throw new HttpRequestException("offline")
            : Json($$"""{"status":401,"code":"{{code}}"}""", 401);

        await _session.RestoreAsync();

        // Only a terminal code deletes r0; after a transport failure it stays stored for a later
        // restore. In both cases no me call follows.
        Assert.Equal((AuthState.SignedOut, kept), (_session.State, _store.Value));
        Assert.Equal(new[] { Refresh }, _api.Calls);
    }

    [Fact]
    public async Task Renewing_keeps_the_session_on_a_transport_error_and_signs_out_on_a_terminal_code()
    {
        await RestoreAsync();

        // Access-r1 still has about an hour left, so after the failed renewal it is served without
        // another refresh.
        _api.Answer = _ => throw new HttpRequestException("offline");
        Assert.False(await _session.RenewAsync());
        Assert.Equal((AuthState.SignedIn, "r1"), (_session.State, _store.Value));
        Assert.Equal("access-r1", await _session.ValidAccessTokenAsync());

        _api.Answer = _ => Json("""{"code":"auth.refresh_expired"}""", 401);
        Assert.False(await _session.RenewAsync());
        Assert.Equal((AuthState.SignedOut, (string?)null), (_session.State, _store.Value));
        Assert.Null(await _session.ValidAccessTokenAsync());
        Assert.DoesNotContain(SignOut, _api.Calls);   // the server already rejected these tokens
    }

    [Fact]
    public async Task Concurrent_callers_share_one_rotation_of_a_token_near_expiry()
    {
        // Access expiring inside the skew forces the next caller to rotate.
        await RestoreAsync(DateTimeOffset.UtcNow.AddSeconds(60));

        var release = new TaskCompletionSource();
        // Hold is set after restore, so only the two new callers are blocked; both start before
        // release and must share the one in-flight rotation.
        _api.Hold = release.Task;
        _api.Answer = _ => Json(Tokens("r2"));
        Task<string?> first = _session.ValidAccessTokenAsync();
        Task<string?> second = _session.ValidAccessTokenAsync();
        release.SetResult();

        // Both get the rotated token, so the second caller waited on the first rotation instead of
        // using the near-expiry token.
        Assert.Equal(new[] { "access-r2", "access-r2" }, await Task.WhenAll(first, second));
        Assert.Equal(2, _api.Calls.Count(c => c == Refresh));   // restore's plus one
        Assert.Equal("r2", _store.Value);
    }

    [Fact]
    public async Task Sign_out_clears_the_session_and_revokes_it_with_both_tokens()
    {
        await RestoreAsync();

        // SignOut returns synchronously; the revocation request goes out afterwards, hence the
        // polling below.
        _session.SignOut();

        Assert.Equal((AuthState.SignedOut, (string?)null), (_session.State, _store.Value));
        // Polls up to 100 times at 20 ms, about two seconds, for the revocation request to appear.
        for (int i = 0; i < 100 && !_api.Calls.Contains(SignOut); i++)
            await Task.Delay(20);
        // Revocation sends the r1 access token as bearer and the r1 refresh token in the body.
        Assert.Equal("access-r1", _api.Bearer(SignOut));
        Assert.Equal("r1", JsonDocument.Parse(_api.Body(SignOut)).RootElement.GetProperty("refresh_token").GetString());
    }

    [Fact]
    public async Task Sign_out_during_a_rotation_keeps_the_rotated_tokens_out()
    {
        await RestoreAsync(DateTimeOffset.UtcNow.AddSeconds(60));
        var release = new TaskCompletionSource();
        _api.Hold = release.Task;
        _api.Answer = _ => Json(Tokens("r2"));
        Task<string?> rotating = _session.ValidAccessTokenAsync();
        // Waits until the rotation's refresh request, the second after restore's, has reached the
        // fake and is parked on Hold.
        while (_api.Calls.Count(c => c == Refresh) < 2)
            await Task.Delay(10);

        // Signing out before the held reply is released means the r2 tokens arrive for a session
        // that has already ended.
        _session.SignOut();
        release.SetResult();

        // The caller gets null and the store stays empty instead of saving r2.
        Assert.Null(await rotating);
        Assert.Equal((AuthState.SignedOut, (string?)null), (_session.State, _store.Value));
    }

    /// Cold start from stored token r0, rotated to r1, onboarded.
    private Task RestoreAsync(DateTimeOffset? accessExp = null)
    {
        _store.Value = "r0";
        // Refresh answers with tokens r1 and the given access expiry; every other path, here the
        // me call, answers as onboarded.
        _api.Answer = path => path == Refresh ? Json(Tokens("r1", accessExp)) : Json(MeDone);
        return _session.RestoreAsync();
    }

    private const string MeDone = """{"user":{"id":"u1","email":"a@b.test"},"onboarding":{"is_completed":true}}""";

    private static Uri Callback(string code, string state) => new($"welsavio://auth/callback?code={code}&state={state}");

    /// <summary>
    /// Positional SessionTokens; Tokens("r2") yields access token access-r2. Access expires in one
    /// hour unless given and refresh in 30 days, both as Unix seconds.
    /// </summary>
    private static string Tokens(string refresh, DateTimeOffset? accessExp = null) => JsonSerializer.Serialize(new SessionTokens(
        "u1", "w1", "owner", "access-" + refresh, (accessExp ?? DateTimeOffset.UtcNow.AddHours(1)).ToUnixTimeSeconds(),
        refresh, DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), "UTC"));

    private static HttpResponseMessage Json(string body, int status = 200) =>
        new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Value is public so a test can seed a stored token before restore and read what the session
    /// saved or deleted.
    /// </summary>
    private sealed class MemoryTokenStore : ITokenStore
    {
        public string? Value { get; set; }
        public string? Load() => Value;
        public void Save(string refreshToken) => Value = refreshToken;
        public void Delete() => Value = null;
    }

    /// Answers by path; <see cref="Hold"/> delays every answer until it completes.
    private sealed class FakeApi : HttpMessageHandler
    {
        /// <summary>
        /// One entry per request in arrival order; locked because requests can arrive concurrently.
        /// </summary>
        private readonly List<(string Path, string Body, string? Bearer)> _seen = [];
        public Func<string, HttpResponseMessage> Answer { get; set; } = _ => new(HttpStatusCode.NotFound);
        public Task Hold { get; set; } = Task.CompletedTask;

        /// <summary>
        /// Returns a copy, so a test can enumerate it while more requests arrive.
        /// </summary>
        public List<string> Calls { get { lock (_seen) return _seen.Select(s => s.Path).ToList(); } }
        /// <summary>
        /// Body and Bearer read the latest request to a path, and Last throws if that path was
        /// never called.
        /// </summary>
        public string Body(string path) { lock (_seen) return _seen.Last(s => s.Path == path).Body; }
        public string? Bearer(string path) { lock (_seen) return _seen.Last(s => s.Path == path).Bearer; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Records the request before awaiting Hold, so a test can see a request in flight
            // while its reply is still held.
            string path = request.RequestUri!.AbsolutePath;
            string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (_seen)
                _seen.Add((path, body, request.Headers.Authorization?.Parameter));
            await Hold;
            // Answer is read only after Hold completes, so a script swapped in before release
            // applies to requests already held.
            return Answer(path);
        }
    }
}
