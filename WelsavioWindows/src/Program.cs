using System;
using System.Net.Http;
using System.Windows.Forms;
using Welsavio.Core;
using Welsavio.Core.Auth;
using Welsavio.Core.Bridge;
using Welsavio.Core.Notifications;
using Welsavio.Core.Recording;
using Welsavio.Core.Screenshot;
using Welsavio.Windows.Platform;
using Welsavio.Windows.Shell;
using Velopack;

namespace Welsavio.Windows;

/// <summary>
/// Entry point for the Welsavio shell: runs the Velopack hooks, resolves the app id, and starts the WPF app.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Empty until Main resolves it after the Velopack hooks; anything that reads it earlier sees
    /// an empty string.
    /// </summary>
    public static string AppId { get; private set; } = "";

    [STAThread]
    public static void Main()
    {
        // Before anything else: Velopack runs its install and uninstall hooks here.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Removing the app must not leave welsavio:// pointing at a folder that no longer exists.
                ProtocolRegistration.UnregisterIfOwnedByThisInstall();
                // Notification registration is removed along with the protocol so that
                // uninstalling leaves no registration behind.
                NotificationRegistration.Unregister();
            })
            .Run();

        // This is resolved after the Velopack hooks, so an uninstall run exits before it registers
        // anything.
        AppId = NotificationRegistration.ResolveAppId();

        System.Windows.Forms.Application.EnableVisualStyles();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}

/// <summary>
/// Everything the web surface needs, built once in App.OnStartup. HttpClient lifetime is managed here, not by the
/// consumer -- App must not dispose what its children share.
///
/// The two clients are separate. The API client runs with cookies off because a shared cookie container would make the
/// signed-out web content's session cookie ride along on every native call. The storage one has a long timeout: one PUT is an entire meeting.
/// </summary>
internal sealed class ShellServices
{
    public WelsavioEnvironment Env { get; }
    public AuthClient Client { get; }
    public SessionManager Session { get; }
    public LoginFlow Login { get; }
    public HttpClient Api { get; }

    // The storage client carries whole recordings, so it gets 30 minutes rather than the API client's 30 seconds.
    public HttpClient Storage { get; } = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// The API client is passed in rather than created here, so every auth component shares one
    /// cookieless client with one user agent.
    /// </summary>
    ShellServices(WelsavioEnvironment env, HttpClient http)
    {
        Env = env;
        Api = http;
        Client = new AuthClient(http, env);
        // The session is stored in a per-user file protected with DPAPI, so another Windows
        // account cannot read it.
        Session = new SessionManager(Client, new DpapiTokenStore(AppPaths.SessionFile));
        Login = new LoginFlow(env, Client, Session);
    }

    public static ShellServices Create()
    {
        var env = ResolveEnvironment();
        // Cookies are off so that web-content cookies never ride along on native API calls; auth
        // is carried explicitly.
        var http = new HttpClient(new HttpClientHandler { UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(30),   // RestoreAsync and the login callback ride on this client
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"WelsavioDesktop-Windows/{AppVersion}");
        return new ShellServices(env, http);
    }

    public static string AppVersion
        => typeof(ShellServices).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // Always production.
    static WelsavioEnvironment ResolveEnvironment()
    {
        return WelsavioEnvironment.Production;
    }
}
