using System.Collections.Specialized;
using System.Web;

namespace Welsavio.Core.Auth;

// The browser sign-in state machine. BeginBrowserSignIn() / BeginEmbeddedHandoff()
// arm PKCE + a 128-bit state and build the authorize URL; the surface opens it
// (external browser or embedded web-app) and routes the returned welsavio://
// callback to HandleCallbackAsync. A callback arriving while nothing is awaited
// is ignored — a browser replaying an old callback can never log in silently.
public sealed class LoginFlow
{
    private readonly WelsavioEnvironment _env;
    private readonly AuthClient _client;
    private readonly SessionManager _session;
    private readonly object _lock = new();
    /// <summary>
    /// Verifier and state are always set and cleared together under _lock; a callback counts as
    /// solicited only while both are non-null.
    /// </summary>
    private string? _pendingVerifier;
    private string? _pendingState;

    public LoginFlow(WelsavioEnvironment env, AuthClient client, SessionManager session)
    {
        _env = env;
        _client = client;
        _session = session;
    }

    public LoginError Error { get; private set; }

    public bool AwaitingBrowser { get; private set; }

    public bool IsExchanging { get; private set; }

    public event Action? Changed;

    public Uri BeginBrowserSignIn() => Arm();

    public Uri BeginEmbeddedHandoff() => Arm();

    public void Cancel()
    {
        lock (_lock)
        {
            _pendingVerifier = null;
            _pendingState = null;
        }

        Update(awaiting: false, exchanging: false, error: LoginError.None);
    }

    // Returns true when the URL was one of ours, whether or not it succeeded.
    public async Task<bool> HandleCallbackAsync(Uri url, CancellationToken ct = default)
    {
        if (DeepLink.Classify(url) != DeepLinkKind.AuthCallback)
        {
            return false;
        }

        string? verifier;
        string? expectedState;
        lock (_lock)
        {
            verifier = _pendingVerifier;
            expectedState = _pendingState;
        }

        // Returns false, so an unsolicited callback looks like a URL this flow did not handle.
        if (verifier is null || expectedState is null)
        {
            // Unsolicited callback: a browser resurfacing a welsavio:// result,
            // an attacker-crafted link, or a stale replay. Never exchange.
            return false;
        }

        NameValueCollection query = HttpUtility.ParseQueryString(url.Query);
        string? code = query["code"];
        string? state = query["state"];

        // Fail clears the pending pair, so one malformed callback ends the attempt and the user
        // must begin again.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state))
        {
            Fail(LoginError.InvalidResponse);

            return true;
        }

        // Ordinal match against the state armed by Arm(); a mismatch discards the verifier as
        // well.
        if (!string.Equals(state, expectedState, StringComparison.Ordinal))
        {
            Fail(LoginError.StateMismatch);

            return true;
        }

        // The pair is cleared before the exchange starts, so a second identical callback arriving
        // mid-exchange finds nothing pending and is ignored.
        lock (_lock)
        {
            _pendingVerifier = null;
            _pendingState = null;
        }

        Update(awaiting: false, exchanging: true, error: LoginError.None);

        try
        {
            SessionTokens tokens = await _client.ExchangeAsync(code, verifier, ct).ConfigureAwait(false);
            await _session.AdoptAsync(tokens, ct).ConfigureAwait(false);
            Update(awaiting: false, exchanging: false, error: LoginError.None);
        }
        catch (AuthException ex)
        {
            // A code the server rejected as reused or mismatched cannot be retried, so the UI
            // returns to the start instead of reporting a plain exchange error.
            bool backToStart =
                ex.Code is "auth.desktop_code_mismatch" or "auth.desktop_code_reused";
            Fail(backToStart ? LoginError.LinkExpired : LoginError.ExchangeFailed);
        }

        return true;
    }

    /// <summary>
    /// Re-arming replaces any earlier pair, so a callback belonging to an older URL then fails the
    /// state check.
    /// </summary>
    private Uri Arm()
    {
        PkcePair pkce = PkcePair.Generate();
        string state = Base64Url.RandomState();
        lock (_lock)
        {
            _pendingVerifier = pkce.Verifier;
            _pendingState = state;
        }

        Update(awaiting: true, exchanging: false, error: LoginError.None);

        return _env.DesktopAuthorizeUrl(pkce.Challenge, state);
    }

    private void Fail(LoginError error)
    {
        lock (_lock)
        {
            _pendingVerifier = null;
            _pendingState = null;
        }

        Update(awaiting: false, exchanging: false, error: error);
    }

    /// <summary>
    /// Changed fires on whichever thread calls this, including continuations after
    /// ConfigureAwait(false).
    /// </summary>
    private void Update(bool awaiting, bool exchanging, LoginError error)
    {
        AwaitingBrowser = awaiting;
        IsExchanging = exchanging;
        Error = error;
        Changed?.Invoke();
    }
}
