namespace Welsavio.Core;

/// <summary>
/// Where the API and the web app live. Every URL the desktop builds goes through here.
/// </summary>
public sealed class WelsavioEnvironment
{
    /// <summary>
    /// Reserved hosts, like ReleaseFeed's, until a deployment names its own.
    /// </summary>
    public static WelsavioEnvironment Production { get; } =
        new(new Uri("https://api.welsavio.example/"), new Uri("https://app.welsavio.example/"));

    private readonly Uri _apiBase;

    public WelsavioEnvironment(Uri apiBase, Uri webBase)
    {
        _apiBase = WithSlash(apiBase);
        WebBase = WithSlash(webBase);
    }

    public Uri WebBase { get; }

    /// <summary>The bare web host, compared with Uri.Host ignoring case.</summary>
    public string WebHost => WebBase.Host;

    /// <summary>scheme://host[:port] with no trailing slash, as window.location.origin reads.</summary>
    public string WebOrigin => WebBase.GetLeftPart(UriPartial.Authority);

    /// <summary>Written to capture.json, so a recording is only resumed against the API it began with.</summary>
    public string ApiBase => _apiBase.AbsoluteUri;

    /// <summary>&lt;api&gt;/api/v2/&lt;path&gt;; a leading slash is optional and the query is kept.</summary>
    public Uri ApiV2(string path) => new(_apiBase, "api/v2/" + path.TrimStart('/'));

    /// <summary>&lt;web&gt;/&lt;path&gt;, with the same rules as ApiV2.</summary>
    // "./" keeps a colon in the first segment ("/a:b") from reading as a scheme of its own.
    public Uri Web(string path) => new(WebBase, "./" + path.TrimStart('/'));

    /// <summary>
    /// The web app's desktop sign-in page; it answers welsavio://auth/callback?code=…&amp;state=….
    /// </summary>
    public Uri DesktopAuthorizeUrl(string challenge, string state) =>
        Web("auth/desktop/authorize"
            + $"?code_challenge={Uri.EscapeDataString(challenge)}"
            + "&code_challenge_method=S256"
            + $"&state={Uri.EscapeDataString(state)}");

    // Without the trailing slash a relative path would replace the base's last segment.
    private static Uri WithSlash(Uri uri) =>
        uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.GetLeftPart(UriPartial.Path) + "/");
}
