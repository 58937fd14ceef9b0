/*
 * Owns one pet window, its sprite sheet, its motion state and its attachments (bubble, recording
 * bar, chat cards, quick bar, composer), each created on first Show and reused across later hides
 * and shows. Shell calls record state. Activity and thinking given before the motion exists are
 * held and applied when it is created. Motion calls return whether the animation restarted: Sync
 * renders, and on a restart it reschedules the frame timer, which then advances frames one tick at
 * a time. A 100 ms pointer timer drives gaze and closes the quick bar, and presses become drags
 * that move the window and its attachments, then clamp, save and relayout.
 */
using Welsavio.Core.Pet;
using Welsavio.Windows.Platform;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Welsavio.Windows.Shell.Pet;

/// <summary>
/// The desktop companion: one window created once, shown or hidden by the
/// switch.
/// </summary>
internal sealed class DesktopPetController : IDesktopPetSwitch, IDisposable {
    /// <summary>
    /// Holds the enabled flag and the saved position; it is saved on each toggle that changes it,
    /// at the end of each drag, and when the window is clamped back on screen.
    /// </summary>
    private readonly ShellPreferences _preferences;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Not a steady clock: each tick stops it, and Schedule restarts it with the motion's next
    /// delay, so the interval can differ from frame to frame.
    /// </summary>
    private readonly DispatcherTimer _frameTimer;
    /// <summary>
    /// Runs only while showing: started in Show and stopped in Hide.
    /// </summary>
    private readonly DispatcherTimer _pointerTimer;
    /// <summary>
    /// Created on the first successful Show and kept after Hide, as are the motion, window and
    /// attachments below.
    /// </summary>
    private PetSprites? _sheet;
    private PetMotion? _motion;
    private PetWindow? _window;
    private PetAttachments? _attachments;
    /// <summary>
    /// Non-null only between a press on the window and its end; hover and the quick bar are ignored
    /// while it is set.
    /// </summary>
    private PetDrag? _drag;
    /// <summary>
    /// The last origin applied during a drag, so attachments move by a delta: from (100, 200) to
    /// (110, 195) they follow by (10, -5).
    /// </summary>
    private (double X, double Y) _dragLastOrigin;
    private bool _quickBarShown;
    /// <summary>
    /// UTC time the cursor was first seen outside the quick-bar zone; null while it is inside or
    /// the bar is closed.
    /// </summary>
    private DateTime? _quickBarLeftAt;
    private bool _composing;
    private bool _cardsFolded;
    private bool _observing;
    /// <summary>
    /// Read only when the motion is first created.
    /// </summary>
    private PetActivity _pendingActivity;
    private bool _pendingThinking;
    /// <summary>
    /// Ordered oldest to newest, and only the last entry is displayed. Ids stay unique because
    /// ShowBubble removes any entry with the same id first.
    /// </summary>
    private readonly List<(string Id, PetBubbleMessage Message)> _bubbles = [];
    private IReadOnlyList<PetChatCard> _cards = [];
    /// <summary>
    /// Callbacks default to no-ops so they can be invoked before Shell assigns them.
    /// </summary>
    public Action OpenApp { get; set; } = () => { };
    public Action TogglePause { get; set; } = () => { };
    public Action StopRecording { get; set; } = () => { };
    /// <summary>Elapsed; held while muted; last input level.</summary>
    public Func<(double Elapsed, bool Paused, double Level)> RecordingStatus { get; set; } = () => (0, false, 0);
    public Action<PetQuickChatMode> QuickChat { get; set; } = _ => { };
    public Action StartRecording { get; set; } = () => { };
    public Func<bool> CanQuickChat { get; set; } = () => true;
    public Action QuickBarShown { get; set; } = () => { };
    public Action<PetComposerPlacement> ComposerPlaced { get; set; } = _ => { };
    public Action<string> OpenChatCard { get; set; } = _ => { };
    public Action<string> DismissChatCard { get; set; } = _ => { };

    public DesktopPetController(ShellPreferences preferences, Dispatcher dispatcher) {
        _preferences = preferences;
        _dispatcher = dispatcher;
        _frameTimer = new DispatcherTimer(DispatcherPriority.Render, dispatcher);
        _frameTimer.Tick += (_, _) => AdvanceFrame();
        _pointerTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _pointerTimer.Tick += (_, _) => TrackPointer();
    }

