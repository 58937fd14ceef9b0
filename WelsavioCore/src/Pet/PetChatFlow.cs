/*
 * Tracks each outgoing pet prompt by client id, from sending through reply, failure or timeout,
 * and keeps a short newest-first list of status cards for those prompts. Handle routes incoming
 * chat events. Sending events start or refresh a flight and its card. Failures and replies land
 * the flight and rewrite the card's detail, status and click target. Each flight holds its
 * conversation id and a scheduled timeout handle, and the thinking flag flips only when the count
 * of flights goes from zero to some or back. Open and Remove consume a card, and every card change
 * is broadcast as a fresh snapshot through CardsChanged.
 */
using System.Linq;

namespace Welsavio.Core.Pet;

/// <summary>
/// Owns the accountability loop for outgoing pet prompts. Structured API still
/// decides success or failure; this type only turns those observations into one
/// honest card and one short pet reaction.
/// </summary>
public sealed class PetChatFlow
{
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromMinutes(10);

    private readonly PetChatText _text;
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;
    /// <summary>
    /// An entry exists from the first Sending or Sent until Land removes it, so the dictionary's
    /// size alone drives IsThinking.
    /// </summary>
    private readonly Dictionary<string, (string? Conversation, IDisposable? Timeout)> _flights = new(StringComparer.Ordinal);
    /// <summary>
    /// Each card is paired with where clicking it leads, and Begin caps the list at
    /// PetMetrics.MaxCards.
    /// </summary>
    private readonly List<(PetChatCard Card, Target Target)> _cards = [];

    public PetChatFlow(PetChatText text, Func<TimeSpan, Action, IDisposable> schedule)
    {
        _text = text;
        _schedule = schedule;
    }

    public event Action<IReadOnlyList<PetChatCard>>? CardsChanged;
    public event Action<bool>? ThinkingChanged;
    public event Action<PetState>? Reaction;
    public event Action? CloseComposer;
    public event Action? OpenComposer;
    public event Action<string>? OpenPath;

    /// <summary>
    /// Builds a new list on every read, so a subscriber's snapshot does not change when _cards is
    /// edited later.
    /// </summary>
    public IReadOnlyList<PetChatCard> Cards => _cards.Select(c => c.Card).ToList();
    public bool IsThinking => _flights.Count > 0;

    public void Handle(PetChatEvent e)
    {
        switch (e)
        {
            case PetChatEvent.Sending sending:
                CloseComposer?.Invoke();
                // Sending carries no conversation yet, and Begin keeps any id already recorded, so
                // a Sent after a Sending fills the id in without adding a second card.
                Begin(sending.ClientId, sending.Prompt, null);
                break;
            case PetChatEvent.Sent sent:
                CloseComposer?.Invoke();
                Begin(sent.ClientId, sent.Prompt, sent.ConversationId);
                break;
            case PetChatEvent.SendFailed failed:
                // Landing first cancels the timeout and raises ThinkingChanged(false) before the
                // card reports the failure.
                Land(failed.ClientId);
                // A failed send points the card back at the composer, because there is no thread
                // to open.
                Update(failed.ClientId, _text.SendFailed, PetChatCardStatus.Failed, new Target.Composer());
                Reaction?.Invoke(PetState.Failed);
                break;
            case PetChatEvent.Replied replied:
                Land(replied.ClientId);
                if (replied.Failed)
                {
                    Update(replied.ClientId, _text.ReplyFailed, PetChatCardStatus.Failed, new Target.Thread(replied.ConversationId));
                    Reaction?.Invoke(PetState.Failed);
                }
                else
                {
                    // An empty reply text falls back to the generic ReplyReady wording.
                    Update(replied.ClientId,
                        replied.Text.Length == 0 ? _text.ReplyReady : replied.Text,
                        PetChatCardStatus.Done,
                        new Target.Thread(replied.ConversationId));
                    Reaction?.Invoke(PetState.Waving);
                }

                break;
        }
    }

