/*
 * Owns the notification-area icon and its context menu, turning each menu click, a left click on
 * the icon and a balloon click into the matching event. The host drives its state back through
 * ShowUpdateReady, SetChecking, ShowDesktopPet and ShowRecording. _recording lets one menu entry
 * raise either RecordRequested or StopRequested. A balloon click runs the callback from the latest
 * Notify, or raises OpenRequested when there is none.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welsavio.Windows.Shell;

/// <summary>
/// Notification-area icon with its context menu and balloon notifications.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _restartToUpdate;
    private readonly ToolStripMenuItem _checkForUpdates;
    private readonly ToolStripMenuItem _record;
    private readonly ToolStripMenuItem _pause;
    private readonly ToolStripMenuItem _pet;
    private readonly string _idleTooltip;
    /// <summary>
    /// Mirrors the last ShowRecording call and decides which event the record entry raises.
    /// </summary>
    private bool _recording;
    /// <summary>
    /// Replaced on every Notify call, so only the newest balloon's callback can run.
    /// </summary>
    private Action? _balloonClick;

    public event Action OpenRequested;
    public event Action CheckForUpdatesRequested;
    public event Action RestartToUpdateRequested;
    public event Action QuitRequested;
    public event Action RecordRequested;
    public event Action StopRequested;
    public event Action PauseToggleRequested;
    public event Action ScreenshotRequested;
    public event Action AboutRequested;
    public event Action DesktopPetToggleRequested;

    public TrayIcon(Icon icon, string tooltip, bool updatesAvailable)
    {
        // Open is shown in bold; the default menu font is used when SystemFonts.MenuFont is null.
        var open = new ToolStripMenuItem(Strings.TrayOpen) { Font = new Font(SystemFonts.MenuFont ?? Control.DefaultFont, FontStyle.Bold) };
        open.Click += (_, _) => OpenRequested?.Invoke();
        // Hidden and without text until ShowUpdateReady fills in the version.
        _restartToUpdate = new ToolStripMenuItem { Visible = false };
        _restartToUpdate.Click += (_, _) => RestartToUpdateRequested?.Invoke();
        // Starts disabled when updatesAvailable is false; a later SetChecking(false) enables it
        // regardless.
        _checkForUpdates = new ToolStripMenuItem(Strings.TrayCheckForUpdates) { Enabled = updatesAvailable };
        _checkForUpdates.Click += (_, _) => CheckForUpdatesRequested?.Invoke();
        var about = new ToolStripMenuItem(Strings.TrayAbout);
        about.Click += (_, _) => AboutRequested?.Invoke();
        var quit = new ToolStripMenuItem(Strings.TrayQuit);
        quit.Click += (_, _) => QuitRequested?.Invoke();
        _record = new ToolStripMenuItem(Strings.TrayStartRecording);
        // The flag is read at click time, so the same item raises Stop while recording and Record
        // otherwise.
        _record.Click += (_, _) => (_recording ? StopRequested : RecordRequested)?.Invoke();
        var screenshot = new ToolStripMenuItem(Strings.TrayScreenshot);
        screenshot.Click += (_, _) => ScreenshotRequested?.Invoke();
        _pause = new ToolStripMenuItem(Strings.TrayPause) { Visible = false };
        _pause.Click += (_, _) => PauseToggleRequested?.Invoke();
        _pet = new ToolStripMenuItem(Strings.TrayShowPet);
        _pet.Click += (_, _) => DesktopPetToggleRequested?.Invoke();

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            open, screenshot, _pause, _record, new ToolStripSeparator(),
            _pet, about, _restartToUpdate, _checkForUpdates, quit,
        });

        _idleTooltip = tooltip;
        _icon = new NotifyIcon { Icon = icon, Text = tooltip, ContextMenuStrip = menu, Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            // Only the left button opens; right clicks are left to the context menu.
            if (e.Button == MouseButtons.Left) OpenRequested?.Invoke();
        };
        // With no callback stored, a balloon click falls back to OpenRequested.
        _icon.BalloonTipClicked += (_, _) => (_balloonClick ?? OpenRequested)?.Invoke();
    }

    public void ShowUpdateReady(string version)
    {
        _restartToUpdate.Text = Strings.TrayRestartToUpdate(version);
        _restartToUpdate.Visible = true;
    }

    public void SetChecking(bool checking)
    {
        _checkForUpdates.Enabled = !checking;
    }

    public void ShowDesktopPet(bool enabled)
    {
        _pet.Checked = enabled;
    }

    /// <summary>
    /// Recording state in the menu and tooltip: the record entry doubles as
    /// Stop while recording, the pause entry shows only then, and the tooltip
    /// reports whether recording is running or paused.
    /// </summary>
    public void ShowRecording(bool recording, bool paused)
    {
        _recording = recording;
        _record.Text = recording ? Strings.TrayStopRecording : Strings.TrayStartRecording;
        _pause.Visible = recording;
        _pause.Text = paused ? Strings.TrayResume : Strings.TrayPause;
        _icon.Text = recording
            ? (paused ? Strings.TrayTooltipPaused : Strings.TrayTooltipRecording)
            : _idleTooltip;
    }

    public void Notify(string title, string body, Action onClick = null)
    {
        _balloonClick = onClick;
        // Passes 5000 as the balloon timeout in milliseconds.
        _icon.ShowBalloonTip(5000, title, body, ToolTipIcon.None);
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area before it and its menu are
        // disposed.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
