/*
 * Tests the desktop pet's logic without a window. PetMotion picks the playing state and sprite
 * frame from activity, hover, reactions and drag. PetChatFlow turns page chat events into at most
 * three cards, thinking changes and open requests. PetDrag turns cursor moves into a running
 * direction and a window position. Timers come from an injected factory so tests can fire them or
 * check disposal without waiting. Step is the tuple PetDrag.Move returns: the running state asked
 * for, the new window position, and a flag set only on the move that turns the press into a drag.
 */
using Welsavio.Core.Pet;
using Step = (Welsavio.Core.Pet.PetState?, (double, double)?, bool);

namespace WelsavioCore.Tests;

/// The desktop pet's motion, its chat cards and its drag, as DesktopPetController drives them.
public sealed class PetTests
{
    /// <summary>
    /// Positional texts: thinking, the title for a prompt with no text, reply ready, reply failed,
    /// stalled, and send failed; the assertions below quote them.
    /// </summary>
    private static readonly PetChatText Text = new("Thinking", "Your attachment", "Reply ready", "Reply failed", "Still working", "Send failed");

    // --- motion ---

    [Fact]
    public void The_greeting_wave_plays_three_times_then_gives_way_to_the_recording()
    {
        var motion = new PetMotion(hasGaze: true, hasListening: true);
        motion.SetActivity(PetActivity.Recording);

        Assert.True(motion.Appear());
        // The greeting is three plays of a four-frame wave: Appear shows the first frame, and
        // eleven advances stay waving.
        for (int i = 0; i < 3 * 4 - 1; i++)
            Assert.True(motion.Advance());
        Assert.Equal(PetState.Waving, motion.Playing);

        // The twelfth advance ends the wave and shows the recording activity's listening pose from
        // its first frame, on row 11.
        Assert.True(motion.Advance());
        Assert.Equal((PetState.Listening, 11, 0), (motion.Playing, motion.Frame.Row, motion.Frame.Column));
        Assert.NotNull(motion.Delay);
    }

    [Fact]
    public void Drag_outranks_a_reaction_which_outranks_the_activity_and_hovering_greets_only_when_idle()
    {
        var motion = new PetMotion(hasGaze: false, hasListening: false);
        motion.SetActivity(PetActivity.Recording);
        Assert.Equal(PetState.Waiting, motion.Playing);   // no listening pose drawn

        // Hovering does not greet while an activity is showing.
        motion.Hover(true);
        Assert.Equal(PetState.Waiting, motion.Playing);
        motion.React(PetState.Failed);
        Assert.Equal(PetState.Failed, motion.Playing);

        // Dragging overrides the reaction.
        motion.SetDrag(PetState.RunningLeft);
        Assert.Equal(PetState.RunningLeft, motion.Playing);
        // Letting go does not replay the reaction the drag interrupted.
        motion.SetDrag(null);
        Assert.Equal(PetState.Waiting, motion.Playing);

        // With no activity left, the hover set earlier now greets with the jumping pose.
        motion.SetActivity(PetActivity.None);
        Assert.Equal(PetState.Jumping, motion.Playing);
    }

    [Fact]
    public void Reduced_motion_never_reacts_and_holds_a_still_pose()
    {
        // Reduced motion appears idle, refuses reactions, schedules no next frame and does not
        // advance.
        var motion = new PetMotion(hasGaze: false, hasListening: false) { ReduceMotion = true };

        motion.Appear();
        Assert.Equal(PetState.Idle, motion.Playing);
        Assert.False(motion.React(PetState.Waving));
        Assert.Null(motion.Delay);
        Assert.False(motion.Advance());
    }

    [Fact]
    public void The_head_turns_only_while_resting_idle_on_a_sheet_with_gaze()
    {
        // A frame on row 9 of the sheet; Look accepts it while idle with gaze, and that frame is
        // then shown.
        var up = new PetFrame(9, 0, 0);
        var motion = new PetMotion(hasGaze: true, hasListening: false);

        Assert.True(motion.Look(up));
        Assert.Equal(up, motion.Frame);

        motion.Hover(true);
        Assert.Equal(4, motion.Frame.Row);   // the greeting replaces the turned head
        // While greeting, Look is refused, and a sheet without gaze refuses it even when idle.
        Assert.False(motion.Look(up));
        Assert.False(new PetMotion(hasGaze: false, hasListening: false).Look(up));
    }

