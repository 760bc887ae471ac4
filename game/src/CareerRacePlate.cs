using Godot;
using System;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The race plate in the corner of the centre bank: the race being run, what it
/// asks, the player's placing once the racer is in, and what the race means for
/// a title at stake.
///
/// It never hides the start: the gate lamps and the starter's shout are the
/// countdown. Its one button reads Skip while the race runs and Continue once it
/// is finished.
/// </summary>
public partial class CareerRacePlate : CanvasLayer
{
    public RaceDay Day;
    public RaceView View;
    public CareerRun Run;      // to be asked about the final's title stake (job 03)

    /// <summary>True once the finish is on screen: the button then reads as the
    /// way on, rather than a skip that can no longer happen.</summary>
    public bool Finished;

    UiSkin _built;
    Control _root;
    Label _status;
    Label _verdict;
    PanelContainer _box;
    Button _button;
    CareerGoalBanner _banner;
    bool _racerIn;
    bool _buttonFinished;

    /// The plate's top offset on a phone, below the bar.
    const float PhoneTop = 60f;

    public event Action Leave;

    public override void _Ready()
    {
        // Layer 11 draws the plate above canvas layers with a lower index.
        Layer = 11;
        Build();
    }

    void Build()
    {
        _root?.QueueFree();
        _built  = UiTheme.Skin;
        _racerIn = false;
        // The root ignores the mouse so clicks pass through to the race, except where the button
        // catches them.
        _root = new Control { Theme = UiTheme.Build(), MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // and what the race means, in the foreground — but only until the start:
        // once the field is moving the gate lamps are the countdown
        _banner = new CareerGoalBanner { Day = Day, MouseFilter = Control.MouseFilterEnum.Ignore };
        _banner.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_banner);

        bool phone = CareerTheme.Phone;
        var box = _box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel",
            phone ? UiTheme.Window(0.93f, 10, 6)
                  : UiTheme.Window(0.93f, 6, 2));
        box.SetAnchorsPreset(phone ? Control.LayoutPreset.TopRight : Control.LayoutPreset.BottomRight);
        // On a phone the card hangs from the top-right corner below the bar;
        // on desktop it sits in the bottom-right corner and the view keeps
        // clear of it.
        box.GrowHorizontal = Control.GrowDirection.Begin;
        box.GrowVertical = phone ? Control.GrowDirection.End : Control.GrowDirection.Begin;
        box.OffsetRight  = -8;
        if (phone) box.OffsetTop = PhoneTop;
        else       box.OffsetBottom = -8;
        _root.AddChild(box);
        // Only the desktop layout asks the view to keep clear of the card; on a phone it hangs
        // below the bar and is hidden while results or the field list are open.
        if (!phone) View.KeepClear(box);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", phone ? 10 : 6);
        box.AddChild(row);
        var title = row;
        var text = row;
        if (phone)
        {
            // TWO lines on a phone: the chips and the race name on one, the
            // status and verdict on the other, stacked beside the button.
            // Desktop keeps the single row.
            var column = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            column.AddThemeConstantOverride("separation", 0);
            row.AddChild(column);
            title = new HBoxContainer();
            title.AddThemeConstantOverride("separation", 10);
            column.AddChild(title);
            text = new HBoxContainer();
            text.AddThemeConstantOverride("separation", 10);
            column.AddChild(text);
        }

        var race = Day.Race;
        title.AddChild(race.Goal
            ? Chip(GameText.Get("flow.race-plate.goal"), UiTheme.AccentFill, UiTheme.OnAccent)
            : Chip(CareerShown.Shown(Day.Preview.Tier).ToUpperInvariant(), UiTheme.FrameMid, UiTheme.Ink));

        // On a phone the race name is never smaller than the text floor, with a base size of 22.
        var label = UiTheme.Text(CareerShown.Shown(race).ToUpperInvariant(), UiTheme.Display, phone ? System.Math.Max(22, CareerTheme.TextFloor) : 18);
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        title.AddChild(label);

        _status = UiTheme.Text("", UiTheme.Label, phone ? System.Math.Max(17, CareerTheme.TextFloor) : 15, UiTheme.FrameLight);
        _status.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        text.AddChild(_status);

        _verdict = UiTheme.Text("", UiTheme.Label, phone ? System.Math.Max(17, CareerTheme.TextFloor) : 15);
        _verdict.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        text.AddChild(_verdict);

