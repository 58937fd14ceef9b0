namespace Welsavio.Core.Auth;

// Owns the session across launches: seeds the refresh token from the
// per-user secure store, keeps the access token fresh, and re-runs the
// onboarded gate on every cold start. Refresh is single-flight because the
// server rotates refresh tokens: two concurrent refreshes with one stored
// token would spend the same token twice.
public sealed class SessionManager
{
    /// <summary>
    /// Access tokens are treated as expired 120 s early, so a token expiring at 12:00:00 triggers
    /// rotation from 11:58:00.
    /// </summary>
    public static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(120);

    private readonly AuthClient _client;
    private readonly ITokenStore _store;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serialises rotations across callers; _lock guards only the fields and is never held across
    /// an await.
    /// </summary>
    private readonly SemaphoreSlim _rotateGate = new(1, 1);
    private readonly object _lock = new();

    private string? _accessToken;
    private DateTimeOffset _accessExp;
    private string? _refreshToken;

    public SessionManager(AuthClient client, ITokenStore store, TimeProvider? clock = null)
    {
        _client = client;
        _store = store;
        _clock = clock ?? TimeProvider.System;
    }

    public event Action<AuthState>? StateChanged;

    public AuthState State { get; private set; }

    public string? UserEmail { get; private set; }

    // Cold start: no secure-store entry means signed out without ever
    // touching the network; a stored token is rotated, then gate-resolved.
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        string? stored = _store.Load();
        if (stored is null)
        {
            SetState(AuthState.SignedOut);

            return;
        }

        // The stored token is loaded into memory before rotating, because RotateAsync reads only
        // _refreshToken.
        lock (_lock)
        {
            _refreshToken = stored;
        }

