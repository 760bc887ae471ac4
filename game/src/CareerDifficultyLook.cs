// Difficulty's look-and-feel in two calls: CareerDifficultyLook.SetupPick()
// builds the picker's tile row (every tile a lock until the credential it
// needs shows), CareerDifficultyLook.PaidNote() draws the reward headline.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

public static class CareerDifficultyLook
{
    // A difficulty's copy key, or the whole level's when it has no
    // entry of its own (GameText.Keyword is null).
    public static string Keyword(string key)
    {
        // Falls back to the shared "difficulty" key so every tile's name still opens a card, even
        // for a level with no copy of its own.
        return GameText.Keyword(key) != null ? key : "difficulty";
    }

    // Signed percent for sentences ("-10%", "+25%").
    public static string Pct(int p)
    {
        // Zero counts as non-negative and reads "+0%"; a negative value already carries its own
        // minus sign.
        return p < 0 ? $"{p}%" : $"+{p}%";
    }

    // One resolver for the picker, codex and term cards: a level
    // keyword answers with both pay lines.
    public static KeywordContext Context(CareerContent content)
    {
        // The lookup reads content.Scenario.Difficulty on each call rather than capturing it, so
        // an id that matches no level, or a scenario with no rules, resolves to null.
        return new KeywordContext(id =>
        {
            DifficultyRules rules = content.Scenario.Difficulty;
            var level = rules?.Get(id);
            return level == null ? null : new KeywordArgs().Set("pay", Pct(rules.OptionalPay(level)), Tone.Good)
                                                           .Set("goal", Pct(rules.GoalPay(level)), Tone.Good);
        });
    }

    // Null for a scenario with no levels. Each tile holds a radio dot
    // (or a lock), the level's name and its pay line.
    // `tiles` (optional) collects each tile under its key so a
    // pick repaints in place instead of rebuilding the whole page and
    // popping the event log.
    public static Control SetupPick(CareerContent content, CareerCollection collection, string picked,
                                    Action<string> pick, Dictionary<string, Control> tiles = null)
    {
        var levels = CareerSetup.Difficulties(content, collection);
        if (levels.Count == 0) { return null; }
        var context = Context(content);
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
                                      SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        row.AddThemeConstantOverride("separation", 8);
        // The label names the choice it sits beside now too many can be
        // made here for the built-in radio dot alone to say which.
        var label = KeywordLine.Of(GameText.Get("career.difficulty.label"), CareerTheme.Label,
                                   CareerTheme.Size(15), CareerTheme.Muted, null, context);
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(label);
        foreach (var c in levels)
        {
            var tile = Tile(content, c, c.Key == picked, context);
            // Only open tiles get the pick handler; a locked tile's Picked is wired further down
            // to open its card instead.
            if (c.Open) { ((NatureRow)tile).Picked += () => pick(c.Key); }
            row.AddChild(tile);
            // A repeated key overwrites the earlier entry, so the map holds the last tile built
            // for that key.
            if (tiles != null) { tiles[c.Key] = tile; }
        }
        return row;
    }

    // Just the picked tile, or the first open one, for a preview.
    public static NatureRow SetupChosen(CareerContent content, CareerCollection collection, string picked)
    {
        var levels = CareerSetup.Difficulties(content, collection);
        if (levels.Count == 0) { return null; }
        // Falls back first to any open level and then to the first level, so a preview is still
        // drawn when nothing is open; that locked tile shows no radio.
        var c = levels.FirstOrDefault(x => x.Key == picked && x.Open)
                ?? levels.FirstOrDefault(x => x.Open) ?? levels[0];
        return (NatureRow)Tile(content, c, true, Context(content));
    }

