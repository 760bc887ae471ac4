using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The opening scene of a career that has never been played.
///
/// Chansey greets the trainer line by line. The first race comes in on an entry
/// card of its own, with a stamp, and the last line asks whether the trainer wants
/// to be guided. The answer goes out through <see cref="Answered"/>.
/// </summary>
public partial class GuideStart : Control
{
    private SheetScale _s;
    // The last line asks instead of telling, so the card swaps for two options and
    // the scene waits for the trainer's answer.
    private static readonly (string Key, string Mood)[] Lines =
    {
        ("guide.welcome.hello", "Happy"),
        ("guide.welcome.card",  "Normal"),
        ("guide.welcome.years", "Inspired"),
        ("guide.welcome.hall",  "Joyous"),
        ("guide.welcome.ask",   "Normal"),
    };

    private ChanseyBox _box;
    private Control _stage;
    private Control _card;     // the entry card
    private Control _stamp;     // the raised stamp on it
    private Control _answers;  // the two big answers
    private CampMon _chansey;
    private MenuCard _skip;    // "Skip this part" - shown until the question is up
    private readonly MenuCard[] _options = new MenuCard[2];

    private int _page = -1;
    private double _clock;     // time on the current line, to ignore a tap still in the finger
    private bool _answered;

    /// <summary>
    /// <c>true</c> - the trainer wants to be guided. <c>false</c> - skipped.
    /// </summary>
    public event System.Action<bool> Answered;

    public required Species Chansey;

    /// <summary>Whether a control belongs to the menu underneath this scene.</summary>
    public System.Func<Control, bool> Behind;

    public Control SkipButton => _skip;
    public Control Box => _box;
    public int Page => _page;
    public bool Asking => _page == Lines.Length - 1;

    private bool Upright => _s.Canvas.Y > _s.Canvas.X;

    /// <summary>
    /// Whether the guide question still has to be asked.
    /// </summary>
    public static bool Wanted() => CareerGuide.Now.ShouldAsk(CareerGuide.Finished());

    // --- tree hooks ------------------------------------------------------------

    public override void _EnterTree()
    {
        GetViewport().GuiFocusChanged += FocusMoved;
    }

    public override void _ExitTree()
    {
        GetViewport().GuiFocusChanged -= FocusMoved;
    }

    /// <summary>
    /// The menu underneath must not take the focus while this scene is up: whenever
    /// focus lands on it, it is taken back.
    /// </summary>
    private void FocusMoved(Control to)
    {
        if (_answered) return;
        // Deferred, because taking focus back inside the viewport's own focus-changed signal would
        // change focus while it is still being moved.
        if (Behind?.Invoke(to) ?? false) Callable.From(TakeFocus).CallDeferred();
    }