        try
        {
            await RotateAsync(ct).ConfigureAwait(false);
            await ResolveGateAsync(ct).ConfigureAwait(false);
        }
        catch (AuthException ex)
        {
            HandleAuthError(ex);
        }
    }

    // After a successful browser exchange: a different refresh token means a
    // previously signed-in session is being replaced, so that one is handed
    // to the detached revoke.
    public async Task AdoptAsync(SessionTokens tokens, CancellationToken ct = default)
    {
        string? oldRefresh, oldAccess;
        lock (_lock)
        {
            oldRefresh = _refreshToken;
            oldAccess = _accessToken;
        }

        // Both old tokens are required for the revoke call; an unchanged refresh token means the
        // session is the same one and must not be revoked.
        if (oldRefresh is not null && oldAccess is not null && oldRefresh != tokens.RefreshToken)
        {
            RevokeInBackground(oldRefresh, oldAccess);
        }

        // Tokens are stored before the gate fetch, so the new session persists even if FetchMe
        // then fails recoverably.
        Store(tokens);
        await ResolveGateAsync(ct).ConfigureAwait(false);
    }

    // Rotates only when the access token is near expiry, then re-resolves the gate.
    public async Task RefreshGateAsync(CancellationToken ct = default)
    {
        // Null means rotation failed or the user is signed out; state has already been updated on
        // that path.
        if (await ValidAccessTokenAsync(ct).ConfigureAwait(false) is null)
        {
            return;
        }

        await ResolveGateAsync(ct).ConfigureAwait(false);
    }

    // Clears the session locally and on disk; the server-side revoke runs detached.
    public void SignOut(bool revokeRemote = true)
    {
        string? refresh, access;
        lock (_lock)
        {
            refresh = _refreshToken;
            access = _accessToken;

            // Memory is cleared under the lock before the detached revoke starts, so no other
            // caller can spend these tokens.
            _refreshToken = null;
            _accessToken = null;
            _accessExp = default;
        }

        if (revokeRemote && refresh is not null && access is not null)
        {
            RevokeInBackground(refresh, access);
        }

        UserEmail = null;
        // The disk entry is deleted in every case, so the next cold start comes up signed out
        // offline.
        _store.Delete();
        SetState(AuthState.SignedOut);
    }

    // Forces a rotation. Returns false when it fails: terminal errors sign
    // out, recoverable ones leave the session untouched.
    public async Task<bool> RenewAsync(CancellationToken ct = default)
    {
        try
        {
            await RotateAsync(ct, force: true).ConfigureAwait(false);

            return true;
        }
        catch (AuthException ex)
        {
            HandleAuthError(ex);

            return false;
        }
        catch (HttpRequestException)
        {
            // The server never spent the refresh token; the network is gone.
            return false;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timed out rather than cancelled by the caller.
            return false;
        }
    }

    public async Task<string?> ValidAccessTokenAsync(CancellationToken ct = default)
    {
        bool signedOut;
        lock (_lock)
        {
            // Fast path: a token with more than RefreshSkew left is returned with no waiting on
            // the gate.
            if (_accessToken is not null && _accessExp - _clock.GetUtcNow() > RefreshSkew)
            {
                return _accessToken;
            }

            signedOut = _refreshToken is null;
        }

        if (signedOut)
        {
            SetState(AuthState.SignedOut);

            return null;
        }

        try
        {
            await RotateAsync(ct).ConfigureAwait(false);

            lock (_lock)
            {
                return _accessToken;
            }
        }
        catch (AuthException ex)
        {
            HandleAuthError(ex);

            return null;
        }
    }

    private async Task RotateAsync(CancellationToken ct, bool force = false)
    {
        // WaitAsync honours ct; a cancelled wait throws before the refresh token is read.
        await _rotateGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string refresh;
            lock (_lock)
            {
                // A caller that waited behind an in-flight rotation re-checks
                // the access token before spending the (possibly rotated) one.
                if (!force && _accessToken is not null && _accessExp - _clock.GetUtcNow() > RefreshSkew)
                {
                    return;
                }

                if (_refreshToken is null)
                {
                    // A missing refresh token surfaces as the terminal code auth.unauthenticated,
                    // so HandleAuthError signs out.
                    throw new AuthProblemException(
                        new ProblemDetails(401, "auth.unauthenticated", null, null));
                }

                refresh = _refreshToken;
            }

            SessionTokens tokens = await _client.RefreshAsync(refresh, ct).ConfigureAwait(false);
            lock (_lock)
            {
                // A sign-out or a new sign-in while the refresh was in flight replaced the token;
                // the rotated pair must not revive the old session.
                if (_refreshToken != refresh)
                {
                    return;
                }
            }

            // Tokens are saved only after success; a failed refresh leaves the previous tokens
            // both in memory and on disk.
            Store(tokens);
        }
        finally
        {
            _rotateGate.Release();
        }
    }

    private async Task ResolveGateAsync(CancellationToken ct)
    {
        string? access;
        lock (_lock)
        {
            access = _accessToken;
        }

        if (access is null)
        {
            SetState(AuthState.SignedOut);

            return;
        }

        try
        {
            MeSnapshot me = await _client.FetchMeAsync(access, ct).ConfigureAwait(false);
            UserEmail = me.User.Email;
            // Onboarding completion decides between SignedIn and NeedsOnboarding on every
            // resolve.
            SetState(me.Onboarding.IsCompleted ? AuthState.SignedIn : AuthState.NeedsOnboarding);
        }
        catch (AuthException ex)
        {
            HandleAuthError(ex);
        }
    }

    private void Store(SessionTokens tokens)
    {
        lock (_lock)
        {
            _accessToken = tokens.AccessToken;
            _refreshToken = tokens.RefreshToken;
            _accessExp = DateTimeOffset.FromUnixTimeSeconds(tokens.AccessExp);
        }

        _store.Save(tokens.RefreshToken);
    }

    private void HandleAuthError(AuthException ex)
    {
        if (AuthErrorCodes.IsTerminal(ex.Code))
        {
            // revokeRemote is false because the server has already rejected these tokens.
            SignOut(revokeRemote: false);

            return;
        }

        bool hasAccess;
        lock (_lock)
        {
            hasAccess = _accessToken is not null;
        }

        // If an access token is still held, a recoverable failure keeps the current state so the
        // session stays usable.
        if (!hasAccess)
        {
            // Recoverable but unusable: drop to signed-out while keeping the
            // token on disk.
            SetState(AuthState.SignedOut);
        }
    }

    private void RevokeInBackground(string refresh, string access)
    {
        // Fire-and-forget; only AuthException is swallowed inside the task.
        _ = Task.Run(async () =>
        {
            try
            {
                await _client.SignOutAsync(refresh, access).ConfigureAwait(false);
            }
            catch (AuthException)
            {
                // Best-effort by design; the session is already resolved.
            }
        });
    }

    private void SetState(AuthState next)
    {
        // Duplicate transitions are dropped, so StateChanged fires only on real changes.
        if (State == next)
        {
            return;
        }

        State = next;
        StateChanged?.Invoke(next);
    }
}