    public bool IsShowing { get; private set; }
    public event Action? ShowingChanged;
    public event Action? EnabledChanged;

    /// <summary>
    /// Reads the preference, so it can be true while IsShowing is false, for example when no
    /// sprites could be loaded.
    /// </summary>
    public bool IsEnabled => _preferences.DesktopPetEnabled;

    public void Start() {
        if (IsEnabled) Show();
    }

    /// <summary>
    /// Saves and logs only on a real change. It still calls Show or Hide and raises EnabledChanged
    /// on every call.
    /// </summary>
    public void SetEnabled(bool enabled) {
        if (_preferences.DesktopPetEnabled != enabled) {
            _preferences.DesktopPetEnabled = enabled;
            _preferences.Save();
            Log.Info("desktop pet: " + (enabled ? "shown" : "hidden"));
        }
        if (enabled) Show(); else Hide();
        EnabledChanged?.Invoke();
    }

    public void SetActivity(PetActivity activity) {
        if (_motion is null) {
            // Shell resolves its state before the window is ever created.
            _pendingActivity = activity;
            return;
        }
        // A repeated activity returns here so the running animation is not restarted.
        if (activity == _motion.Activity) return;
        // The recording bar and the quick bar's voice button both depend on the activity.
        Sync(_motion.SetActivity(activity));
        UpdateBar();
        UpdateQuickBar();
    }

    public void SetThinking(bool thinking) {
        // Stored even after the motion exists, but read only when the motion is created.
        _pendingThinking = thinking;
        if (_motion is not null) Sync(_motion.SetThinking(thinking));
    }

    /// <summary>A reaction only -- the declared state keeps the body.</summary>
    public void React(PetState state) {
        // Reactions made while hidden are dropped, not queued like activity.
        if (!IsShowing || _motion is null) return;
        Sync(_motion.React(state));
    }

    /// <summary>Shown below the pet; the newest stands.</summary>
    public void ShowBubble(string id, PetState mood, PetBubbleMessage message) {
        // Checked before removal: replacing an existing id updates its text without reacting
        // again.
        var isNew = _bubbles.All(b => b.Id != id);
        _bubbles.RemoveAll(b => b.Id == id);
        _bubbles.Add((id, message));
        ShowTopBubble();
        if (isNew) React(mood);
    }

    public void DismissBubble(string id) {
        if (_bubbles.RemoveAll(b => b.Id == id) == 0) return;
        // When other bubbles remain, the newest of them takes the place of the one removed.
        if (_bubbles.Count > 0) { ShowTopBubble(); return; }
        _attachments?.HideBubble();
    }

    /// <summary>
    /// The placement comes back so Shell works from the measured layout rather
    /// than estimating one of its own.
    /// </summary>
    public PetComposerPlacement? PresentComposer(Window composer) {
        // Returns null when hidden or never shown, and Shell gets no placement.
        if (!IsShowing || _attachments is null) return null;
        // The quick bar comes down before the cards are hidden, so the two
        // are never both claimed at once.
        HideQuickBar();
        _composing = true;
        _attachments.HideCards();
        return _attachments.ShowComposer(composer);
    }

    public void DismissComposer() {
        // UpdateCards brings back the cards PresentComposer hid, unless they are folded or empty.
        _composing = false;
        _attachments?.HideComposer();
        UpdateCards();
    }

    /// <summary>A new card reopens folded cards.</summary>
    public void SetChatCards(IReadOnlyList<PetChatCard> cards) {
        // Unfolds only when some id is new: with old [a, b], the list [b] keeps the fold, while
        // [b, c] opens it.
        if (cards.Any(c => _cards.All(old => old.Id != c.Id))) _cardsFolded = false;
        _cards = cards;
        UpdateCards();
        UpdateQuickBar();
    }