    public override void _Ready()
    {
        AddToGroup("plays_upright");
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Over the menu: the trainer's taps land here, and the world behind must not.
        MouseFilter = MouseFilterEnum.Stop;
        GuiInput += Tapped;
        _s = SheetScale.For(this);

        var sky = new TextureRect
        {
            Texture = GameContent.Texture("camp/camp.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            MouseFilter = MouseFilterEnum.Ignore,
            SelfModulate = new Color(0.78f, 0.8f, 0.86f),
        };
        sky.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(sky);
        var wash = new ColorRect
        {
            Color = new Color(0.05f, 0.07f, 0.15f, 0.36f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        wash.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(wash);

        _stage = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _stage.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_stage);

        // Chansey stands on the stage; where depends on the shape of the screen (Place).
        var row = new Node2D();
        _stage.AddChild(row);
        _chansey = CampMon.Make(Chansey, false, PixelScale());
        _chansey.Beat(0, "Idle");
        row.AddChild(_chansey);

        // The entry card: the race the trainer is welcomed to, arriving after the
        // first line lands.
        _card = EntryCard();
        _card.Modulate = new Color(1, 1, 1, 0);
        _stage.AddChild(_card);

        _answers = Answers();
        _answers.Visible = false;
        _stage.AddChild(_answers);

        // The box is at most 900 wide and keeps the side margin on each narrow screen.
        _box = new ChanseyBox { Chansey = Chansey, Width = System.Math.Min(900, _s.Canvas.X - 2 * Side) };
        _stage.AddChild(_box);

        // Skip this: jumps straight to the question, and hides once the question is up.
        _skip = new MenuCard
        {
            Stripe = false, PadX = 18, PadY = 6, Cursor = false,
            CustomMinimumSize = new Vector2(0, _s.H(48)),
        };
        var skipLabel = MenuStyle.Title(GameText.Get("guide.welcome.skip") + "  »", _s.T(22), MenuStyle.Ink);
        skipLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _skip.AddChild(skipLabel);
        _skip.Chosen += ToQuestion;
        _stage.AddChild(_skip);

        _stage.Resized += Place;
        // Place runs again whenever any piece resizes; the box's height is only known after its
        // text wraps.
        _box.Resized += Place;   // its height settles after the text wraps
        _card.Resized += Place;
        _answers.Resized += Place;
        _skip.Resized += Place;
        // Deferred, since the stage has no size until the layout has run; Place bails while the
        // width is still 0.
        Callable.From(Place).CallDeferred();
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1f, 0.25);
        Go(0);
        TakeFocus();
    }

    /// <summary>Keep focus off anything underneath us: on the question the first
    /// answer takes it, otherwise it is released.</summary>
    private void TakeFocus()
    {
        if (_answered || !IsInsideTree()) return;

        var scene = GetViewport().GuiGetFocusOwner();
        // Only focus that sits on the menu behind is taken back; focus on this scene's own
        // answers, or no focus at all, is left as it is.
        if (scene == null || Behind?.Invoke(scene) != true) return;
        // On the question the first answer takes the focus, so keys keep working; on other lines
        // no control here can hold it, so it is released.
        if (Asking) { _options[0].GrabFocus(); return; }
        GetViewport().GuiReleaseFocus();
    }

    // --- layout ------------------------------------------------------------------

    /// <summary>The margin around the stage's pieces.</summary>
    private float Side => _s.Wide ? 24 : 16;

    /// <summary>
    /// Scales pixel art with the short side of the canvas: 720 gives 5, 1440 gives 10; never below
    /// 3.
    /// </summary>
    private int PixelScale() =>
        System.Math.Max(3, (int)System.Math.Round(System.Math.Min(_s.Canvas.X, _s.Canvas.Y) / 720f * 5));

    private void Place()
    {
        // Resized can fire while the scene is being freed; Place then stops before it touches the
        // freed box.
        if (!GodotObject.IsInstanceValid(_box)) return;
        var size = _stage.Size;
        if (size.X <= 0) return;
        float side = Side;
        _box.Position = new Vector2((size.X - _box.Size.X) / 2, size.Y - _box.Size.Y - side);
        _skip.Position = new Vector2(size.X - _skip.Size.X - side, side);
        float boxTop = _box.Position.Y - side;

        // Only one of the card and the answers is visible at a time, and the vertical placement is
        // worked out for that one.
        Control again = _answers.Visible ? _answers : _card;
        float chansey = _chansey.Height;

        if (Upright)
        {
            // One column, top to bottom: the skip button, Chansey, the card, the box.
            float width = System.Math.Min(size.X - 2 * side, 560);
            Fit(width);
            float top = side + _skip.Size.Y + 12;
            float gap = top + chansey + 8;
            _chansey.Position = new Vector2(size.X / 2, gap);
            // Puts the card 60% of the way down the free space between the top and the box, but
            // never closer than 18 px under Chansey's feet.
            float y = System.Math.Max(gap + 18, top + (boxTop - top - again.Size.Y) * 0.6f);
            _card.Position = new Vector2((size.X - _card.Size.X) / 2, y);
            _answers.Position = new Vector2((size.X - _answers.Size.X) / 2, y);
        }
        else
        {
            // Two columns: Chansey on the left, the card or the answers on the right,
            // both above the box.
            float width = System.Math.Min(520, size.X * 0.44f);
            Fit(width);

            float left = size.X * 0.56f;
            // Centres the card in the space above the box, but keeps it under the skip button.
            float y = System.Math.Max(side + _skip.Size.Y + 8, (boxTop - again.Size.Y) / 2 + side);
            _card.Position = new Vector2(left - 40, y);
            _answers.Position = new Vector2(left - 40, y);
            _chansey.Position = new Vector2(System.Math.Min(left - 150, size.X * 0.3f), _box.Position.Y - 20);
        }
    }

    private void Fit(float w)
    {
        _card.CustomMinimumSize = new Vector2(w, 0);
        // The card and answers only grow from their contents, so each is shrunk back when the new
        // width is narrower than before.
        if (_card.Size != _card.GetCombinedMinimumSize()) _card.ResetSize();
        _answers.CustomMinimumSize = new Vector2(w, 0);
        if (_answers.Size != _answers.GetCombinedMinimumSize()) _answers.ResetSize();
    }


    public override void _Process(double delta) => _clock += delta;

    // --- pages -------------------------------------------------------------------

    private void Go(int page)
    {
        // Clamped so a Next past the end, or any jump, always lands on a valid line.
        _page = System.Math.Clamp(page, 0, Lines.Length - 1);
        _clock = 0;
        var (key, mood) = Lines[_page];

        _box.Show(GameText.Get(key), new Dictionary<string, string> { ["trainer"] = Profile.Shown },
            mood, _page + 1, Lines.Length, more: !Asking);
        if (mood is "Happy" or "Joyous") _chansey.Play(0, "Hop", "Idle");

        // The card comes in once, on the second line: the alpha test keeps it from tweening in
        // again, and on the question it stays hidden for the answers.
        if (_page >= 1 && _card.Modulate.A < 0.5f && !Asking) ShowCard();
        // Skip jumps straight from line one to the question, so the card may never have been
        // shown; the answers are shown in either case.
        if (Asking) ShowAnswers();
        if (_page > 0) MenuSound.Play("select");
        GD.Print($"Guide: welcome line {_page + 1} of {Lines.Length}");
    }

    /// <summary>The race arrives after the first line lands, and stamps itself on.</summary>
    private void ShowCard()
    {
        _card.Visible = true;
        var resting = _card.Position;
        _card.Position = resting + new Vector2(0, 30);
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(_card, "modulate:a", 1f, 0.22);
        tween.TweenProperty(_card, "position", resting, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        _stamp.Scale = new Vector2(1.8f, 1.8f);
        _stamp.Modulate = new Color(1, 1, 1, 0);
        var stamp = CreateTween().SetParallel();
        stamp.TweenProperty(_stamp, "modulate:a", 1f, 0.12).SetDelay(0.55f);
        stamp.TweenProperty(_stamp, "scale", Vector2.One, 0.16).SetDelay(0.55f)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
    }

    /// <summary>The card leaves and the choice is in its place.</summary>
    private void ShowAnswers()
    {
        _card.Visible = false;
        _skip.Visible = false;
        _answers.Visible = true;
        _answers.Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(_answers, "modulate:a", 1f, 0.18);
        // Placed at once so the answers start in the card's spot, and again after a frame once
        // their size has settled.
        Place();
        Callable.From(Place).CallDeferred();
        // Deferred, since the answers only just became visible and cannot take focus until the
        // next frame.
        _options[0].CallDeferred(Control.MethodName.GrabFocus);
    }

    public void Next()
    {
        // The 0.2 s floor stops the tap that finished the previous line from also skipping the one
        // just shown.
        if (_answered || Asking || _clock < 0.2) return;
        Go(_page + 1);
    }

    public void ToQuestion()
    {
        if (_answered || Asking) return;
        Go(Lines.Length - 1);
    }

    /// <summary>The answer card for guided (true) or skipped (false).</summary>
    public MenuCard OptionCard(bool guided) => _options[guided ? 0 : 1];

    public void Pick(bool guided)
    {
        // Guards against a second pick while the fade runs; _answered also stops the focus
        // handling and key input for the rest of the fade.
        if (_answered || !Asking) return;
        _answered = true;
        MenuSound.Play("select");
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 0f, 0.2);
        // Answered fires only after the fade; in Ask its handler frees this scene, so nothing may
        // follow here.
        tween.TweenCallback(Callable.From(() => Answered?.Invoke(guided)));
    }

    private void Tapped(InputEvent e)
    {
        if (!Taps.Down(e)) return;
        // The tap is consumed here so it does not reach the menu underneath.
        AcceptEvent();
        // A first tap finishes the typing line, a second moves on.
        if (_box.Typing) _box.Finish();
        else Next();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Key repeats from a held key are ignored, so holding a key does not run through every
        // line.
        if (e is InputEventKey { Echo: true }) return;
        // Cancel skips to the question; on the question it moves to the "skip" answer.
        if (e.IsActionPressed("ui_cancel") || e is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            GetViewport().SetInputAsHandled();
            if (!Asking) { ToQuestion(); return; }
            // Cancel on the question only moves focus to the skip answer; choosing it still needs
            // an accept.
            if (!_answered && GetViewport().GuiGetFocusOwner() != _options[1])
                _options[1].GrabFocus();
            return;
        }
        // Accept finishes the line being typed, or moves on to the next one.
        if (!Asking && (e.IsActionPressed("ui_accept") || e is InputEventKey { Pressed: true, Keycode: Key.Space or Key.Enter or Key.KpEnter }))
        {
            GetViewport().SetInputAsHandled();
            if (_box.Typing) _box.Finish();
            else Next();
            return;
        }
        // On the question with nothing focused, the first key brings the answers back.
        if (Asking && GetViewport().GuiGetFocusOwner() == null)
        {
            if (e.IsActionPressed("ui_up") || e.IsActionPressed("ui_down") || e.IsActionPressed("ui_accept"))
            {
                GetViewport().SetInputAsHandled();
                _options[0].GrabFocus();
            }
        }
    }

    // --- cards ------------------------------------------------------------------

    // The race being welcomed into, with the trainer, the length of the run and the goal.
    private Control EntryCard()
    {
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var box = new StyleBoxFlat
        {
            BgColor = Colors.White, AntiAliasing = true,
            ShadowColor = new Color(0.04f, 0.06f, 0.14f, 0.45f),
            ShadowSize = 10, ShadowOffset = new Vector2(6, 8),
        };
        box.SetCornerRadiusAll(16);
        box.BorderWidthLeft = 12;
        box.BorderColor = MenuStyle.Accent;
        box.ContentMarginLeft = 24; box.ContentMarginRight = 22;
        box.ContentMarginTop = 18; box.ContentMarginBottom = 20;
        card.AddThemeStyleboxOverride("panel", box);

        var column = MenuStyle.VBox(8);
        card.AddChild(column);
        var ink = new Color("1f2a44");
        var mute = new Color("5b6680");

        column.AddChild(MenuStyle.Text(GameText.Get("guide.welcome.card-title").ToUpperInvariant(),
            MenuStyle.Label, _s.T(18), CareerTheme.OnPaper(MenuStyle.Accent)));
        var race = MenuStyle.Text(GameText.Get("guide.welcome.card-race").ToUpperInvariant(),
            MenuStyle.Display, _s.T(30), ink);
        race.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(race);

        column.AddChild(new ColorRect
        {
            Color = new Color("d9dfeb"), CustomMinimumSize = new Vector2(0, 2),
            MouseFilter = MouseFilterEnum.Ignore,
        });

        // Who, how long, and what it leads to - the campaign in three rows.
        var grid = new GridContainer { Columns = 2, MouseFilter = MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 6);
        (string, string)[] stats =
        {
            ("guide.welcome.card-trainer", Profile.Shown),
            ("guide.welcome.card-years", GameText.Get("guide.welcome.card-years-value")),
            ("guide.welcome.card-goal", GameText.Get("intro.chapter.finals")),
        };
        foreach (var (key, value) in stats)
        {
            var name = MenuStyle.Text(GameText.Get(key).ToUpperInvariant(), MenuStyle.Label, _s.T(16), mute);
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            grid.AddChild(name);
            var number = MenuStyle.Text(value.ToUpperInvariant(), MenuStyle.Display, _s.T(22), ink);
            number.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            number.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            grid.AddChild(number);
        }
        column.AddChild(grid);

        _stamp = new Stamp
        {
            Text = GameText.Get("guide.welcome.card-stamp").ToUpperInvariant(),
            Size = new Vector2(132, 132), MouseFilter = MouseFilterEnum.Ignore,
            PivotOffset = new Vector2(66, 66), Rotation = -0.24f,
            Modulate = new Color(1, 1, 1, 0),
        };
        // The holder is a plain Control, not an HBox, so the stamp's placement is its own.
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 1 };
        holder.Resized += () =>
        {
            // The stamp hangs over the card's top-right corner, 58 px above the holder's top.
            _stamp.Position = new Vector2(holder.Size.X - 84, -58);
        };

        holder.AddChild(_stamp);
        card.AddChild(holder);
        return card;
    }

