using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game
{
  /// The briefing card shown on coming back to camp: one row for each thing worth doing next, a button to carry on
  /// and a button to leave the game.
  public partial class CampHook : ColorRect
  {
    public CareerRun Run;
    public IReadOnlyList<HookFact> Facts = Array.Empty<HookFact>();
    public string Date = "";
    public TurnPreview Next;
    public double? AutoAfter;
    public bool AsQuit;

    public event Action Closed;
    public event Action Quit;

    private bool _closing;
    private Button _go;

    /// Whether the briefing has been seen this profile. Kept in the same file as the guide flags so a wipe clears both.
    public static bool Shown
    {
      // A missing or unreadable profile reads as not shown.
      get { var c = new ConfigFile(); return c.Load(Path) == Error.Ok && (bool)c.GetValue("guide", "hook", false); }
    }
    public static void MarkShown()
    {
      // The load result is ignored so a first save creates the file; loading first keeps the guide
      // flags already stored beside this one.
      var c = new ConfigFile(); c.Load(Path);
      c.SetValue("guide", "hook", true); c.Save(Path);
    }
    private const string Path = "user://profile.cfg";

    /// The exact words the player reads, one entry per row, so a check can read them without walking the node tree.
    public string Summary => string.Join(" | ", Facts.Select(f => Title(f) + " (" + Sub(f) + ")"));

    public override void _Ready()
    {
      // The window theme is swapped in only while building, and restored even if building throws.
      var home = CareerTheme.UseWindow(this);
      try { Build(); }
      finally { CareerTheme.Restore(home); }
    }

    private void Build()
    {
      // The quit card keeps its own theme on every skin instead of following the game underneath it.
      if (AsQuit) Theme = CareerTheme.Build();
      // The dim behind the card is lighter on light skins.
      Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.30f : 0.55f);
      // Stopping the mouse here keeps clicks from reaching the game underneath while the card is
      // up.
      MouseFilter = MouseFilterEnum.Stop;
      CampLayout.Bleed(this);

      var centre = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
      centre.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
      AddChild(centre);

      var win = new PanelContainer { CustomMinimumSize = new Vector2(760, 0) };
      win.AddThemeStyleboxOverride("panel", CareerTheme.Window(28, 20));
      centre.AddChild(win);
      // The pivot follows the size so the opening scale tween grows from the centre rather than
      // the top-left corner.
      win.Resized += () => win.PivotOffset = win.Size / 2;

      var stack = Box(false, 14);
      win.AddChild(stack);

      var head = Box(true, 14);
      stack.AddChild(head);
      var chip = CareerTheme.Chip("✓ " + GameText.Get("hook.saved").ToUpperInvariant(), CareerTheme.Good, 22,
                                  Colors.White, 12);
      chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
      head.AddChild(chip);
      var date = CareerTheme.Text(GameText.Format("hook.next", new KeywordArgs().Set("date", Date)), CareerTheme.Display, 28);
      date.SizeFlagsVertical = SizeFlags.ShrinkCenter;
      CareerTheme.Fit(date, 520, 28, 20);
      head.AddChild(date);

      foreach (var fact in Facts) stack.AddChild(Row(fact));
      var lead = CareerTheme.Text(GameText.Get("hook.line"), CareerTheme.LabelSemi, 17, CareerTheme.Muted);
      lead.AutowrapMode = TextServer.AutowrapMode.WordSmart;
      stack.AddChild(lead);

      var row = Box(true, 14);
      row.Alignment = BoxContainer.AlignmentMode.Center;
      stack.AddChild(row);

      // The way out is a button rather than the Escape key, since Escape on this card closes it the same way the go
      // button does. It is always rendered.
      var quit = new Button { Text = GameText.Get("hook.quit").ToUpperInvariant(), CustomMinimumSize = new Vector2(200, CareerTheme.Tap(52)) };
      quit.AddThemeFontSizeOverride("font_size", CareerTheme.Size(18));
      quit.Pressed += Leave;
      row.AddChild(quit);

      var go = new Button { Text = GameText.Get("hook.go").ToUpperInvariant(), CustomMinimumSize = new Vector2(260, CareerTheme.Tap(52)) };
      go.AddThemeFontSizeOverride("font_size", CareerTheme.Size(18));
      go.Pressed += Close;
      row.AddChild(go);
      _go = go;

      // The card starts slightly shrunk and fully transparent; the parallel tween below brings
      // both back together.
      win.Scale = new Vector2(0.94f, 0.94f); win.Modulate = new Color(1, 1, 1, 0);
      var tw = win.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quad);
      tw.TweenProperty(win, "scale", Vector2.One, 0.30);
      tw.TweenProperty(win, "modulate:a", 1.0, 0.18);
      if (!AsQuit) CampSound.Sfx("Confirm");

      // Focus the go button on the next frame, once this card is the one in charge.
      Callable.From(() => { if (GodotObject.IsInstanceValid(_go)) _go.GrabFocus(); }).CallDeferred();
      // The timer is created with process-always true so it still fires while the tree is paused;
      // it calls Close, which ignores a second call.
      if (AutoAfter is double hold) GetTree().CreateTimer(hold, true).Timeout += Close;
    }

    /// Closing can happen twice: `go` once, then the timer the caller asked for, so only the first call counts.
    public void Close()
    {
      // Close and Leave share this flag, so once either runs the other does nothing and only one
      // of Closed or Quit is raised.
      if (_closing) return;
      _closing = true;
      Closed?.Invoke();
      QueueFree();
    }

    private void Leave()
    {
      if (_closing) return;
      _closing = true;
      Quit?.Invoke();
      QueueFree();
    }

    public override void _UnhandledInput(InputEvent e)
    {
      // Both accept and back close the card the same way as go; neither quits.
      if (Controls.Accept(e) || Controls.Back(e)) { GetViewport().SetInputAsHandled(); Close(); }
    }

    private Control Row(HookFact f)
    {
      var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
      // A fact that lands on the very next turn gets the highlighted frame.
      panel.AddThemeStyleboxOverride("panel", CareerTheme.Box(
        CareerTheme.Inset, f.NextTurn ? CareerRival.Yellow : CareerTheme.FrameMid, 14, 8, radius: 12));
      var body = Box(true, 16);
      panel.AddChild(body);
      if (Portrait(f) is { } tex)
        body.AddChild(new TextureRect { Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                                        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                                        CustomMinimumSize = new Vector2(64, 64),
                                        TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore });
      var text = Box(false, 2);
      text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
      body.AddChild(text);
      var title = CareerTheme.Text(Title(f), CareerTheme.Display, 26, CareerTheme.Ink);
      CareerTheme.Fit(title, 560, 26, 18);
      text.AddChild(title);
      text.AddChild(CareerTheme.Text(Sub(f), CareerTheme.Label, 18, CareerTheme.Muted));
      return panel;
    }

    /// Who the row is about: the current rival for a rematch or rivalry, the species for an encounter or rumor, the
    /// bonded partner for a rainbow visit, and the player's own starter otherwise. A row with nothing to show returns
    /// null rather than putting up an empty frame.
    private Texture2D Portrait(HookFact f)
    {
      var pack = Run.Pack;
      switch (f.Kind)
      {
        case HookKind.Rematch or HookKind.RivalNext:
          // The portrait is the rival on the current turn, not the one named in the fact; no rival
          // or unknown species gives no picture.
          if (Run.RivalOn(Run.State.Turn) is not { } rival || pack.FindSpecies(rival.Species) is not { } rs) return null;
          return CareerArt.Portrait(rs, rival.Shiny);
        case HookKind.Wild or HookKind.Rumor:
          if (pack.FindSpecies(f.Key) is not { } es) return null;
          return CareerArt.Portrait(es);
        case HookKind.Rainbow:
          // The bonded partner is the first one on the next turn's option for this facility;
          // without a preview or a match there is no picture.
          if (Next?.Options.FirstOrDefault(o => o.Action.Facility == f.Key)?.Bonded.FirstOrDefault() is not { } bond) return null;
          return CareerArt.Portrait(Run.Partner(bond.Index));
        default:
          // Any other kind, including races, shows the player's starter.
          return CareerArt.Portrait(Run.Species, Run.Start.Shiny);
      }
    }

    private string Title(HookFact f)
    {
      switch (f.Kind)
      {
        // A missing rival name becomes an empty string rather than null in the text.
        case HookKind.Rematch: return GameText.Format("hook.rematch", new KeywordArgs().Set("rival", f.Rival ?? ""));
        case HookKind.Wild: return GameText.Format("hook.wild", new KeywordArgs().Set("species", SpeciesName(f)));
        case HookKind.Rainbow: return GameText.Format("hook.rainbow", new KeywordArgs().Set("facility", f.Name));
        case HookKind.RivalNext: return GameText.Format("hook.rival", new KeywordArgs().Set("rival", f.Rival ?? ""));
        case HookKind.Rumor: return GameText.Format("hook.rumor", new KeywordArgs().Set("species", SpeciesName(f)));
        default: return GameText.Format("hook.race", new KeywordArgs().Set("race", f.Name));
      }
    }

    private string Sub(HookFact f)
    {
      switch (f.Kind)
      {
        case HookKind.Rematch:
          return GameText.Format("hook.rematch-sub", new KeywordArgs().Set("race", f.Name).Set("course", CourseName(f)));
        case HookKind.Wild:
          return GameText.Format("hook.wild-sub", new KeywordArgs().Set("facility", f.Where));
        case HookKind.Rainbow:
          // Times is stored in hundredths, so 150 reads as "1.50"; invariant culture keeps the dot
          // on every locale.
          return GameText.Format("hook.rainbow-sub", new KeywordArgs().Set("times", (f.Times / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
        // The singular form when exactly one turn is left.
        case HookKind.RivalNext:
          return GameText.Format(f.Turns == 1 ? "hook.rival-sub-one" : "hook.rival-sub",
            new KeywordArgs().Set("race", f.Name).Set("turns", f.Turns.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        case HookKind.Rumor:
          return GameText.Format("hook.rumor-sub", new KeywordArgs().Set("facility", f.Where).Set("window", f.Window ?? ""));
        default:
          return GameText.Format("hook.race-sub", new KeywordArgs().Set("course", CourseName(f)));
      }
    }

    /// <summary>
    /// Falls back to the stored name when the species is not in the pack.
    /// </summary>
    private string SpeciesName(HookFact f) => Run.Pack.FindSpecies(f.Key) is { } s ? GameText.Name(s) : f.Name;

    private string CourseName(HookFact f)
    {
      // Key is the race here. Use its course's name when the calendar gives exactly one course for it, and fall back
      // to what was stored otherwise, so a missing race degrades to the shorter text rather than to an empty line.
      if (Run.Content.Scenario.Races.Where(r => r.Key == f.Key).Select(r => r.Course).Distinct().ToList() is { Count: 1 } cs)
        return GameText.CourseName(cs[0], f.Where);
      return f.Where;
    }

    private static BoxContainer Box(bool horizontal, int separation)
    {
      BoxContainer b = horizontal ? new HBoxContainer() : new VBoxContainer();
      b.MouseFilter = MouseFilterEnum.Ignore;
      b.AddThemeConstantOverride("separation", separation);
      return b;
    }
  }
}