    private void Show() {
        if (IsShowing) return;
        // A null result is retried on the next Show, since ??= assigns only non-null values over
        // null.
        _sheet ??= PetSprites.Bundled();
        // Nothing to draw is quietly off rather than a broken window.
        if (_sheet is null) return;
        if (_motion is null) {
            // Created once; reduced motion follows the system's client-area animation setting.
            _motion = new PetMotion(_sheet.HasGaze, _sheet.HasListening) {
                ReduceMotion = !SystemParameters.ClientAreaAnimation
            };
            _motion.SetActivity(_pendingActivity);
            _motion.SetThinking(_pendingThinking);
        }
        _window ??= MakeWindow();
        PetNative.Handle(_window);
        // Position is restored from preferences on every Show.
        var (x, y) = RestoredOrigin();
        PetNative.MoveTo(_window, x, y);
        _window.Show();
        _attachments ??= new PetAttachments(_window);
        // System events are subscribed once and removed only in Dispose.
        if (!_observing) Observe();
        // Set before the updates below, because each of them returns early while not showing.
        IsShowing = true;
        Sync(_motion.Appear());
        UpdateBar();
        UpdateCards();
        // Bubbles added while hidden are kept in the list and appear here; Hide clears the list.
        ShowTopBubble();
        _pointerTimer.Start();
        ShowingChanged?.Invoke();
    }

    private void Hide() {
        if (!IsShowing) return;
        // The window is hidden, not closed, so the next Show reuses it; transient UI state is
        // reset here.
        _frameTimer.Stop();
        _pointerTimer.Stop();
        _attachments?.HideAll();
        _quickBarShown = false;
        _quickBarLeftAt = null;
        _composing = false;
        _cardsFolded = false;
        _bubbles.Clear();
        _window?.Hide();
        _drag = null;
        _motion?.Reset();
        IsShowing = false;
        ShowingChanged?.Invoke();
    }

    private PetWindow MakeWindow() {
        var window = new PetWindow();
        // Handlers are attached once, since the window is reused.
        window.HoverChanged += OnHoverChanged;
        window.PressBegan += OnPressBegan;
        window.PressMoved += OnPressMoved;
        window.PressEnded += OnPressEnded;
        window.ContextMenuRequested += ShowContextMenu;
        return window;
    }

    private void Observe() {
        _observing = true;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) {
        // SystemEvents can raise this off the UI thread, so the work is posted to the dispatcher
        // and IsShowing is checked again when it runs.
        _dispatcher.InvokeAsync(() => {
            if (!IsShowing) return;
            KeepOnScreen();
            Relayout();
        });
    }