    private static Control Tile(CareerContent content, DifficultyChoice c, bool on, KeywordContext context)
    {
        // A locked tile never shows as picked, even when its key is the one passed in.
        var tile = new NatureRow { On = on && c.Open, Tile = true, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        var inner = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", 8);
        tile.AddChild(inner);
        if (c.Open) { inner.AddChild(new NatureRadio { On = on, CustomMinimumSize = new Vector2(22, 22), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter }); }
        else { inner.AddChild(new CareerLockIcon { CustomMinimumSize = new Vector2(20, 24), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter }); }
        var lines = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
                                        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        lines.AddThemeConstantOverride("separation", 2);
        inner.AddChild(lines);
        var name = new KeywordLink { Id = Keyword(c.Key), Words = CareerShown.Shown(c.Level), Upper = true,
                                     Font = CareerTheme.Display, FontSize = CareerTheme.Size(22),
                                     Ink = c.Open ? CareerTheme.Ink : CareerTheme.Muted, Context = context, HitPad = 4 };
        lines.AddChild(name);
        // The single-credential wording is used only when both the count still needed and the
        // level's unlock threshold are at most one; otherwise the count is spelled out.
        string why = c.Open ? ""
            : c.Needs <= 1 && c.Level.Unlock <= 1 ? GameText.Get("career.difficulty.locked-one")
            : GameText.Format("career.difficulty.locked-more", new KeywordArgs().Set("n", c.Needs.ToString(), Tone.Plain));
        // A locked tile shows its lock reason in place of the pay line.
        string payLine = !c.Open ? why
            : c.Level.Lures > 0
                ? GameText.Format("career.difficulty.pay-lure", new KeywordArgs().Set("pay", Pct(c.Pay), Tone.Plain)
                      .Set("lures", c.Level.Lures.ToString(), Tone.Plain))
                : GameText.Format("career.difficulty.pay", new KeywordArgs().Set("pay", Pct(c.Pay), Tone.Plain));
        lines.AddChild(CareerTheme.Text(payLine, c.Open ? CareerTheme.Data : CareerTheme.LabelSemi,
                                        CareerTheme.Size(16), c.Open ? CareerTheme.GoodText : CareerTheme.Muted));
        if (!c.Open)
        {
            // Dims the whole tile, icon and text together, to mark it as unavailable.
            tile.Modulate = new Color(1, 1, 1, 0.62f);
            // Clicking a locked tile opens its name's card, where the
            // reasons it is locked can be read.
            tile.Picked += () => name.Open();
        }
        // Locked tiles reuse the same reason text in their tooltip, so the tile line and the hover
        // always agree.
        tile.TooltipText = c.Open
            ? GameText.Format("career.difficulty.tip", new KeywordArgs().Set("level", CareerShown.Shown(c.Level), Tone.Plain)
                  .Set("pay", Pct(c.Pay), Tone.Plain).Set("goal", Pct(c.GoalPay), Tone.Plain))
            : GameText.Format("career.difficulty.tip-locked", new KeywordArgs().Set("level", CareerShown.Shown(c.Level), Tone.Plain)
                  .Set("why", why, Tone.Plain));
        return tile;
    }

    // No words for Standard: nobody writes "(standard difficulty)".
    // A paid run's headline leads with the level's name.
    public static Control PaidNote(CareerRun run, TurnReport report)
    {
        return PaidNote(run, report.Pay);
    }

    // The same headline with only the number behind it, for a push
    // result that carries no render block.
    public static Control PaidNote(CareerRun run, int pay)
    {
        // A zero pay and a run without a difficulty both give no headline, so the caller must
        // handle null.
        if (pay == 0 || run.Difficulty is not { } level) { return null; }
        // The level placeholder is replaced after formatting with a keyword link, so the level
        // name in the headline opens its card.
        var note = KeywordLine.Of(
            GameText.Format("career.difficulty.paid", new KeywordArgs().Set("pay", Pct(pay), Tone.Plain))
                .Replace("{level}", $"[[{Keyword(level.Key)}|{CareerShown.Shown(level)}]]"),
            CareerTheme.LabelSemi, CareerTheme.Size(15), CareerTheme.GoodText, null, Context(run.Content));
        // Kept to one line so the headline never wraps beside the content it sits next to.
        note.Wrap = false;
        note.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return note;
    }

    // The one bench sentence that grew a rider: beaten on an optional
    // run with a retry left and nothing banked.
    public static Control RetryLine(RetryOffer offer)
    {
        Control line = KeywordLine.Of(GameText.Get(offer.Missed ? "career.retry.offer-missed" : "career.retry.offer"),
                                      CareerTheme.LabelSemi, CareerTheme.Size(16), CareerTheme.Ink);
        line.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        line.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return line;
    }

    // The camp headline the readiness line became when a career has a
    // try. Null on a career with none, and once the run is settled and
    // nothing is banked, so no offer ever says a trainer cannot retry
    // for want of a try when they never were losing one.
    public static Control CampLine(CareerRun run)
    {
        // Only careers whose scenario allows at least one retry get a camp line.
        if (run.Difficulty == null || run.Content.Scenario.Difficulty is not { Retries: > 0 }) { return null; }
        // A finished run with no open offer shows nothing, rather than saying a retry was used up.
        if (run.IsOver && run.RetryOffer == null) { return null; }
        // The guided run tells the readiness story first; the retry line
        // waits its turn, one question for the player at a time.
        if (CareerGuide.FinishedFor(run) is { } goal && CareerGuide.Now.InGuidedCareer(goal)
            && !CareerGuide.Now.Met.Contains("race")) { return null; }
        // With no retries left the line switches to the "used" wording and is muted.
        bool ready = run.Content.Scenario.Difficulty.Retries > run.Choices.Count(CareerRun.IsRetry);
        var line = KeywordLine.Of(GameText.Get(ready ? "career.retry.ready" : "career.retry.used"),
                                  CareerTheme.Label, CareerTheme.Size(15),
                                  ready ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Muted);
        line.Wrap = false;
        return line;
    }
}
