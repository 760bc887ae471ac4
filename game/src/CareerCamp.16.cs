using System;
using System.Collections.Immutable;
using System.Linq;
using TorsaTec.Art;
using Godot;
using TorsaTec.Online;
using TorsaTec.Sim;
using TorsaTec.Career;
using static Godot.Colors;
using static TorsaTec.Game.CampLayout;
using static TorsaTec.Game.CareerTheme;

namespace TorsaTec.Game;

/// The run, alive. The screen embodies the rule it teaches: FIVE QUARTERS, and both
/// clocks land: the turn when the stopwatch stops, the play when the horses come in.
///
/// What it believes about itself, because the "practise with Zazz" returns proved how
/// cheaply this image can lie: the mons are where the facility is. The overlay is the
/// menu's colours at the training computer's own size and template, so what you see in
/// camp is what the facility answers with. The soma positions ARE the row. The mons are
/// one scene in two poses, so talking to one is moving it one pose, never a second
/// animation. The wipe is the rule shown; timing bows to stakes (finale quickens).
public partial class CareerCamp : Control
{
    /// <summary>
    /// Returns the first action button on the bag sheet whose trimmed label equals the localized
    /// "camp.bag.teach" text and that is visible in the tree, or null when none matches. The match
    /// is on label text, so it follows the current language: if the "camp.bag.teach" entry changes,
    /// or a second visible action is given the same wording, this finds a different button or the
    /// first of the two in child order.
    /// </summary>
    Button SettledButton()
    {
        // Trim comes before the comparison so padding around the label doesn't stop a match; the
        // game-text lookup is not trimmed, so a key whose text has its own leading or trailing
        // spaces never matches. IsVisibleInTree skips a button that is hidden itself or sits under
        // a hidden parent, so a teach button left behind but hidden doesn't count. OfType drops
        // every child that isn't a Button before the test, so labels and containers among the
        // actions are passed over. Only direct children of Actions are searched; a button nested
        // one level deeper is never found. An empty Actions gives null, so callers must handle the
        // no-button case.
        return _sheet.Actions.GetChildren().OfType<Button>()
            .Where(b => b.Text.Trim() == GameText.Get("camp.bag.teach") && b.IsVisibleInTree()).FirstOrDefault();
    }

}
