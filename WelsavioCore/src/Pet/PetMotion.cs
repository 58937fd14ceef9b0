using System.Linq;

namespace Welsavio.Core.Pet;

/// <summary>
/// Which strip row may play, as pure state over plain values.
///
/// What the character is doing always wins over idle: a recording listens (or
/// waits), wrapping up reviews, thinking works. A reaction plays its row once
/// and then gives way to that state. Hovering over a pet with nothing to do
/// greets, and dragging plays its running rows above everything else.
///
/// Nothing here draws or knows what a widget is: the frame it shows is an
/// answer, and showing that answer is one platform's job.
/// </summary>
public sealed class PetMotion
{
    private readonly bool _hasGaze;
    private readonly bool _hasListening;
    private bool _thinking;

    /// <param name="hasGaze">The character draws a head that can turn.</param>
    /// <param name="hasListening">
    /// The character draws a listening pose, so a recording plays it instead of
    /// the waiting row.
    /// </param>
    public PetMotion(bool hasGaze, bool hasListening)
    {
        _hasGaze = hasGaze;
        _hasListening = hasListening;
        // Starts on a still idle sequence so Frame and Delay have something to read before Appear
        // or any other call restarts it.
        _sequence = PetSequence.Make(PetState.Idle, false, false);
    }

    public bool ReduceMotion { get; set; }
    public PetState Playing { get; private set; }
    private PetActivity _activity = PetActivity.None;
    public PetActivity Activity => _activity;
    private PetState? _reaction;
    private bool _hovering;
    public bool IsHovering => _hovering;
    private PetState? _dragState;
    private PetSequence _sequence;
    private int _frameIndex;

    /// <summary>
    /// The frame to show: the gaze frame while the pet is looking somewhere,
    /// otherwise the current frame of the sequence that is playing.
    /// </summary>
    public PetFrame Frame =>
        _gaze is { } gaze ? gaze : _sequence.Frames[_frameIndex];

    /// <summary>How long to show the frame now playing before the next one, or null for a still.</summary>
    public TimeSpan? Delay =>
        _sequence.Frames.Count > 1
            ? TimeSpan.FromSeconds(_sequence.Frames[_frameIndex].Duration)
            : null;

    private PetFrame? _gaze;

    /// <summary>
    /// The row the activity owes: a recording listens (or waits where the
    /// character has no listening pose), wrapping up reviews, thinking works.
    /// Hovering never replaces these.
    /// </summary>
    public PetState? ActivityState =>
        _activity == PetActivity.Recording ? (_hasListening ? PetState.Listening : PetState.Waiting)
        : _activity == PetActivity.WrappingUp ? PetState.Review
        : _thinking ? PetState.Working
        : null;

    /// <summary>The state to play: dragging, the hover greeting, a reaction, then what the activity owes.</summary>
    public PetState Shown =>
        _dragState is { } dragged ? dragged
            // Hovering asks for the greeting, and an activity outranks it.
            : _hovering && ActivityState is null ? PetState.Jumping
            : _reaction is { } reaction ? reaction
            : ActivityState ?? PetState.Idle;

    /// <summary>
    /// Plays the greeting wave when the pet is shown, unless motion is reduced.
    /// </summary>
    public bool Appear()
    {
        // With motion reduced this also clears a pending reaction, but the forced refresh still
        // restarts whatever is shown.
        _reaction = ReduceMotion ? null : PetState.Waving;
        return Refresh(force: true);
    }

    /// <summary>
    /// Forgets the pointer's state, any pending reaction and where the head was
    /// looking.
    /// </summary>
    public void Reset()
    {
        _dragState = null;
        _reaction = null;
        _hovering = false;
        _gaze = null;
    }

    public bool SetActivity(PetActivity next)
    {
        if (next == _activity)
        {
            return false;
        }

        _activity = next;
        return Refresh();
    }

