/*
 * Plays an egg hatching as a timed sequence and then shows what hatched. Build lays out a header,
 * a 150-pixel stage with the egg, a hidden hatchling face and a clear flash rect, and a side
 * column whose details sit in a fully transparent _after box. _Process moves through _shown: it
 * starts three shake-and-crack cycles, then calls ShowHatched once they should be over.
 * ShowHatched reveals the face, flashes, retitles, unhides the details and starts an auto-close
 * countdown. A click, accept or back skips straight to the reveal, and a second one closes the
 * panel.
 */
using System;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// An egg hatching: it shakes and cracks, then shows the hatchling - what it is, where it came from, what it
/// inherited and the skill it carries, if any.
/// </summary>
public partial class CareerHatchPanel : CareerMoment
{
    public EggHatch Hatch;
    private CareerEggIcon _egg;
    private CareerWildFace _face;
    private Control _stage;
    private Control _after;
    private Label _title;
    private ColorRect _flash;
    private double _clock;
    /// <summary>
    /// Phase of the sequence: 0 before the shakes start, 1 while shaking, and 2 once the hatchling
    /// is shown.
    /// </summary>
    private int _shown;
    /// <summary>
    /// A negative value means no auto-close is pending; ShowHatched sets it, and _Process counts it
    /// down.
    /// </summary>
    private double _closeIn = -1d;

    protected override float Width => Wide(760f);

    public bool Done { get; private set; }
    public double Pace = 1d;
    /// <summary>
    /// Every shake timing is multiplied by this clamped pace, so Pace 3 acts as 1.4 and Pace 0 acts
    /// as 0.2.
    /// </summary>
    private double P => Math.Clamp(Pace, 0.2d, 1.4d);