    /// <summary>The two big answers.</summary>
    private Control Answers()
    {
        var column = MenuStyle.VBox(14);
        column.MouseFilter = MouseFilterEnum.Ignore;

        _options[0] = Answer(GameText.Get("guide.start.guided"),
            GameText.Get("guide.start.guided-sub"), GameText.Get("guide.start.recommended"), go: true);
        _options[1] = Answer(GameText.Get("guide.start.skip"),
            GameText.Get("guide.start.skip-sub"), null, go: false);
        for (int i = 0; i < 2; i++)
        {
            bool guided = i == 0;
            _options[i].Chosen += () => Pick(guided);
            column.AddChild(_options[i]);
        }
        // Link the two answers, so down from the first and up from the second move between them.
        _options[1].TreeEntered += () =>
        {
            _options[0].FocusNeighborBottom = _options[1].GetPath();
            _options[1].FocusNeighborTop = _options[0].GetPath();
        };
        return column;
    }

    private MenuCard Answer(string title, string sub, string tag, bool go)
    {
        // A big cell: title, an optional tag, and a gloss inside their panel.
        var card = new MenuCard
        {
            PadX = 6, PadY = 6, Stripe = false,
            CustomMinimumSize = new Vector2(0, _s.H(64)),
        };
        var holder = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var style = MenuStyle.ChipBox(go ? MenuStyle.AccentFill : MenuStyle.Inset,
            padX: 14, padY: 14, radius: 12);
        style.Skew = Vector2.Zero;
        holder.AddThemeStyleboxOverride("panel", style);
        card.AddChild(holder);

        var column = MenuStyle.VBox(2);
        column.MouseFilter = MouseFilterEnum.Ignore;
        holder.AddChild(column);
        var head = MenuStyle.HBox(10);
        var heading = MenuStyle.Title(title, _s.T(26), go ? MenuStyle.OnAccent : MenuStyle.Ink);
        heading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        heading.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(heading);
        if (tag != null)
        {
            var chip = MenuStyle.Chip(tag, Colors.White, MenuStyle.AccentFill, _s.T(12));
            chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            head.AddChild(chip);
        }
        column.AddChild(head);
        var gloss = MenuStyle.Para(sub, _s.T(16));
        if (go) gloss.AddThemeColorOverride("font_color", MenuStyle.OnAccent);
        column.AddChild(gloss);
        return card;
    }

