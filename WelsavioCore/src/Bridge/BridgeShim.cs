/*
 * Builds the JavaScript injected into the web page to expose window.welsavioNative, and names the
 * message tags both sides share. Page methods post command envelopes with increasing numeric ids.
 * BridgeDispatcher answers each with a reply carrying the same id, which settles the waiting
 * promise. Host-pushed messages arrive on the same channel and become listener calls or window
 * events. Build must be given the allowed origin, because the template holds only a placeholder
 * for it.
 */
using System.Text.Json;

namespace Welsavio.Core.Bridge;

/// <summary>
/// Renders the native↔web bridge shim source.
/// </summary>
public static class BridgeShim
{
    /// <summary>
    /// Tag on page-to-host commands; BridgeDispatcher ignores envelopes without it. The template
    /// spells every tag as a literal string, so renaming one here needs the same edit in Template.
    /// </summary>
    public const string CommandType = "welsavio-native-command";
    /// <summary>
    /// Tag on dispatcher replies; the shim settles a promise only for messages with this tag and a
    /// pending id.
    /// </summary>
    public const string ReplyType = "welsavio-native-reply";
    /// <summary>
    /// Carries a state object that becomes the current snapshot, goes to every subscriber and is
    /// raised as a 'welsavio-native-recording' window event.
    /// </summary>
    public const string StateType = "welsavio-native-state";
    public const string ScreenshotReadyType = "welsavio-native-screenshot";
    public const string OpenType = "welsavio-native-open";
    /// <summary>
    /// Raises a plain window event with no detail, so the page has to query the device list again
    /// itself.
    /// </summary>
    public const string AudioDevicesChangedType = "welsavio-native-audio-devices";
    public const string InputLevelType = "welsavio-native-input-level";

    /// <summary>
    /// The script returns early when the bridge is already installed, when the page origin differs
    /// from the substituted literal, or without WebView2, so a second injection or a foreign page
    /// gets no bridge. Each call takes the next seq as its id. A reply with a truthy error rejects
    /// with that text; otherwise it resolves with value, with undefined turned into null. Replies
    /// for unknown or settled ids are dropped. subscribe replays the current snapshot at once, and
    /// listener exceptions are swallowed.
    /// </summary>
    const string Template =
        """
        (function () {
          if (window.welsavioNative) { return; }
          if (window.location.origin !== __ORIGIN__) { return; }
          if (!window.chrome || !window.chrome.webview) { return; }
          var webview = window.chrome.webview;
          var pending = new Map();
          var seq = 0;
          var listeners = new Set();
          var current = null;
          function emit(next) {
            current = next;
            listeners.forEach(function (fn) { try { fn(next); } catch (e) {} });
            window.dispatchEvent(new CustomEvent('welsavio-native-recording', { detail: next }));
          }
          webview.addEventListener('message', function (event) {
            var msg = event.data;
            if (!msg) { return; }
            if (msg.type === 'welsavio-native-state') { emit(msg.state); return; }
            if (msg.type === 'welsavio-native-screenshot') { emitScreenshotReady(); return; }
            if (msg.type === 'welsavio-native-open') {
              window.dispatchEvent(new CustomEvent('welsavio-native-open', { detail: { path: msg.path } }));
              return;
            }
            if (msg.type === 'welsavio-native-audio-devices') { window.dispatchEvent(new Event('welsavio-native-audio-devices')); return; }
            if (msg.type === 'welsavio-native-input-level') {
              window.dispatchEvent(new CustomEvent('welsavio-native-input-level', { detail: { level: msg.level } }));
              return;
            }
            if (msg.type !== 'welsavio-native-reply') { return; }
            var waiter = pending.get(msg.id);
            if (!waiter) { return; }
            pending.delete(msg.id);
            if (msg.error) { waiter.reject(new Error(msg.error)); }
            else { waiter.resolve(msg.value === undefined ? null : msg.value); }
          });
          function emitScreenshotReady() {
            window.dispatchEvent(new Event('welsavio-native-screenshot'));
          }
          function post(action, payload) {
            return new Promise(function (resolve, reject) {
              seq += 1;
              pending.set(seq, { resolve: resolve, reject: reject });
              webview.postMessage({
                type: 'welsavio-native-command',
                id: seq,
                action: action,
                payload: payload || {},
              });
            });
          }
          window.welsavioNative = {
            platform: 'windows',
            getSnapshot: function () { return current; },
            start: function () { return post('start'); },
            stop: function () { return post('stop'); },
            pause: function () { return post('pause'); },
            resume: function () { return post('resume'); },
            togglePause: function () { return post('togglePause'); },
            retryUpload: function () { return post('retryUpload'); },
            refresh: function () { return post('getState'); },
            signOut: function () { return post('signOut'); },
            sessionChanged: function () { return post('sessionChanged'); },
            listAudioInputDevices: function () { return post('listAudioInputDevices'); },
            setAudioInputDevice: function (uid) {
              return post('setAudioInputDevice', { uid: uid == null ? null : uid });
            },
            startInputMeter: function () { return post('startInputMeter'); },
            stopInputMeter: function () { return post('stopInputMeter'); },
            consumeScreenshot: function () { return post('consumeScreenshot'); },
            notify: function (n) { return post('notify', n || {}); },
            withdrawNotifications: function (ids) {
              return post('withdrawNotifications', { ids: ids || [] });
            },
            setMeetingPrompts: function (p) { return post('setMeetingPrompts', p || {}); },
            getDesktopPet: function () { return post('getDesktopPet'); },
            setDesktopPet: function (enabled) {
              return post('setDesktopPet', { enabled: !!enabled });
            },
            subscribe: function (fn) {
              listeners.add(fn);
              if (current) { try { fn(current); } catch (e) {} }
              return function () { listeners.delete(fn); };
            },
            __emit: emit,
            __emitScreenshotReady: emitScreenshotReady,
          };
          window.dispatchEvent(new Event('welsavio-native-ready'));
        })();
        """;

    /// The shim source for a given web origin, gated so it never exposes the
    /// bridge elsewhere.
    public static string Build(string webOrigin) =>
        Template.Replace("__ORIGIN__", JsonSerializer.Serialize(webOrigin), StringComparison.Ordinal);
}
