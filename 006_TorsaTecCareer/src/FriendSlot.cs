using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Career;

/// <summary>
/// Where a borrowed card sits in the deck: ONE friend at a time.
/// </summary>
public static class FriendSlot
{
    /// <summary>How many borrowed cards a deck may hold.</summary>
    public const int Most = 1;

    /// <summary>Whether a card is somebody else's for a spell.</summary>
    public static bool Borrowed(this PartnerCard card) => card?.Loan != null;

    /// <summary>The borrowed card in a deck, or null.</summary>
    public static PartnerCard Friend(IEnumerable<PartnerCard> deck)
        => deck.FirstOrDefault(c => Borrowed(c));

    /// <summary>The owned cards in a deck — what is left once the friend has
    /// been returned.</summary>
    public static PartnerCard[] OwnOnly(IEnumerable<PartnerCard> deck)
        => deck.Where(c => !Borrowed(c)).ToArray();

    /// <summary>
    /// Add the borrowed card to the deck: it REPLACES an existing friend's
    /// card if there is one, otherwise a card of the same species or line;
    /// failing both it takes a free slot, or the last one when the deck is full.
    ///
    /// Returns null when the borrowed card is the racer's own species.
    /// </summary>
    public static List<PartnerCard> Take(IReadOnlyList<PartnerCard> deck, PartnerCard borrowed,
                                         int slots, string racer, CareerContent content = null)
    {
        // A borrowed card of the racer's own species is refused outright, and callers must handle
        // the null rather than a deck.
        if (borrowed.Species == racer) return null;

        // Work on a copy so the caller's deck is left as it was when the swap happens.
        List<PartnerCard> list = [.. deck];
        // An existing friend's card is always the first choice to replace, which keeps the deck at
        // one borrowed card at most.
        int held = list.FindIndex(c => c.Borrowed());
        // No friend's card to replace: take the place of a card of the same
        // species, or of the same line when content can say.
        if (held < 0) held = list.FindIndex(c =>
            c.Species == borrowed.Species
            || (content != null
                && CareerSetup.LineOf(content, c.Species) == CareerSetup.LineOf(content, borrowed.Species)));

        // After the swap, any other card of the same species or line is dropped, so the deck can
        // shrink by more than one card.
        if (held >= 0) { list[held] = borrowed; list.RemoveAll(c => !ReferenceEquals(c, borrowed) && (c.Species == borrowed.Species || (content != null && CareerSetup.LineOf(content, c.Species) == CareerSetup.LineOf(content, borrowed.Species)))); } // only ONE of a line at a time
        else if (list.Count < Math.Max(1, slots)) list.Add(borrowed);
        else list[^1] = borrowed;
        // The returned list may differ in length from the deck passed in: one longer after a
        // free-slot add, shorter after line removals.
        return list;
    }
}
