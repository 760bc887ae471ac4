using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// A training session's stage over the camp: the facility's backdrop with the racer (and its
/// partners, or the egg that hatched) working, the facility's name and how the session went, the
/// five stat gains with their bonuses, and any level the racer or the facility gained. It fades in,
/// holds for <see cref="Seconds"/>, fades out, frees itself and calls <see cref="Back"/>.
/// </summary>
public partial class CampStage : Control
{
    /// <summary>The backdrop's name: res://content/camp/{Background}.png, a plain fill without it.</summary>
    public string Background = "";
    public string Facility = "";
    public string FacilityName = "";
    public string Sub = "";
    public string Status = "";
    /// <summary>Each stat's gain and the bonus inside it, in stat order.</summary>
    public (int Gain, int Bonus)[] Stats = [];
    /// <summary>The partners' friendship training was on.</summary>
    public bool Boost;
    public IReadOnlyList<StagePartner> Partners = [];
    public Species Trainer;
    public bool Shiny;
    public ChaseReport Chase;
    public bool Hatching;
    public string HatchSpecies;
    /// <summary>A bot runs the career (shorter), and the pace its stage timing runs at.</summary>
    public (bool Bot, double Pace) Tune = (false, 1);
    /// <summary>The player is watching the races, so the stage is shown even for a bot.</summary>
    public bool Watch;
    public double Seconds = 4.2;
    public int LevelUp;
    public string LevelText = "";
    public int FacilityUp;
    public string FacilityText = "";
    public int Variant;
    public Action Back;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 50;
        var backdrop = GameContent.Texture($"camp/{Background}.png");
        Control back = backdrop != null
            ? new TextureRect
            {
                Texture = backdrop, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore,
            }
            : new ColorRect { Color = CareerTheme.BackdropBottom, MouseFilter = MouseFilterEnum.Ignore };
        back.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(back);

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        column.SetAnchorsPreset(LayoutPreset.FullRect);
        column.AddThemeConstantOverride("separation", 12);
        AddChild(column);
        column.AddChild(Centred(CareerTheme.Text(FacilityName.ToUpperInvariant(), CareerTheme.Display, 44, CareerTheme.Ink)));
        column.AddChild(Centred(CareerTheme.Text(Sub, CareerTheme.Label, 18, CareerTheme.Muted)));

        // The racer in the middle, the partners either side, the hatchling beside it.
        var cast = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center, CustomMinimumSize = new Vector2(0, 160) };
        cast.AddThemeConstantOverride("separation", 24);
        column.AddChild(cast);
        foreach (var partner in Partners)
            cast.AddChild(Mon(partner.Species, false, 2));
        if (Trainer != null) cast.AddChild(Mon(Trainer, Shiny, 3));
        if (Hatching && HatchSpecies != null && GameContent.LoadPack().FindSpecies(HatchSpecies) is { } hatched)
            cast.AddChild(Mon(hatched, false, 2));

        column.AddChild(Centred(CareerTheme.Text(Status, CareerTheme.LabelSemi, 20, Boost ? CareerTheme.GoldText : CareerTheme.Ink)));
        var gains = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        gains.AddThemeConstantOverride("separation", 10);
        column.AddChild(gains);
        for (var i = 0; i < Stats.Length && i < CareerTheme.StatColors.Length; i++)
        {
            if (Stats[i].Gain == 0) continue;
            var text = $"{CareerTheme.StatShort[i]} {CareerTheme.Signed(Stats[i].Gain)}" + (Stats[i].Bonus > 0 ? $" ({CareerTheme.Signed(Stats[i].Bonus)})" : "");
            gains.AddChild(CareerTheme.Chip(text, CareerTheme.StatColors[i], 16, Colors.White, 8));
        }
        if (LevelUp > 0) column.AddChild(Centred(CareerTheme.Text(LevelText, CareerTheme.Display, 26, CareerTheme.AccentText)));
        if (FacilityUp > 0) column.AddChild(Centred(CareerTheme.Text(FacilityText, CareerTheme.Display, 26, CareerTheme.GoodText)));

        // A bot's stage runs at its pace; every fade scales with it.
        var pace = Math.Max(0.1, Tune.Pace);
        Modulate = new Color(1, 1, 1, 0);
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 1f, 0.25 * pace);
        tween.TweenInterval(Math.Max(0, Seconds - 0.5 * pace));
        tween.TweenProperty(this, "modulate:a", 0f, 0.25 * pace);
        tween.TweenCallback(Callable.From(() =>
        {
            QueueFree();
            Back?.Invoke();
        }));
    }

    private static Control Centred(Label label)
    {
        label.HorizontalAlignment = HorizontalAlignment.Center;
        return label;
    }

    private static Control Mon(Species species, bool shiny, int scale)
    {
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(40 * scale, 50 * scale) };
        var mon = CampMon.Make(species, shiny, scale);
        mon.Position = new Vector2(20 * scale, 45 * scale);
        mon.Beat(0, "Hop", "Idle");
        holder.AddChild(mon);
        return holder;
    }
}