    public bool SetThinking(bool thinking)
    {
        if (thinking == _thinking)
        {
            return false;
        }

        _thinking = thinking;
        return Refresh();
    }

    /// <summary>
    /// The reaction is stored even when it ranks below what is shown, such as during a drag, but
    /// SetDrag drops it as soon as a drag starts.
    /// </summary>
    public bool React(PetState state)
    {
        if (ReduceMotion)
        {
            return false;
        }

        _reaction = state;
        return Refresh(force: true);
    }

    public bool Hover(bool hovering)
    {
        if (hovering == _hovering)
        {
            return false;
        }

        _hovering = hovering;
        // Hovering over a pet with nothing to do drops any pending reaction in
        // favour of the greeting.
        if (hovering && ActivityState is null)
        {
            _reaction = null;
        }

        return Refresh();
    }

    public bool SetDrag(PetState? state)
    {
        if (state == _dragState)
        {
            return false;
        }

        _dragState = state;
        // Picking the pet up drops any reaction still pending, so letting go
        // does not replay it.
        if (state is not null)
        {
            _reaction = null;
        }

        return Refresh(force: true);
    }

    /// <summary>
    /// Works out the state to show and restarts its sequence when it changed,
    /// or always when forced. Returns whether anything was restarted.
    /// </summary>
    public bool Refresh(bool force = false)
    {
        // With motion reduced no reaction survives a refresh, so a reaction set before
        // ReduceMotion was turned on never plays.
        if (ReduceMotion)
        {
            _reaction = null;
        }

        var next = Shown;
        if (!force && next == Playing)
        {
            return false;
        }

        Playing = next;
        // Only a drag, or the activity's own state with no reaction pending, plays in loop form; a
        // reaction or the hover greeting plays as a one-off that Advance can end.
        var inLoop = _dragState is not null
            || (next == ActivityState && _reaction is null);

        _sequence = PetSequence.Make(next, inLoop, ReduceMotion);
        _frameIndex = 0;
        // A restart into a state where looking is not allowed drops the gaze, so Frame falls back
        // to the sequence instead of showing a turned head.
        if (!CanLook)
        {
            _gaze = null;
        }

        return true;
    }

    /// <summary>
    /// Advances to the next frame of what is playing. Running past the last one
    /// wraps to the sequence's loop start, or stops where there is none. A
    /// reaction ends once its sequence reaches the loop start, and what comes
    /// after it takes over.
    /// </summary>
    public bool Advance()
    {
        var next = _frameIndex + 1;
        if (next >= _sequence.Frames.Count)
        {
            if (_sequence.LoopStart is not { } loopStart)
            {
                return false;
            }

            next = loopStart;
        }

        // A reaction counts as finished the first time its sequence reaches the loop start,
        // whether by stepping onto it or by wrapping past the last frame.
        if (next == _sequence.LoopStart
            && _reaction is { } reaction && Playing == reaction)
        {
            _reaction = null;
            // When nothing else is owed the idle sequence is not restarted: Playing just becomes
            // Idle while the current frames keep running from the loop start.
            if (Shown != PetState.Idle)
            {
                Refresh(force: true);
                return true;
            }

            Playing = PetState.Idle;
        }

        _frameIndex = next;
        return true;
    }

    /// <summary>
    /// Only a character with a gaze, resting idle with no pointer over it and no drag, turns its
    /// head.
    /// </summary>
    public bool CanLook => _hasGaze && Playing == PetState.Idle && !_hovering && _dragState is null;

    /// <summary>Turns the head toward a target frame where looking is allowed. No change if the target is unchanged.</summary>
    public bool Look(PetFrame? target)
    {
        // A target is ignored unless looking is allowed, so a call made while hovering, dragging
        // or playing anything but idle clears the gaze instead of setting it.
        var next = CanLook ? target : null;
        if (next == _gaze)
        {
            return false;
        }

        _gaze = next;
        return true;
    }
}