    // --- the stamp ---------------------------------------------------------------

    /// <summary>A raised stamp on the entry card: two rings and the word set inside them.</summary>
    private partial class Stamp : Control
    {
        public string Text = "";

        public override void _Draw()
        {
            var centre = Size / 2;
            // The radius leaves room for the whole word, and the word shrinks to fit it.
            float r = System.Math.Min(Size.X, Size.Y) / 2 - 4;
            var color = CareerTheme.OnPaper(MenuStyle.Accent);
            DrawArc(centre, r, 0, Mathf.Tau, 48, color, 5, true);
            DrawArc(centre, r - 9, 0, Mathf.Tau, 48, color, 2, true);
            var font = MenuStyle.Label;
            int size = 22;
            // One word to a line.
            var lines = Text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            float spacing = size + 2;
            // The block of words is centred on the middle; size * 0.8 moves from the top of a line
            // to its baseline, since DrawString places text by baseline.
            float startY = centre.Y - lines.Length * spacing / 2 + size * 0.8f;
            for (int i = 0; i < lines.Length; i++)
            {
                float width = font.GetStringSize(lines[i], HorizontalAlignment.Left, -1, size).X;
                // A word wider than 1.6 r (about 99 px at r = 62) scales the size down in
                // proportion, to no less than 12; the smaller size then carries on to every later
                // word.
                if (width > r * 1.6f) size = System.Math.Max(12, (int)(size * r * 1.6f / width));
                width = font.GetStringSize(lines[i], HorizontalAlignment.Left, -1, size).X;
                DrawString(font, new Vector2(centre.X - width / 2, startY + i * spacing), lines[i],
                    HorizontalAlignment.Left, -1, size, color);
            }
        }
    }

    // --- opening -------------------------------------------------------------------

    /// <summary>Start the guide if this is the career's first proper box. <c>menu</c> is
    /// the screen underneath.</summary>
    public static GuideStart Ask(MenuScreen menu, bool always = false)
    {
        // always opens the guide even when it was already asked.
        if (!always && !Wanted()) return null;
        // The pack's own Chansey is preferred; otherwise any known Chansey is taken, and First
        // throws if none exists at all.
        var chansey = menu.Pack.Species.FirstOrDefault(s => s.Key == "chansey")
            ?? menu.Pack.AllSpecies.First(s => s.Key == "chansey");
        var guide = new GuideStart { Chansey = chansey, Behind = menu.OnMenu };
        guide.Answered += guided =>
        {
            CareerGuide.Choose(guided);
            GD.Print("Guide: " + (guided ? "the guided first career" : "skipped, everything on"));
            guide.QueueFree();
        };
        menu.OpenModal(guide);
        return guide;
    }
}