    protected override void Build(VBoxContainer col)
    {
        // Pass lets the window handle mouse events and still forward them to its parent.
        Window.MouseFilter = Control.MouseFilterEnum.Pass;
        var h = Hatch;
        var status = Run.Egg;
        var head = Box(true, 14);
        col.AddChild(head);
        var cap = CareerTheme.Chip(GameText.Get("egg.cap"), CareerEggLook.Hatched, 16, CareerTheme.TextOn(CareerEggLook.Hatched), 10);
        cap.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        head.AddChild(cap);
        _title = CareerTheme.Text(GameText.Get("egg.hatching"), CareerTheme.Display, 34);
        _title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _title.ClipText = true;
        head.AddChild(_title);
        var row = Box(true, 22);
        col.AddChild(row);
        _stage = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(150f, 150f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        row.AddChild(_stage);
        var species = Run.Pack.FindSpecies(h.Species);
        // Centres the 104x128 egg on the 150x150 stage: (150-104)/2 = 23 and (150-128)/2 = 11.
        _egg = new CareerEggIcon { Look = CareerEggLook.Of(Run.Pack, h.Species), Size = new Vector2(104f, 128f), Position = new Vector2(23f, 11f) };
        _stage.AddChild(_egg);
        // The face starts hidden and only ShowHatched makes it visible; a shiny hatchling gets the
        // Gem frame instead of the hatched colour.
        _face = new CareerWildFace { Portrait = species != null ? CareerArt.Portrait(species, h.Shiny) : null, Frame = h.Shiny ? CareerTheme.Gem : CareerEggLook.Hatched, Shiny = h.Shiny, Face = 132, Position = new Vector2(6f, 6f), Visible = false };
        _stage.AddChild(_face);
        // The flash spans the whole stage and starts at alpha 0. It is added last, so it draws
        // over both the egg and the face.
        _flash = new ColorRect { Color = new Color(1f, 1f, 1f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore, Size = new Vector2(150f, 150f) };
        _stage.AddChild(_flash);
        var side = Box(false, 6);
        side.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        side.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(side);
        // This is null when there is no egg status or the egg has no parent, and it then picks the
        // parent-less wording here and below.
        var parent = status?.Egg.Parent != null ? GameText.SpeciesName(Run.Pack, status.Egg.Parent) : null;
        side.AddChild(CareerTheme.Text(parent != null
            ? GameText.Format("egg.hatch.from-parent", h.Steps, CareerTheme.Args(("parent", parent.ToUpperInvariant())))
            : GameText.Format("egg.hatch.from-none", h.Steps, null), CareerTheme.Label, 16, CareerTheme.Muted));
        _after = Box(false, 8);
        // Alpha 0 keeps the details' layout space while hiding them until ShowHatched sets
        // Modulate to white.
        _after.Modulate = new Color(1f, 1f, 1f, 0f);
        side.AddChild(_after);
        var titlebar = Box(true, 10);
        _after.AddChild(titlebar);
        var name = GameText.SpeciesName(Run.Pack, h.Species);
        var title = (h.Shiny ? GameText.Format("egg.shiny-name", CareerTheme.Args(("name", name))) : name).ToUpperInvariant();
        titlebar.AddChild(CareerTheme.Text(title, CareerTheme.Display, 40, h.Shiny ? CareerTheme.Readable(CareerTheme.Gem) : null));
        if (species != null)
        {
            foreach (var t in species.Types)
            {
                var col2 = CareerTheme.TypeColor(t);
                var chip = CareerTheme.Chip(GameText.TypeName(t).ToUpperInvariant(), col2, 13, CareerTheme.TextOn(col2), 6);
                chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                titlebar.AddChild(chip);
            }
        }
        var traits = h.Traits;
        // The traits line needs both the traits and a known species.
        if (traits != null && species != null)
        {
            _after.AddChild(CareerTraitsLook.Line(Run.Content, species, traits, 22f, 15, true));
        }
        // What the egg passed on, and from whom, with the full wording on hover.
        var egg = status?.Egg;
        if (egg != null)
        {
            var chips = CareerEggLook.InheritChips(Run.Content, egg, 15, false);
            // When InheritChips returns null, no inheritance row is added.
            if (chips != null)
            {
                var ib = Box(true, 8);
                _after.AddChild(ib);
                var from = CareerTheme.Text(parent != null
                    ? GameText.Format("egg.hatch.from", CareerTheme.Args(("parent", parent.ToUpperInvariant())))
                    : GameText.Get("egg.hatch.inherited"), CareerTheme.Label, 15, CareerTheme.Muted);
                from.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                ib.AddChild(from);
                chips.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                chips.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                ib.AddChild(chips);
                ib.MouseFilter = Control.MouseFilterEnum.Pass;
                ib.TooltipText = parent != null
                    ? GameText.Format("egg.hatch.inherited-tip", CareerTheme.Args(("parent", parent), ("words", CareerEggLook.InheritsWords(Run, egg))))
                    : GameText.Format("egg.hatch.inherited-tip-none", CareerTheme.Args(("words", CareerEggLook.InheritsWords(Run, egg))));
            }
        }
        if (h.Skill != null)
        {
            var hb = Box(true, 8);
            _after.AddChild(hb);
            var note = CareerTheme.Text(GameText.Get("egg.hatch.hint"), CareerTheme.Label, 15, CareerTheme.Muted);
            note.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            hb.AddChild(note);
            var heldBy = new Color("e8384f");
            var skillChip = CareerTheme.Chip(
                CareerEggLook.SkillOf(Run, h.Skill, h.SkillName).ToUpperInvariant(), heldBy, 15, Colors.White, 8);
            skillChip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            hb.AddChild(skillChip);
            // The discount for the hatchling's hint level is shown next to the level as the "off"
            // value.
            var off = Run.Content.Partners.Hint.Discount(h.HintLevel);
            var line = CareerTheme.Text(GameText.Format("egg.hatch.hint-level",
                CareerTheme.Args(("level", h.HintLevel.ToString()), ("off", off.ToString()))), CareerTheme.Data, 17);
            line.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            hb.AddChild(line);
        }
        _after.AddChild(CareerMoment.Para(GameText.Get("egg.hatch.joins"), CareerTheme.LabelSemi, 16, CareerTheme.Muted));
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        // Waits 0.15*P seconds before shaking, so the egg first sits still.
        if (_shown == 0 && _clock >= 0.15d * P)
        {
            _shown = 1;
            var t = _egg.CreateTween();
            // Each cycle tilts right for 0.09P, left for 0.13P and back for 0.09P, then cracks and
            // pauses for 0.12P. That is 0.43P per cycle, and 1.29P for all three.
            for (var k = 0; k < 3; k++)
            {
                // Copies k so each callback keeps its own cycle number, giving crack values of
                // 1/3, 2/3 and 1.
                var i = k;
                t.TweenProperty(_egg, "rotation", 0.22f, 0.09d * P).SetTrans(Tween.TransitionType.Sine);
                t.TweenProperty(_egg, "rotation", -0.22f, 0.13d * P).SetTrans(Tween.TransitionType.Sine);
                t.TweenProperty(_egg, "rotation", 0f, 0.09d * P).SetTrans(Tween.TransitionType.Sine);
                t.TweenCallback(Callable.From(() => { _egg.Crack = (i + 1) / 3f; _egg.QueueRedraw(); }));
                t.TweenInterval(0.12d * P);
            }
        }
        else if (_shown == 1 && _clock >= 0.15d * P + 1.29d * P + 0.10d)
        {
            ShowHatched();
        }
        // The auto-close countdown only advances while the panel is interactive, so it pauses
        // otherwise.
        if (_closeIn > 0d && Interactive)
        {
            _closeIn -= delta;
            if (_closeIn <= 0d)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// The shell goes and the hatchling is shown, shiny if it is.
    /// </summary>
    private void ShowHatched()
    {
        // Input and the timer can both reach this method, and the guard keeps the reveal from
        // replaying.
        if (Done)
        {
            return;
        }
        _shown = 2;
        Done = true;
        _egg.Visible = false;
        _face.Visible = true;
        _face.Scale = new Vector2(0.6f, 0.6f);
        // A pivot at the face's centre makes the 0.6-to-1 scale tween grow outward rather than
        // from the top-left corner.
        _face.PivotOffset = new Vector2(69f, 69f);
        _face.CreateTween().TweenProperty(_face, "scale", Vector2.One, 0.30d).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        _flash.Color = new Color(1f, 1f, 1f, 0.9f);
        // The flash jumps to 0.9 alpha and fades to 0 over 0.35 s.
        _flash.CreateTween().TweenProperty(_flash, "color:a", 0f, 0.35d);
        _title.Text = Hatch.Shiny ? GameText.Get("egg.hatched-shiny") : GameText.Format("egg.hatched-name", CareerTheme.Args(("name", GameText.SpeciesName(Run.Pack, Hatch.Species).ToUpperInvariant())));
        _after.Modulate = Colors.White;
        // Closes on its own 2.2 s after the reveal unless the player closes it first.
        _closeIn = 2.2d;
    }

    public override void _GuiInput(InputEvent e)
    {
        // A mouse press before the reveal skips to it, and a press after it closes the panel.
        if (Interactive && e is InputEventMouseButton m && m.Pressed) { if (Done) Close(); else ShowHatched(); }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Interactive || !(Controls.Accept(e) || Controls.Back(e))) return;
        // Marking the input as handled keeps the same accept or back press from also reaching
        // other handlers.
        GetViewport().SetInputAsHandled();
        if (Done) Close(); else ShowHatched();
    }
}