    // --- chat ---

    [Fact]
    public void A_prompt_gets_a_card_that_settles_on_the_reply_and_opens_its_thread()
    {
        var (flow, timers) = NewFlow();
        var seen = new List<string>();
        flow.CloseComposer += () => seen.Add("close");
        flow.ThinkingChanged += thinking => seen.Add("thinking " + thinking);
        flow.Reaction += state => seen.Add("react " + state);
        flow.OpenPath += path => seen.Add("open " + path);

        // The card title is the prompt's first non-blank line, trimmed: the leading newline and
        // spaces go, and the second line is cut.
        flow.Handle(new PetChatEvent.Sending("c1", "\n  What is due?\nand when"));
        flow.Handle(new PetChatEvent.Sent("c1", "conv 1", "What is due?"));
        Assert.Equal(new PetChatCard("c1", "What is due?", "Thinking", PetChatCardStatus.Thinking), flow.Cards.Single());

        flow.Handle(new PetChatEvent.Replied("c1", "conv 1", "Friday.", false));
        Assert.Equal(new PetChatCard("c1", "What is due?", "Friday.", PetChatCardStatus.Done), flow.Cards.Single());
        Assert.True(timers.Single().Disposed);   // one deadline per flight, cancelled by the reply

        // Opening a settled card removes it and asks for the conversation's chat path, with the id
        // percent-escaped so conv 1 becomes conv%201.
        flow.Open("c1");
        Assert.Empty(flow.Cards);
        // The full order of notifications across this flight, from the first close to the open
        // request.
        Assert.Equal(new[] { "close", "thinking True", "close", "thinking False", "react Waving", "open /chat/conv%201" }, seen);
    }

    [Fact]
    public void A_silent_flight_stalls_after_the_timeout_and_a_late_reply_still_lands()
    {
        var (flow, timers) = NewFlow();
        var thinking = new List<bool>();
        flow.ThinkingChanged += thinking.Add;
        flow.Handle(new PetChatEvent.Sending("c1", "hello"));

        // Each Sending schedules one deadline at ReplyTimeout; firing it by hand replaces the
        // wait.
        Assert.Equal(PetChatFlow.ReplyTimeout, timers.Single().After);
        timers.Single().Fire();
        Assert.Equal(("Still working", PetChatCardStatus.Stalled), (flow.Cards[0].Detail, flow.Cards[0].Status));

        // An empty reply text after a stall settles as Done with the reply-ready text.
        flow.Handle(new PetChatEvent.Replied("c1", "conv-1", "", false));
        Assert.Equal(("Reply ready", PetChatCardStatus.Done), (flow.Cards[0].Detail, flow.Cards[0].Status));
        // Thinking reports once on and once off, not again at the stall.
        Assert.Equal(new[] { true, false }, thinking);
    }

    [Fact]
    public void Failures_mark_the_card_and_open_where_the_user_can_act()
    {
        var (flow, _) = NewFlow();
        var reactions = new List<PetState>();
        string? opened = null;
        bool composer = false;
        flow.Reaction += reactions.Add;
        flow.OpenPath += path => opened = path;
        flow.OpenComposer += () => composer = true;

        flow.Handle(new PetChatEvent.Sending("c1", "one"));
        flow.Handle(new PetChatEvent.SendFailed("c1", "offline"));
        // c2 is reported sent without a prior Sending, and its reply comes back failed.
        flow.Handle(new PetChatEvent.Sent("c2", "conv-2", "two"));
        flow.Handle(new PetChatEvent.Replied("c2", "conv-2", "", true));
        // Cards are listed newest first.
        Assert.Equal(new[] { ("Reply failed", PetChatCardStatus.Failed), ("Send failed", PetChatCardStatus.Failed) },
            flow.Cards.Select(c => (c.Detail, c.Status)));

        // A send failure opens the composer, and a failed reply opens its conversation; each
        // failure raised one Failed reaction.
        flow.Open("c1");
        flow.Open("c2");
        Assert.Equal((true, "/chat/conv-2", 2), (composer, opened, reactions.Count(r => r == PetState.Failed)));
    }