        _button = TouchTargets.Grow(new Button {
            CustomMinimumSize = phone ? new Vector2(124, CareerTheme.Tap(0)) : new Vector2(80, 26),
            TooltipText = GameText.Get("career.results.continue-tip"),
        });
        if (phone) _button.AddThemeFontSizeOverride("font_size", CareerTheme.Size(18));
        else
        {
            _button.AddThemeFontSizeOverride("font_size", UiTheme.Sized(15));
            // the skin's vertical content margins are trimmed to 2 so the
            // button stays as short as its minimum size
            foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            {
                // Each state gets its own duplicate of the theme's stylebox, so trimming the
                // margins leaves the shared theme untouched.
                var style = (StyleBox)UiTheme.Build().GetStylebox(state, "Button").Duplicate();
                style.ContentMarginTop = style.ContentMarginBottom = 2;
                _button.AddThemeStyleboxOverride(state, style);
            }
        }
        _button.Pressed += () => Leave?.Invoke();
        row.AddChild(_button);
        ShowStatus();
    }

    /// A status chip in the field plate's own paint.
    static PanelContainer Chip(string text, Color fill, Color ink)
    {
        var chip = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        chip.AddThemeStyleboxOverride("panel", UiTheme.Box(fill, fill.Lightened(0.3f),
            null, CareerTheme.Phone ? 8 : 6, 1));
        chip.AddChild(UiTheme.Text(text, UiTheme.Label, CareerTheme.Phone ? System.Math.Max(15, CareerTheme.TextFloor) : 13, ink));
        return chip;
    }

    void ShowStatus()
    {
        var race = Day.Race;
        if (!_racerIn)
        {
            _status.Text = race.Goal
                ? GameText.Format("career.results.goal", new KeywordArgs().Set("need", race.NeedText, Tone.Plain))
                : GameText.Format("flow.race-plate.favourite", new KeywordArgs().Set("rank", Day.Preview.Favourite.ToString(), Tone.Plain));
            // Only a tuple from the stake query shows a stake line; with no run or no stake the
            // verdict stays empty. A stake of one round uses the last-round wording.
            _verdict.Text = Run?.FinalsStake(race) is (var title, var rounds)
                ? GameText.Format(rounds > 1 ? "flow.race-plate.stake" : "flow.race-plate.stake-last", new KeywordArgs().Set("title", CareerShown.Shown(title), Tone.Plain).Set("n", rounds.ToString(), Tone.Plain)).ToUpperInvariant()
                : "";
            _verdict.AddThemeColorOverride("font_color", UiTheme.Readable(UiTheme.Gold));
        }
        else
            {
            _status.Text = GameText.Ordinal(Day.Placing).ToUpperInvariant();
            _status.AddThemeFontOverride("font", UiTheme.Data);
            _status.AddThemeFontSizeOverride("font_size", CareerTheme.Phone ? CareerTheme.Size(20) : 18);
            _status.AddThemeColorOverride("font_color",
                Day.Placing == 1 ? UiTheme.First :
                Day.Placing == 2 ? UiTheme.Silver :
                Day.Placing == 3 ? UiTheme.Bronze : UiTheme.Ink);
            // On a race that is not a goal, the verdict colour still follows this flag, while the
            // text is only set for a win.
            var cleared = race.Clears(Day.Placing);
            _verdict.Text = race.Goal
                ? cleared
                    ? GameText.Get("career.results.cleared")
                    : GameText.Get("career.results.missed")
                : Day.Placing == 1 ? GameText.Get("flow.race-plate.win") : "";
            _verdict.AddThemeColorOverride("font_color", UiTheme.Readable(cleared ? UiTheme.Good : UiTheme.Bad));
        }
        _button.Text = Finished ? GameText.Get("career.results.continue") : GameText.Get("race.start.skip");
        // Remembering which state the button text reflects lets the frame check notice when
        // Finished flips and relabel the button.
        _buttonFinished = Finished;
    }

    public override void _Process(double delta)
    {
        // Rebuilding when the skin object changes keeps the plate in the current paint; Build
        // frees the old root and resets the racer flag, so the status is redrawn from scratch.
        if (UiTheme.Skin != _built) Build();
        // the racer is announced when the camera rolls over the line, not when
        // the car parked there
        bool racerIn = View.Time >= View.Result.FinishTimes[0].ToDouble();
        // ShowStatus only runs when the racer's arrival or the finished flag changes, so the texts
        // and font overrides are not reset every frame.
        if (racerIn != _racerIn || _buttonFinished != Finished) { _racerIn = racerIn; ShowStatus(); }
        _box.Visible = !View.Holding && !View.OwnResultsUp &&
            (!CareerTheme.Phone || (!View.HudShown.Results.Visible && !View.HudShown.FieldOpen));
        if (CareerTheme.Phone && View.HudShown.Covered is (var bar, _, _, _))
        {
            // on a phone keep below the bar that covers the top, and inside
            // the screen's safe area
            _box.OffsetTop = System.Math.Max(CareerRacePlate.PhoneTop, bar + 6);
            // The third item of the safe-area tuple is added to the right margin, so the card
            // stays eight pixels in from that edge.
            _box.OffsetRight = -8 - PhoneScreen.SafeArea(_box).Item3;
        }
        // The banner is timed by the start's clock while there is one, and by the view's time
        // otherwise.
        _banner.Time  = View.Start?.Clock ?? View.Time;
        // Before the start the banner's centre is offset 300 pixels into the screen; once a start
        // exists it centres on the full width.
        _banner.Left  = View.Start is null ? 300 : 0;
        _banner.QueueRedraw();
    }
}
