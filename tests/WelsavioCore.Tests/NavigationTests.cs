/*
 * Pins the shell's navigation and cookie rules. NavigationPolicy.Decide maps a URL, the web host,
 * the current surface and two once-only flags to a decision. Further tests cover the policy's
 * new-window and media checks, CdpCookie's JSON parameters for seeding cookies, DeepLink
 * classification, and open-path round trips. The Decide helper fills in the Home surface and both
 * flags false by default.
 */
using System.Text.Json;
using Welsavio.Core;
using Welsavio.Core.Auth;

namespace WelsavioCore.Tests;

public sealed class NavigationTests
{
    private const string Host = "app.example";

    /// <summary>
    /// Defaults to the Home surface with neither once-only flag set.
    /// </summary>
    private static NavigationDecision Decide(string url, ShellSurface surface = ShellSurface.Home,
        bool signOutHandled = false, bool handoffStarted = false) =>
        NavigationPolicy.Decide(new Uri(url), Host, surface, signOutHandled, handoffStarted);

    [Fact]
    public void The_sign_in_callback_goes_to_the_login_flow() =>
        Assert.Equal(NavigationDecision.AuthCallback, Decide("welsavio://auth/callback?code=c&state=s"));

    [Fact]
    public void The_web_apps_sign_out_is_handled_once()
    {
        // The host match ignores case, and an expired sign-in path still counts as the web app
        // signing out.
        Assert.Equal(NavigationDecision.SignOut, Decide("https://APP.example/signin/expired"));
        // Once the shell has handled sign-out, later sign-in pages load normally; /signin-help is
        // not a sign-in path.
        Assert.Equal(NavigationDecision.Allow, Decide("https://app.example/signin", signOutHandled: true));
        Assert.Equal(NavigationDecision.Allow, Decide("https://app.example/signin-help"));
    }

    [Fact]
    public void A_web_link_off_the_web_host_opens_outside() =>
        Assert.Equal(NavigationDecision.OpenExternal, Decide("https://docs.example/guide"));

    [Fact]
    public void Leaving_onboarding_hands_off_once()
    {
        // On the onboarding surface, a page outside /onboarding triggers the hand-off; once it has
        // started, or on any other surface, the page is simply allowed.
        Assert.Equal(NavigationDecision.OnboardingComplete, Decide("https://app.example/home", ShellSurface.Onboarding));
        Assert.Equal(NavigationDecision.Allow, Decide("https://app.example/home", ShellSurface.Onboarding, handoffStarted: true));
        Assert.Equal(NavigationDecision.Allow, Decide("https://app.example/onboarding/team", ShellSurface.Onboarding));
        Assert.Equal(NavigationDecision.Allow, Decide("https://app.example/home"));
    }

    [Fact]
    public void Everything_else_is_allowed() => Assert.Equal(NavigationDecision.Allow, Decide("about:blank"));

    [Fact]
    public void New_windows_open_outside_only_for_web_links()
    {
        Assert.True(NavigationPolicy.ShouldOpenNewWindowExternally(new Uri("http://docs.example/")));
        // Plain http counts as a web link; a file URL does not.
        Assert.False(NavigationPolicy.ShouldOpenNewWindowExternally(new Uri("file:///C:/Windows/win.ini")));
    }

    [Fact]
    public void Media_is_granted_to_the_web_host_only()
    {
        Assert.True(NavigationPolicy.ShouldGrantMediaPermission(new Uri("https://App.Example/"), Host));
        // The host must match whole: a name that merely begins with the web host is refused.
        Assert.False(NavigationPolicy.ShouldGrantMediaPermission(new Uri("https://app.example.evil.example/"), Host));
    }

    [Fact]
    public void A_host_only_session_cookie_is_set_by_url_without_expiry()
    {
        // With no domain, the parameters carry the URL so the cookie stays host-only; lower-case
        // lax becomes Lax, and no expiry keeps it a session cookie.
        var cookie = new SeedCookie("sid", "abc", "/", null, true, true, "lax", null);
        var p = JsonDocument.Parse(CdpCookie.SetCookieParams(cookie, new Uri("https://app.example/"))).RootElement;

        Assert.Equal(("sid", "abc", "/", "https://app.example/", "Lax"),
            (p.GetProperty("name").GetString(), p.GetProperty("value").GetString(), p.GetProperty("path").GetString(),
             p.GetProperty("url").GetString(), p.GetProperty("sameSite").GetString()));
        Assert.True(p.GetProperty("secure").GetBoolean() && p.GetProperty("httpOnly").GetBoolean());
        Assert.False(p.TryGetProperty("domain", out _) || p.TryGetProperty("expires", out _));
    }

    [Fact]
    public void An_expiring_domain_cookie_carries_unix_seconds_and_drops_an_unknown_same_site()
    {
        var expires = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // Given a domain, the parameters carry domain instead of url; an unrecognised SameSite
        // value is left out rather than passed through.
        var cookie = new SeedCookie("csrf", "x", "/api", ".app.example", false, false, "Sometimes", expires);
        var p = JsonDocument.Parse(CdpCookie.SetCookieParams(cookie, new Uri("https://app.example/"))).RootElement;

        Assert.Equal(".app.example", p.GetProperty("domain").GetString());
        Assert.Equal(expires.ToUnixTimeSeconds(), p.GetProperty("expires").GetInt64());
        Assert.False(p.TryGetProperty("url", out _) || p.TryGetProperty("sameSite", out _));
    }

    [Theory]
    [InlineData("welsavio://auth/callback", DeepLinkKind.AuthCallback)]
    [InlineData("welsavio://open?path=%2Fhome", DeepLinkKind.Open)]
    [InlineData("welsavio://oauth-return?x=1", DeepLinkKind.OAuthReturn)]
    [InlineData("welsavio://settings", DeepLinkKind.Other)]
    [InlineData("https://app.example/auth/callback", DeepLinkKind.None)]
    public void Deep_links_are_classified(string url, DeepLinkKind kind) =>
        Assert.Equal(kind, DeepLink.Classify(new Uri(url)));

    [Fact]
    public void An_open_link_round_trips_an_app_path_and_refuses_any_other()
    {
        Assert.Equal("/meetings/42?tab=notes", DeepLink.OpenPath(DeepLink.OpenLink("/meetings/42?tab=notes")));
        // A protocol-relative path would leave the app's origin, so it yields null; a path on a
        // non-open link is ignored.
        Assert.Null(DeepLink.OpenPath(DeepLink.OpenLink("//evil.example/")));
        Assert.Null(DeepLink.OpenPath(new Uri("welsavio://auth/callback?path=%2Fhome")));
    }
}