    [Fact]
    public void Only_the_three_newest_prompts_keep_a_card_while_thinking_spans_every_flight()
    {
        var (flow, _) = NewFlow();
        var thinking = new List<bool>();
        flow.ThinkingChanged += thinking.Add;

        foreach (var id in new[] { "c1", "c2", "c3", "c4" })
            flow.Handle(new PetChatEvent.Sending(id, id == "c4" ? "  " : id));
        // Four flights but three cards, newest first; the oldest, c1, has none.
        Assert.Equal(new[] { ("c4", "Your attachment"), ("c3", "c3"), ("c2", "c2") }, flow.Cards.Select(c => (c.Id, c.Title)));

        foreach (var id in new[] { "c1", "c2", "c3", "c4" })
            flow.Handle(new PetChatEvent.Replied(id, "conv-" + id, "done", false));
        // Thinking turns on with the first flight and off only after the last reply.
        Assert.Equal(new[] { true, false }, thinking);
        Assert.DoesNotContain(flow.Cards, c => c.Id == "c1");
    }

    [Fact]
    public void Page_messages_parse_to_events_and_a_non_string_type_is_ignored()
    {
        Assert.Equal(new PetChatEvent.Sent("c1", "conv-1", "hi"), PetChatEvent.Parse(
            """{"type":"welsavio-pet-chat","event":{"type":"sent","clientId":"c1","conversationId":"conv-1","prompt":"hi"}}"""));
        // A numeric envelope type makes Parse return null instead of throwing.
        Assert.Null(PetChatEvent.Parse("""{"type":5,"event":{"type":"ready"}}"""));
    }

    // --- drag ---

    [Fact]
    public void A_press_becomes_a_drag_once_the_cursor_has_moved_the_threshold()
    {
        // Press at cursor 100,100 with the window at 10,20; the window follows the cursor's offset
        // from the press.
        var drag = new PetDrag(100, 100, 10, 20);

        // 3 px right and 1 down is under the threshold, so nothing moves.
        Assert.Equal<Step>((null, null, false), drag.Move(103, 101));
        Assert.False(drag.Moved);

        // Measured from the last crossing (here the press), so small steps add up.
        Assert.Equal<Step>((PetState.RunningRight, (14, 21), true), drag.Move(100 + PetDrag.DefaultThreshold, 101));
        // Two more pixels right is under the threshold from the last crossing at 104, so the
        // position follows but no state is asked for.
        Assert.Equal<Step>((null, (16, 21), false), drag.Move(106, 101));

        // Back where it began is still a drag.
        Assert.Equal<Step>((PetState.RunningLeft, (10, 21), false), drag.Move(100, 101));
        // Going back to 100 is 4 px left of the last crossing, so the running row flips to left
        // and Moved stays true.
        Assert.True(drag.Moved);

        // Mostly vertical: no running row asked for.
        Assert.Equal<Step>((null, (10, 60), false), drag.Move(100, 140));
    }

    /// <summary>
    /// Records each timer the flow asks for, so tests can check its delay, fire it, or see it
    /// disposed.
    /// </summary>
    private static (PetChatFlow Flow, List<Scheduled> Timers) NewFlow()
    {
        var timers = new List<Scheduled>();
        return (new PetChatFlow(Text, (after, fire) =>
        {
            var timer = new Scheduled(after, fire);
            timers.Add(timer);
            return timer;
        }), timers);
    }

    /// <summary>
    /// Fire runs the callback synchronously; Dispose only records that the flow cancelled the
    /// timer.
    /// </summary>
    private sealed class Scheduled(TimeSpan after, Action fire) : IDisposable
    {
        public TimeSpan After => after;
        public bool Disposed { get; private set; }
        public void Fire() => fire();
        public void Dispose() => Disposed = true;
    }
}
