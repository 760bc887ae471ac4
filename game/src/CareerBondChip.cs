using Godot;
using TorsaTec.Art;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The felt neighbour of CareerRainbowLook: a pill that shows the bonus multiplier
/// a choice carries. It sits on a dark rounded panel, is circled by an animated
/// ring, and its hover reads the run's session text for this choice.
/// </summary>
public partial class CareerBondChip : MarginContainer
{
    CareerRainbowText _words, _times;
    PanelContainer     _pill;
    float              _t;

    public override void _Ready()
    {
        MouseFilter             = MouseFilterEnum.Stop;     // the tooltip needs the cell's own pointer
        MouseDefaultCursorShape = CursorShape.Help;
        foreach (string side in new[] { "left", "right", "top", "bottom" })
        {
            // These 3-pixel margins give the ring drawn outside the pill room to show, and the two
            // sides make up the trailing 6 in Bind's fit check.
            AddThemeConstantOverride($"margin_{side}", 3);
        }

        _pill = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };  // ring only — never the ticket's own hover
        var look = new StyleBoxFlat
        {
            BgColor = CareerRainbowLook.Night, AntiAliasing = true,
            ContentMarginLeft = 10f, ContentMarginRight = 10f,
            ContentMarginTop = 2f, ContentMarginBottom = 2f,
        };
        look.SetCornerRadiusAll(9);
        _pill.AddThemeStyleboxOverride("panel", look);
        AddChild(_pill);
        var pad = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment   = BoxContainer.AlignmentMode.Center,
        };
        pad.AddThemeConstantOverride("separation", 6);
        _pill.AddChild(pad);

        _words = new CareerRainbowText
        {
            Text = GameText.Get("rainbow.pill"),
            Font = CareerTheme.Label, FontSize = 14, OutlineSize = 0,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        pad.AddChild(_words);

        _times = new CareerRainbowText
        {
            Text = "",
            Font = CareerTheme.Data, FontSize = 16, OutlineSize = 0,
            Solid = CareerTheme.Gem,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        pad.AddChild(_times);

        CareerRankLook.TapShows(this);
    }

    /// <summary>
    /// Shows the multiplier of <paramref name="o"/>, shortens the label when the
    /// pill would not fit in <paramref name="width"/>, and sets the hover to the
    /// run's session text for this choice.
    /// </summary>
    public void Bind(CareerRun run, OptionPreview o, float width)
    {
        // The multiplier is set before the fit check, so the check measures the width of the
        // current value.
        _times.Set(CareerRainbowLook.Times(o.BondMultiplier));

        // Verbose while the pill has the ticket's width to spare.
        _words.Set(GameText.Get("rainbow.pill"));

        // CustomMinimumSize, not Size: a child's first layout can land after this bind,
        // so Size reads 0 on a freshly built ticket.
        // Pill = growing label + separation + times + horizontal margins + the cell's margins.
        if (_words.CustomMinimumSize.X + _times.CustomMinimumSize.X
            + 6f + 2 * 10f + 6f > width)
        {
            // Example: a 90-pixel label and a 30-pixel multiplier need 90 + 30 + 32 = 152 pixels,
            // which is more than a 140-pixel width, so the short label is used.
            _words.Set(GameText.Get("rainbow.pill-short"));
        }

        TooltipText = CareerRankLook.Wrap(CareerRainbowLook.Session(run, o), 62);
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // The ring's phase depends on _t, so the node redraws every frame for as long as it is
        // processing.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // _Draw can run before _Ready has built the pill.
        if (_pill == null) return;
        // The pill is a direct child, so its Position is already in this container's drawing
        // space.
        var r = new Rect2(_pill.Position, _pill.Size);
        // Growing the rect by 1 pixel keeps the ring just outside the pill's rounded edge, inside
        // the 3-pixel margin.
        CareerRainbowLook.DrawRing(this, r.Grow(1f), 10f, 2.5f, -_t * 0.5f, 1f, 3f);
    }
}
