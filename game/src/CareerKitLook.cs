using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using RacePlan = TorsaTec.Sim.RacePlan;
using System;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>
/// A horse's chosen game plan and the item bag she carries, set out where the rest of what the game
/// held back about a horse is shown - on her page in camp and her race card, beside why she sits where
/// she does in the queue. A plan shows as its strategy word - neither she nor her tooltip names an item.
/// </summary>
public static class CareerKitLook
{
    /// <summary>An item's bold name, and what it does, tip wording.</summary>
    public static (string Title, string Detail) ItemWords(CareerRun run, string item)
    {
        ItemInfo it = RaceKit.Item(run.Pack, item);
        // An unknown item falls back to its raw id for the title and gets an empty detail.
        String name = it != null ? GameText.Name(it) : item;
        String title = GameText.Format("kit.item.title", new KeywordArgs().Set("item", name.ToUpperInvariant()));
        String want = it != null ? ItemText(it) : "";
        return (title, want);
    }

    /// <summary>A game plan's bold name, what it asks of her when the round is called, and the race rule
    /// that ends it if there is one.</summary>
    public static (string Title, string Detail) PlanWords(CareerRun run, RacePlan plan)
    {
        String hand = RaceKit.SwitchText(plan, run.Content.Scenario.Rules);
        String title = GameText.Format("kit.plan.title", new KeywordArgs().Set("plan", RaceKit.PlanName(plan).ToUpperInvariant()));
        // The switch text is joined after a single space, and only when it is not empty, so a plan
        // with no ending rule shows no trailing space.
        return (title, RaceKit.PlanText(plan) + (hand.Length > 0 ? " " + hand : ""));
    }

    private static string ItemText(ItemInfo item)
    {
        String text = GameText.Tooltip(item).Trim();
        if (text.Length == 0) return "";
        // Upper-cases only the first character and adds a closing stop when one is missing, so
        // "slows a rival" becomes "Slows a rival." and a blank tooltip stays an empty string.
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return text.EndsWith('.') ? text : text + ".";
    }

    /// <summary>The hover hint held at the foot of her page.</summary>
    public static string PlanFoot => GameText.Get("kit.plan.foot");

    /// <summary>A plan's words behind the row it sits on - read as one card, like every other chip.
    /// The hover hint runs beneath, passing straight through.</summary>
    public static string PlanTip(CareerRun run, RacePlan plan) => Lines(PlanWords(run, plan)) + "\n" + PlanFoot;

    /// <summary>The firing plan's words, and how she fares with her other plan, behind the row it sits on,
    /// the same way Fired up's would when there is one.</summary>
    public static string FiredUpTip(ContentPack pack, FiredUpForecast odds)
    {
        Tip tip = PaddockText.FiredUp(pack, odds);
        // The foot line is appended only when the tip has one; otherwise the text ends at the
        // body.
        return tip.Title.ToUpperInvariant() + "\n" + tip.Body + (tip.Foot != null ? "\n" + tip.Foot : "");
    }

    private static string Lines((string Title, string Detail) words) => words.Title + "\n" + words.Detail;

    /// <summary>A chip that carries its own words behind the pointer - never a native one. Text is
    /// always the full words; each caller wraps whatever narrower space it has.</summary>
    public static Control PaddockChip(string text, (string Title, string Detail) words, string foot = null, int size = 13)
    {
        Control chip = (Control)CareerTheme.Chip(text.ToUpperInvariant(), CareerTheme.Inset, size, CareerTheme.Ink, 7);
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // Pass keeps the chip's hover tip working while clicks still reach the row beneath it.
        chip.MouseFilter = Control.MouseFilterEnum.Pass;
        InfoTips.Attach(chip, () => new Tip(words.Title, words.Detail, CareerTheme.Accent, foot));
        return chip;
    }

    /// <summary>One word of a two-word tip row, the pointer's own words behind it.</summary>
    public static Label Piece(string text, string tip, int size, Color color)
    {
        Label word = CareerTheme.Text(text, CareerTheme.LabelSemi, size, color);
        word.TooltipText = CareerRankLook.Wrap(tip, 62);
        word.MouseFilter = Control.MouseFilterEnum.Stop;
        word.MouseDefaultCursorShape = Control.CursorShape.Help;
        word.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        word.GuiInput += (e) => PressTip(word, e);
        CareerRankLook.Explained(word);
        return word;
    }

    private static void PressTip(Label word, InputEvent e)
    {
        if (e is not InputEventMouseButton m || m.ButtonIndex != MouseButton.Left) return;
        // The tip pops on release, not on press, and the event is accepted either way so a left
        // click on the word goes no further.
        if (!m.Pressed) CareerRankLook.PopTip(word);
        word.AcceptEvent();
    }
}

/// <summary>
/// A horse's two-word read - the plan she chose and the dose she still holds - chipped where the rest
/// of what the game held back about her is said. Where there is nothing to say the words simply are
/// not shown. Meant to share one line with the factors behind Favorite's placing, on whatever space
/// there is - or to carry a line of its own.
/// </summary>
public partial class CareerKitRow : HBoxContainer
{
    /// <summary>The dose read, if she has one to hit with - the game's plan chip, told as her medic plan.</summary>
    public Label Fired { get; private set; }

    /// <summary>The plan read - the game's plan chip, told as her own plan.</summary>
    public Label Plan { get; private set; }

    public override void _Ready()
    {
        // Ignore lets the pointer reach the word labels rather than stopping at the row.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 0);
    }

    public void Bind(CareerRun run, RacePreview race, int size = 15)
    {
        // QueueFree deletes the old children only at the end of the frame, so the references are
        // cleared right away to keep stale labels from being used after a rebind.
        foreach (Node child in GetChildren()) child.QueueFree();
        Fired = Plan = null;
        var parts = new List<Control>();
        if (race != null && race.Plan != RacePlan.None) parts.Add(Plan = CareerKitLook.Piece(RaceKit.PlanName(race.Plan), CareerKitLook.PlanTip(run, race.Plan), size, CareerTheme.Ink));
        FiredUpForecast fired = race?.FiredUp;
        if (fired != null) parts.Add(Fired = CareerKitLook.Piece(PaddockText.FiredUpLine(fired), CareerKitLook.FiredUpTip(run.Pack, fired), size, CareerTheme.Ink));
        // With no plan and no forecast the row hides itself rather than leaving an empty line.
        Visible = parts.Count > 0;
        for (int i = 0; i < parts.Count; i++)
        {
            // The dot separator goes only between two words, never before the first one.
            if (i > 0) AddChild(CareerTheme.Text(" · ", CareerTheme.LabelSemi, size, CareerTheme.Muted));
            AddChild(parts[i]);
        }
        // When both words share the line, the plan keeps its full text and only the forecast gets
        // trimmed with an ellipsis.
        if (Plan != null && Fired != null) Plan.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        // The forecast takes the spare width when it is present; otherwise the plan does.
        Control wide = (Control)Fired ?? Plan;
        if (wide != null) wide.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }
}
