/*
 * Plays a timed overlay that slides a band in from the right and fades and scales in its parts in
 * turn: the bonded partners' faces, the title, the multiplier with a credit line, the gold-frame
 * lines, then the positive stat gains. It finally slides the band off to the left and closes.
 * _Ready builds every control hidden at alpha zero, and _Process drives them all from one clock,
 * with start times stretched by the clamped Pace. ShowGains is the one place that jumps the
 * sequence to its end state, whether reached on time, by a click, or by Accept or Back. It also
 * arms the countdown that calls Leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game {
  /// <summary>The bond cut-in: smash a Super Rainbow, the team cuts in, every smashed partner shines,
  /// the bond gain names them and the stat gains follow. Skippable in every phase; it leaves on its
  /// own a moment after the gains land.</summary>
  public partial class CareerBondCutIn : CareerMoment {
    public TurnReport Report;
    public OptionPreview Option;
    public StatBlock Gains = new StatBlock(0, 0, 0, 0, 0);
    public double Pace = 1; // >1 runs slower (accessibility), ending intact

    /// <summary>0 = team laughing, 1 = gains showing (skippable), 2 = done.</summary>
    public int Phase { get; private set; }
    public bool Done => Phase >= 2;

    private Control _band, _title, _times, _line, _gains, _top;
    private readonly List<Control> _faces = [];
    /// <summary>
    /// _clock counts seconds since the first frame and is the one time base for every beat;
    /// _closeIn stays at -1, meaning no countdown, until ShowGains sets it.
    /// </summary>
    private double _clock, _closeIn = -1;
    /// <summary>
    /// _held is set by any press on the info pill and is never cleared, so it cancels the
    /// auto-leave for good; _leaving switches _Process over to the exit sweep.
    /// </summary>
    private bool _held, _leaving;
    /// <summary>
    /// Band offset in screen widths: 1 is fully off to the right, 0 is centred, -1 is fully off to
    /// the left.
    /// </summary>
    private float _sweep = 1;

    protected override float Width => 0;

    /// <summary>
    /// Nothing goes into the base column; every control is built in _Ready instead.
    /// </summary>
    protected override void Build(VBoxContainer col) { }

    /// <summary>
    /// Pace clamped to 0.25..1.4, so a Pace of 3 still stretches start times only by 1.4; the
    /// length of each pop is not scaled.
    /// </summary>
    private double P => Math.Clamp(Pace, 0.25, 1.4);

    public override void _Ready() {
      // The dimming is heavier on a dark skin (alpha 0.5) than on a light one (0.32).
      Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.32f : 0.5f);
      ZIndex = 10;
      // The root stops mouse input so presses reach _GuiInput here; the band's children use Ignore
      // so presses on them fall through to the root.
      MouseFilter = MouseFilterEnum.Stop;
      SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

      _band = new CareerCutBand { MouseFilter = MouseFilterEnum.Ignore };
      AddChild(_band);
      var row = new HBoxContainer {
        MouseFilter = MouseFilterEnum.Ignore,
        Alignment = BoxContainer.AlignmentMode.Center
      };
      row.AddThemeConstantOverride("separation", 34);
      row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
      _band.AddChild(row);

      // Left side: the smashed partners together, each face sized to how many there are.
      var group = new HBoxContainer {
        MouseFilter = MouseFilterEnum.Ignore,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
      };
      group.AddThemeConstantOverride("separation", 18);
      row.AddChild(group);
      var smashed = Option.Bonded.ToList();
      // Faces shrink as the group grows: 3 or more partners get 136, 2 get 168, and 1 (or none)
      // gets 184.
      var side = smashed.Count >= 3 ? 136 : smashed.Count == 2 ? 168 : 184;
      foreach (var s in smashed) {
        var face = Face(s, side);
        group.AddChild(face);
        _faces.Add(face);
        face.Modulate = new Color(1, 1, 1, 0);
      }

      // Right: the title, big gem numerals for the multiplier and who made it, a gold star and a
      // gold name for each gold-framed partner, then the gains, a chip and a numeral each.
      var words = new VBoxContainer {
        MouseFilter = MouseFilterEnum.Ignore,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
      };
      words.AddThemeConstantOverride("separation", 2);
      row.AddChild(words);

      _title = new CareerRainbowText {
        Text = GameText.Get("rainbow.title"),
        Font = CareerTheme.Display,
        FontSize = GameText.Get("rainbow.title").Length > 16 ? 44 : 62,
        OutlineSize = 12,
        Step = 1f / 13
      };
      words.AddChild(_title);
      var times = new HBoxContainer {
        MouseFilter = MouseFilterEnum.Ignore
      };
      times.AddThemeConstantOverride("separation", 16);
      words.AddChild(times);
      _times = new CareerRainbowText {
        Text = CareerRainbowLook.Times(Report.BondMultiplier),
        Font = CareerTheme.Data,
        FontSize = 64,
        OutlineSize = 12,
        Solid = CareerTheme.Gem,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
      };
      times.AddChild(_times);
      // An empty facility name is used when no facility key matches or when CareerShown gives
      // null.
      var facility = Run.Content.Rules.Facilities.FirstOrDefault(f => f.Key == Report.Action.Facility)
        is { } shownF ? CareerShown.Shown(shownF) ?? "" : "";
      var line = CareerTheme.Text(GameText.Format("rainbow.cut.at", CareerTheme.Args(
        ("who", string.Join(" × ", smashed.Select(s => GameText.Format("rainbow.cut.who", CareerTheme.Args(
          ("partner", GameText.Name(Run.Partner(s.Index))),
          ("bonus", CardView.Percent(s.BondBonusH)))))
        )),
        ("facility", facility))), CareerTheme.LabelSemi, 18, Colors.White);
      line.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
      _line = line;
      times.AddChild(line);

      _top = new VBoxContainer {
        MouseFilter = MouseFilterEnum.Ignore
      };
      _top.AddThemeConstantOverride("separation", 0);
      words.AddChild(_top);
      // Only gold-framed partners get a star line, so _top may end up with no children.
      foreach (var s in smashed.Where(s => Run.PartnerCard(s.Index).GoldFrame)) {
        var lineG = new HBoxContainer {
          MouseFilter = MouseFilterEnum.Ignore
        };
        lineG.AddThemeConstantOverride("separation", 8);
        lineG.AddChild(new CareerGoldStar {
          CustomMinimumSize = new Vector2(24, 24),
          SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        });
        var gold = CareerTheme.Text(CareerRainbowLook.TopLine(
          GameText.Name(Run.Partner(s.Index)),
          GameText.Name(Run.Species)), CareerTheme.Label, 22, CareerCardLook.Gold);
        gold.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        lineG.AddChild(gold);
        _top.AddChild(lineG);
      }
      // A hidden _top takes no space in the column, so no gap is left when no partner is
      // gold-framed.
      _top.Visible = _top.GetChildCount() > 0;
      var chips = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
      chips.AddThemeConstantOverride("separation", 14);
      _gains = chips;
      words.AddChild(chips);
      for (var st = 0; st < 5; st++) {
        // Only positive gains get a chip; a zero or negative stat is left out, so an all-zero
        // Gains leaves the row empty.
        if (Gains[st] <= 0) continue;
        var cell = new HBoxContainer {
          MouseFilter = MouseFilterEnum.Ignore
        };
        cell.AddThemeConstantOverride("separation", 6);
        var chip = CareerTheme.Chip(
          CareerTheme.StatNames[st], CareerTheme.StatColors[st], 18, Colors.White, 8);
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        cell.AddChild(chip);
        cell.AddChild(new CareerRainbowText {
          Text = CareerTheme.Signed(Gains[st]),
          Font = CareerTheme.Data,
          FontSize = 46,
          OutlineSize = 10,
          Step = 0.18f + st * 0.02f
        });
        chips.AddChild(cell);
      }
      chips.Modulate = new Color(1, 1, 1, 0);

      // Every beat starts transparent; Pop in _Process brings each one in at its own time.
      foreach (var beat in new Control[] { _title, _times, _line, _top }) {
        beat.Modulate = new Color(1, 1, 1, 0);
      }

      // What this row is — a quiet question in the corner whose answer shows on hover or tap.
      var info = new PanelContainer {
        MouseFilter = MouseFilterEnum.Stop,
        MouseDefaultCursorShape = CursorShape.Help,
        TooltipText = CareerRankLook.Wrap(CareerRainbowLook.Session(Run, Option), 62)
      };
      var pill = new StyleBoxFlat {
        BgColor = new Color(1, 1, 1, 0.14f),
        BorderColor = new Color(1, 1, 1, 0.7f),
        AntiAliasing = true,
        ContentMarginLeft = 14,
        ContentMarginRight = 14,
        ContentMarginTop = 2,
        ContentMarginBottom = 2
      };
      pill.SetBorderWidthAll(2);
      pill.SetCornerRadiusAll(20);
      info.AddThemeStyleboxOverride("panel", pill);
      var tag = CareerTheme.Text(GameText.Get("rainbow.whats-this"),
        CareerTheme.Label, 15, Colors.White);
      info.AddChild(tag);
      info.CustomMinimumSize = new Vector2(0, CareerTheme.Tap(36));
      // Because the pill stops mouse input, this press stays on the pill and does not reach the
      // root's _GuiInput, so it pauses the auto-leave instead of skipping.
      info.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) _held = true; };
      CareerRankLook.TapShows(info);
      _band.AddChild(info);
      // The pill is re-placed whenever its own size or the band's size changes, since its position
      // depends on both.
      info.Resized += () => PlaceInfo(info);
      _band.Resized += () => PlaceInfo(info);

      // The band's size and position depend on Size, so Layout runs again on every resize.
      Resized += Layout;
      Layout();
    }

    private Control Face(PartnerSpot s, int side) {
      var col = new VBoxContainer {
        MouseFilter = MouseFilterEnum.Ignore
      };
      col.AddThemeConstantOverride("separation", 4);
      var p = Run.Partner(s.Index);
      col.AddChild(new CareerRainbowPortrait {
        Art = CareerArt.Portrait(p),
        Side = side,
        SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        Gold = Run.PartnerCard(s.Index).GoldFrame
      });
      var name = CareerTheme.Text(GameText.Name(p).ToUpperInvariant(), CareerTheme.Label, 17, Colors.White);
      name.HorizontalAlignment = HorizontalAlignment.Center;
      col.AddChild(name);
      var b = CareerTheme.Text(CardView.Percent(s.BondBonusH), CareerTheme.Data, 22, CareerTheme.Gem);
      b.HorizontalAlignment = HorizontalAlignment.Center;
      col.AddChild(b);
      return col;
    }

    /// <summary>The hatching sweeps across the screen once, over and past it.</summary>
    void Layout() {
      // On a 1280×720 screen: h = min(417.6, 420) = 417.6, and the band sits at y = (720 − 417.6)
      // / 2 = 151.2.
      var h = Math.Min(Size.Y * 0.58f, 420);
      _band.Size = new Vector2(Size.X, h);
      _band.Position = new Vector2(_sweep * Size.X, (Size.Y - h) / 2);
    }

    private void PlaceInfo(Control info) {
      var min = info.GetCombinedMinimumSize();
      info.Size = min;
      // The pill is inset 70 pixels from the band's right edge and 16 from its bottom.
      info.Position = new Vector2(_band.Size.X - min.X - 70, _band.Size.Y - min.Y - 16);
    }

    public override void _Process(double delta) {
      _clock += delta;
      var p = P;
      // The exit takes 0.18 s from 0 to -1 at any Pace, and the overlay's alpha 1 + _sweep fades
      // from 1 to 0 on the way.
      if (_leaving) { // ends the same way it began: off to the other side
        _sweep -= (float)(delta / 0.18);
        Modulate = new Color(1, 1, 1, Math.Clamp(1f + _sweep, 0, 1));
        Layout();
        if (_sweep <= -1) Close();
        // Returning here freezes the beats while the band leaves.
        return;
      }
      if (_sweep > 0) {
        // The square root stretches the slide less than the beats: at p = 1 the band arrives in
        // 0.24 s, and at p = 1.4 in about 0.284 s.
        _sweep = (float)Math.Max(0, 1 - Ease(_clock / (0.24 * Math.Sqrt(p))));
        Layout();
      }
      // Each face starts 0.12·p after the one before it and pops over 0.2 s; face 0 starts at
      // 0.16·p.
      for (var i = 0; i < _faces.Count; i++) Pop(_faces[i], (_clock - (0.16 + 0.12 * i) * p) / 0.2, 0.7f);
      Pop(_title, (_clock - (0.22 + 0.12 * _faces.Count) * p) / 0.18, 1.25f);
      // With 2 faces at p = 1, numbers = 0.64. The multiplier pops over 0.64–0.80 s, the credit
      // line over 0.74–0.94 s, and the gold lines over 0.89–1.09 s. Phase 1 starts at 0.96 s, and
      // the gains pop over 1.39–1.61 s.
      var numbers = (0.4 + 0.12 * _faces.Count) * p;
      Pop(_times, (_clock - numbers) / 0.16, 1.6f);
      Pop(_line, (_clock - numbers - 0.1) / 0.2);
      Pop(_top, (_clock - numbers - 0.25) / 0.2, 1.3f);
      if (Phase == 0 && _clock >= numbers + 0.32) Phase = 1;
      var gainsAt = numbers + 0.75 * p;
      Pop(_gains, (_clock - gainsAt) / 0.22, 1.15f);
      // This is the on-time arrival of the gains; a skip reaches ShowGains sooner through the
      // input handlers.
      if (Phase == 1 && _clock >= gainsAt + 0.22) ShowGains();
      // The countdown pauses while Interactive is false and stops for good once the pill has been
      // pressed.
      if (_closeIn > 0 && Interactive && !_held) {
        _closeIn -= delta; // a press on the info pill stops the auto-leave
        if (_closeIn <= 0) Leave();
      }
    }

    /// <summary>
    /// Cubic ease-out with its input clamped to 0..1; for example, Ease(0.5) = 1 − 0.5³ = 0.875.
    /// </summary>
    static double Ease(double x) => 1 - Math.Pow(1 - Math.Clamp(x, 0, 1), 3);

    /// <summary>
    /// Pop fades the control in with t and scales it from `from` to 1 about its centre; a `from`
    /// above 1, as in 1.6, makes the control shrink into place.
    /// </summary>
    static void Pop(Control c, double k, float from = 0.7f) {
      var t = (float)Ease(k);
      c.Modulate = new Color(1, 1, 1, t);
      c.PivotOffset = c.Size / 2;
      var scale = from + (1 - from) * t;
      c.Scale = new Vector2(scale, scale);
    }

    private void ShowGains() {
      // The guard keeps a repeated skip from re-arming _closeIn.
      if (Done) return;
      Phase = 2; // skip or natural: the gains land and stay
      _sweep = 0;
      // The clock is pushed past every beat's end so that the Pop calls on later frames keep all
      // beats at full size. Without this, they would drop back to partial fades after a skip. At P
      // = 0.25 the last beat ends at numbers + 0.45, while the clock is set to at least numbers +
      // 0.4875.
      _clock = Math.Max(_clock, (0.4 + 0.12 * _faces.Count) * P + 0.75 * P + 0.3);
      Layout();
      foreach (var c in _faces.Append(_title).Append(_times).Append(_line).Append(_top).Append(_gains)) {
        c.Modulate = Colors.White;
        c.Scale = Vector2.One;
      }
      // The band stays 1.8 s with the gains shown before it leaves on its own.
      _closeIn = 1.8;
    }

    /// <summary>Lands the gains at once if they are still coming, then sweeps the band away.</summary>
    public void Leave() {
      if (_leaving) return;
      // When the gains are already shown, ShowGains returns at once and the countdown is left as
      // it is.
      ShowGains();
      _leaving = true;
    }

    /// <summary>A click skips to the gains; once they are shown, it leaves.</summary>
    public override void _GuiInput(InputEvent e) {
      // Only presses count; releases and other events are ignored.
      if (!Interactive || e is not InputEventMouseButton { Pressed: true }) return;
      if (Done) Leave();
      else ShowGains();
    }

    /// <summary>Accept or back skips to the gains; once they are shown, it leaves.</summary>
    public override void _UnhandledInput(InputEvent e) {
      if (!Interactive || !(Controls.Accept(e) || Controls.Back(e))) return;
      // The key is marked handled so that other nodes do not also act on it.
      GetViewport().SetInputAsHandled();
      if (Done) Leave();
      else ShowGains();
    }
  }
}