    private void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e) {
        // Only the animation setting is acted on; every other property change is ignored.
        if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation) || _motion is null) return;
        _motion.ReduceMotion = !SystemParameters.ClientAreaAnimation;
        Sync(_motion.Refresh(true));
    }

    private void ShowTopBubble() {
        if (!IsShowing || _attachments is null || _bubbles.Count == 0) return;
        var message = _bubbles[^1].Message;
        // The bubble view is built from a side chosen by the attachments, so they decide where it
        // sits.
        _attachments.ShowBubble(side => new PetBubbleView(message, side, Strings.Dismiss));
    }

    /// <summary>
    /// Created once and reused. Its lambdas read the delegate properties at call time, so
    /// reassigning RecordingStatus later still takes effect.
    /// </summary>
    private PetRecordingBar? _bar;

    /// <summary>Shown while recording only.</summary>
    private void UpdateBar() {
        if (!IsShowing || _attachments is null || _motion is null) {
            return;
        }
        if (PetActivities.IsRecording(_motion.Activity)) {
            _attachments.ShowBar(_bar ??= new PetRecordingBar(
                () => RecordingStatus(),
                () => TogglePause(),
                () => StopRecording(),
                Strings.Pill));
        } else {
            _attachments.HideBar();
        }
    }

    /// <summary>Hidden when there are none, when folded, or while composing.</summary>
    private void UpdateCards() {
        if (!IsShowing || _attachments is null) return;
        if (_cards.Count == 0 || _cardsFolded || _composing) {
            _attachments.HideCards();
            return;
        }
        // A fresh view is built on each update; its actions go through the card callback
        // properties.
        _attachments.ShowCards(new PetChatCardsView(
            _cards,
            id => OpenChatCard(id),
            id => DismissChatCard(id)));
    }

    private void Relayout() {
        if (_attachments is null) return;
        // Compares placements so that Shell hears of a composer move only while composing, and
        // only when the layout actually moved it.
        var before = _attachments.ComposerPlacement;
        _attachments.Layout();
        if (_composing && _attachments.ComposerPlacement != before) ComposerPlaced(_attachments.ComposerPlacement);
    }

    private void ShowQuickBar() {
        // Refused while composing or dragging, or when Shell says quick chat is unavailable.
        if (!IsShowing || _quickBarShown || _composing || _drag is not null || !CanQuickChat()) return;
        _quickBarShown = true;
        _quickBarLeftAt = null;
        UpdateQuickBar();
        // Raised only when the bar goes from closed to open.
        QuickBarShown();
    }

    private void HideQuickBar() {
        if (!_quickBarShown) return;
        _quickBarShown = false;
        _quickBarLeftAt = null;
        _attachments?.HideQuickBar();
    }

    private void UpdateQuickBar() {
        if (!_quickBarShown || _attachments is null || _motion is null) return;
        bool showsVoice = !PetActivities.IsRecording(_motion.Activity);
        // Null when there are no cards, so no toggle is offered; otherwise it tells whether the
        // cards are currently unfolded.
        bool? showsCards = _cards.Count == 0 ? null : !_cardsFolded;
        _attachments.ShowQuickBar(new PetQuickBar(
            showsVoice,
            showsCards,
            () => OpenQuickChat(PetQuickChatMode.Type),
            () => OpenQuickChat(PetQuickChatMode.Voice),
            () => { HideQuickBar(); StartRecording(); },
            () => { _cardsFolded = !_cardsFolded; UpdateCards(); UpdateQuickBar(); }));
    }

    private void OpenQuickChat(PetQuickChatMode mode) {
        HideQuickBar();
        QuickChat(mode);
    }

    /// <summary>
    /// The zone is the window plus the quick bar and cards, widened by 8 pixels per scale unit (12
    /// at scale 1.5). The first tick outside records the time. A later tick hides the bar once the
    /// grace period has passed, and coming back inside resets the timer.
    /// </summary>
    private void TrackQuickBarZone() {
        if (!_quickBarShown || _window is null || _attachments is null) return;
        var zone = PetNative.Frame(_window);
        if (_attachments.QuickBarFrame is { } quickBar) zone = zone.Union(quickBar);
        if (_attachments.CardsFrame is { } cards) zone = zone.Union(cards);
        var (x, y) = PetNative.Cursor();
        var tolerance = zone.Inflate(8 * PetNative.Scale(_window));
        if (tolerance.Contains(x, y)) {
            _quickBarLeftAt = null;
            return;
        }
        var current = DateTime.UtcNow;
        if (_quickBarLeftAt is not { } leftAt) {
            _quickBarLeftAt = current;
            return;
        }
        if (current - leftAt >= PetMetrics.QuickBarGrace) HideQuickBar();
    }

    /// <summary>
    /// Renders the current frame every time. It reschedules only on a restart; otherwise the timer
    /// keeps its current schedule.
    /// </summary>
    private void Sync(bool restarted) {
        if (!IsShowing || _motion is null) return;
        Render();
        if (restarted) Schedule();
    }

    private void Schedule() {
        _frameTimer.Stop();
        // No delay means nothing further to animate, and the timer stays stopped.
        if (_motion?.Delay is not { } delay)
            return;

        _frameTimer.Interval = delay;
        _frameTimer.Start();
    }

    private void AdvanceFrame() {
        // Stopped first so it cannot repeat with the old interval. When Advance returns false, the
        // timer stays stopped until a restart through Sync.
        _frameTimer.Stop();
        if (_motion is null || !IsShowing) return;
        if (!_motion.Advance()) return;
        Render();
        Schedule();
    }

    private void Render() {
        if (_sheet is null || _motion is null || _window is null) return;
        _window.Show(_sheet.Cell(_motion.Frame));
    }

    private void TrackPointer() {
        UpdateGaze();
        TrackQuickBarZone();
    }

    private void UpdateGaze() {
        if (_motion is null || _window is null || !IsShowing) return;
        PetFrame? gaze = null;
        if (_motion.CanLook) {
            var frame = PetNative.Frame(_window);
            var (x, y) = PetNative.Cursor();
            var dx = x - frame.CenterX;
            var dy = y - frame.CenterY;
            // The pet looks only when the cursor is within the scaled radius of its center: 30
            // right and 40 below is 50 away, so it looks only if the radius times scale is at
            // least 50. Otherwise the gaze is cleared.
            if (Math.Sqrt(dx * dx + dy * dy) <= PetMetrics.GazeRadius * PetNative.Scale(_window))
                gaze = PetGaze.Frame(frame.CenterX, frame.CenterY, x, y);
        }
        // Renders only when Look reports a change.
        if (_motion.Look(gaze)) Render();
    }

    private void OnHoverChanged(bool hovering) {
        // Hover is ignored during a drag and when it is unchanged.
        if (_drag is not null || _motion is null || hovering == _motion.IsHovering) return;
        var changed = _motion.Hover(hovering);
        // Only entering opens the quick bar; leaving is handled by zone tracking.
        if (hovering) ShowQuickBar();
        Sync(changed);
    }

    private void OnPressBegan() {
        if (_window is null) return;
        var (x, y) = PetNative.Cursor();
        var frame = PetNative.Frame(_window);
        // The drag threshold is scaled to the display.
        _drag = new PetDrag(x, y, frame.X, frame.Y, PetDrag.DefaultThreshold * PetNative.Scale(_window));
        _dragLastOrigin = (frame.X, frame.Y);
    }

    private void OnPressMoved() {
        if (_drag is null || _window is null || _motion is null) return;
        var (x, y) = PetNative.Cursor();
        var (pose, origin, engaged) = _drag.Move(x, y);
        // When a drag engages, the quick bar closes.
        if (engaged) HideQuickBar();
        if (pose is { } carry) Sync(_motion.SetDrag(carry));
        if (origin is { } moved) {
            PetNative.MoveTo(_window, moved.X, moved.Y);
            _attachments?.Follow(moved.X - _dragLastOrigin.X, moved.Y - _dragLastOrigin.Y);
            _dragLastOrigin = moved;
        }
    }

    private void OnPressEnded(bool released) {
        if (_drag is not { } drag || _window is null || _motion is null) return;
        _drag = null;
        // A press that never moved counts as a click, and it opens the app only when the press
        // ended in a release.
        if (!drag.Moved) {
            if (released) OpenApp();
            return;
        }
        // Clamps before saving so the stored position is on screen, then lays out the attachments
        // around the final spot.
        KeepOnScreen();
        SaveOrigin();
        Relayout();
        // Hover is set from the actual pointer, because hover events were ignored during the drag.
        var pointer = _window.IsPointerInside;
        _motion.Hover(pointer);
        Sync(_motion.SetDrag(null));
        if (pointer) ShowQuickBar();
    }

    /// <summary>
    /// A new menu is built for each request.
    /// </summary>
    private void ShowContextMenu() {
        if (_window is null) return;
        var open = new MenuItem { Header = Strings.TrayOpen };
        open.Click += (_, _) => OpenApp();
        var hide = new MenuItem { Header = Strings.PetHide };
        hide.Click += (_, _) => SetEnabled(false);
        var menu = new ContextMenu {
            PlacementTarget = _window,
            Placement = PlacementMode.MousePoint
        };
        menu.Items.Add(open);
        menu.Items.Add(new Separator());
        menu.Items.Add(hide);
        menu.IsOpen = true;
    }

    private (double, double) RestoredOrigin() {
        // The position is stored as two ints; any other shape counts as no saved position.
        var saved = _preferences.DesktopPetPosition is [var x, var y]
            ? ((double)x, (double)y) : ((double, double)?)null;
        // The display under the saved origin decides the scale; without one,
        // the primary work area's corner does.
        double scale = saved is { } point ? PetNative.ScaleAt(point.Item1 + 1, point.Item2 + 1)
            : PetNative.ScaleAt(
                PetNative.Primary().WorkArea.Right - 1,
                PetNative.Primary().WorkArea.Bottom - 1);
        return PetPlacement.Restore(
            saved,
            PetMetrics.Width * scale,
            PetMetrics.Height * scale,
            PetNative.Screens(),
            PetNative.Primary(),
            scale);
    }

    private void SaveOrigin() {
        if (_window is null) return;
        var frame = PetNative.Frame(_window);
        // Coordinates are truncated to ints for storage.
        _preferences.DesktopPetPosition = [(int)frame.X, (int)frame.Y];
        _preferences.Save();
    }

    private void KeepOnScreen() {
        if (_window is null) return;
        var frame = PetNative.Frame(_window);
        var kept = PetPlacement.Clamp(frame, PetNative.Screens());
        // Moves and saves only when clamping changed the origin.
        if (kept.X != frame.X || kept.Y != frame.Y) {
            PetNative.MoveTo(_window, kept.X, kept.Y);
            SaveOrigin();
        }
    }

    public void Dispose() {
        // These are static events; unsubscribing stops them from keeping this controller alive.
        if (_observing) {
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
        }
        _frameTimer.Stop();
        _pointerTimer.Stop();
        _attachments?.HideAll();
        _window?.Close();
    }
}
