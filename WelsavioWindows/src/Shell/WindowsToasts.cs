using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Welsavio.Core.Notifications;
using Welsavio.Windows.Platform;
using Windows.UI.Notifications;

namespace Welsavio.Windows.Shell;

// The native toast surface: AppNotificationManager requires a packaged app, so
// desktop Windows goes through classic toasts bound to the shortcut's AppUserModelID.
internal sealed class WindowsToasts : ISystemNotifications, IDisposable
{
    private readonly string _appId;
    private readonly TrayIcon _tray;
    private readonly Dispatcher _ui;
    private ToastNotifier? _notifier;
    private bool _toastsBroken;

    public event Action<string>? Clicked;

    public WindowsToasts(string appId, TrayIcon tray, Dispatcher ui)
    {
        _appId = appId;
        _tray = tray;
        _ui = ui;
    }

    public void Show(DesktopNotification notification)
    {
        // Once broken, every later notification goes straight to the tray without retrying toasts.
        if (!_toastsBroken)
        {
            // Windows will not deliver a toast from a process with no matching shortcut.
            // Any failure here switches to the tray balloon for good.
            try
            {
                // Created once and reused; a failure leaves it null only if creation itself threw.
                _notifier ??= ToastNotificationManager.CreateToastNotifier(_appId);

                var dom = new global::Windows.Data.Xml.Dom.XmlDocument();
                dom.LoadXml(ToastXml.For(notification));

                var toast = new ToastNotification(dom)
                {
                    Tag = ToastXml.Tag(notification.Id),
                    Group = "welsavio"
                };

                // One shell, one window, so the path needs no targeting argument.
                var path = notification.Path;
                // Path is copied into a local so the handler captures the string, not the
                // notification object.
                toast.Activated += (_, _) => _ui.InvokeAsync(() => Clicked?.Invoke(path));

                toast.Failed += (_, args) => Log.Warn(
                    $"notifications: Windows dropped a toast (0x{args.ErrorCode.HResult:X8})");

                _notifier.Show(toast);
                return;
            }
            catch (Exception ex)
            {
                Log.Error("notifications: Windows toasts unavailable, using the tray balloon", ex);
                _toastsBroken = true;
            }
        }

        // An empty body falls back to the kicker so the balloon never shows only a title.
        var body = notification.Body.Length > 0 ? notification.Body : notification.Kicker;
        _tray.Notify(notification.Title, body,
            () => Clicked?.Invoke(notification.Path));
    }

    public void Withdraw(IReadOnlyList<string> ids)
    {
        // Tray balloons have no history to take back, so there is nothing to withdraw once toasts
        // are off.
        if (_toastsBroken) return;

        foreach (var id in ids)
        {
            // Each id is removed separately, so one failure does not stop the rest.
            try
            {
                // Withdrawn by the same tag and group the toast was shown with.
                ToastNotificationManager.History.Remove(ToastXml.Tag(id), "welsavio", _appId);
            }
            catch (Exception ex)
            {
                Log.Warn("notifications: could not take back a toast (" + ex.Message + ")");
            }
        }
    }

    public void Dispose() { }
}