    public void Open(string id)
    {
        int at = _cards.FindIndex(c => c.Card.Id == id);
        if (at < 0)
        {
            return;
        }

        // Target.Nothing matches no case, so a card without a conversation stays in the list and
        // nothing opens.
        switch (_cards[at].Target)
        {
            case Target.Thread thread:
                Remove(id);
                // Escaping keeps characters such as '/' or '?' inside a single path segment.
                OpenPath?.Invoke("/chat/" + Uri.EscapeDataString(thread.ConversationId));
                break;
            case Target.Composer:
                Remove(id);
                OpenComposer?.Invoke();
                break;
        }
    }

    public void Remove(string id)
    {
        // Publishes only when a card was actually removed, so an unknown id raises no event.
        if (_cards.RemoveAll(c => c.Card.Id == id) > 0)
        {
            Publish();
        }
    }

    private void Begin(string clientId, string prompt, string? conversationId)
    {
        (string? Conversation, IDisposable? Timeout) flight = _flights.TryGetValue(clientId, out var existing)
            ? existing
            : (null, null);
        flight.Conversation = conversationId ?? flight.Conversation;
        // Only the first Begin for an id schedules a timeout, so a later Sent keeps the original
        // deadline instead of restarting the ten minutes.
        flight.Timeout ??= _schedule(ReplyTimeout, () => TimedOut(clientId));

        // Read before the flight is stored, so ThinkingChanged(true) fires only on the step from
        // zero flights to one.
        bool wasThinking = IsThinking;
        _flights[clientId] = flight;
        if (!wasThinking)
        {
            ThinkingChanged?.Invoke(true);
        }

        Target target = flight.Conversation is { } conversation
            ? new Target.Thread(conversation)
            : new Target.Nothing();
        int at = _cards.FindIndex(c => c.Card.Id == clientId);
        if (at >= 0)
        {
            // An existing card keeps its title, detail and status and only its target changes, for
            // example to the thread once Sent supplies a conversation id.
            _cards[at] = (_cards[at].Card, target);
            return;
        }

        string title = prompt.Trim();
        _cards.Insert(0, (
            new PetChatCard(
                clientId,
                title.Length == 0 ? _text.YourAttachment : FirstLine(title),
                _text.Thinking,
                PetChatCardStatus.Thinking),
            target));
        if (_cards.Count > PetMetrics.MaxCards)
        {
            // With MaxCards at 3, inserting a fourth card at the front drops the oldest card at
            // index 3.
            _cards.RemoveRange(PetMetrics.MaxCards, _cards.Count - PetMetrics.MaxCards);
        }

        Publish();
    }

    private void TimedOut(string clientId)
    {
        // A timer that fires after the flight has already landed does nothing, so a late callback
        // cannot overwrite a reply.
        if (!_flights.TryGetValue(clientId, out var flight))
        {
            return;
        }

        // A timeout ends the flight but marks the card Stalled rather than Failed. A reply that
        // arrives later still updates the card, even though its Land finds no flight.
        Land(clientId);
        Update(
            clientId,
            _text.StillWorking,
            PetChatCardStatus.Stalled,
            flight.Conversation is { } conversation ? new Target.Thread(conversation) : new Target.Nothing());
    }

    private void Land(string clientId)
    {
        if (!_flights.Remove(clientId, out var flight))
        {
            return;
        }

        flight.Timeout?.Dispose();
        if (!IsThinking)
        {
            ThinkingChanged?.Invoke(false);
        }
    }

    private void Update(string clientId, string detail, PetChatCardStatus status, Target target)
    {
        int at = _cards.FindIndex(c => c.Card.Id == clientId);
        // Cards already trimmed by the cap or removed by the user are skipped silently.
        if (at < 0)
        {
            return;
        }

        _cards[at] = (_cards[at].Card with { Detail = detail, Status = status }, target);
        Publish();
    }

    private void Publish() => CardsChanged?.Invoke(Cards);

    private static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? text;

    /// <summary>
    /// Where a card click leads: a conversation thread, the composer, or nowhere.
    /// </summary>
    private abstract record Target
    {
        public sealed record Thread(string ConversationId) : Target;

        public sealed record Composer : Target;

        public sealed record Nothing : Target;
    }
}
