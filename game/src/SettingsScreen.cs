using Godot;
using System;
using System.Linq;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game;

/// <summary>The player's preferences, kept in a settings file of their own.</summary>
public static class GameSettings
{
    private const string Path = "user://settings.cfg";

    private static Variant Read(string section, string key, Variant fallback)
    {
        // Each read loads the file afresh, so a value written a moment earlier is seen at once.
        // The fallback is used when the file or the key is missing.
        var f = new ConfigFile();
        return f.Load(Path) == Error.Ok && f.HasSectionKey(section, key)
            ? f.GetValue(section, key, fallback) : fallback;
    }

    private static void Write(string section, string key, Variant value)
    {
        var f = new ConfigFile();
        // A failed load leaves the file empty, so a missing settings file is created holding just
        // this key. Every other key is kept because the whole file is reloaded before one value is
        // set.
        f.Load(Path);
        f.SetValue(section, key, value);
        f.Save(Path);
    }

    /// <summary>What the game looks like: the saved skin, or the default one.</summary>
    public static string Look => UiSkins.Saved(Read("ui", "skin", UiSkins.Default.Key).AsString()).Key;

    /// <summary>The guide pages the player has already seen; null until a list has been written.</summary>
    public static string[] GuidebookKnown
    {
        get
        {
            var v = Read("guide", "known", default);
            // Anything other than a string list, including the empty default, reads as null, so
            // "never written" can be told apart from an empty list.
            return v.VariantType == Variant.Type.PackedStringArray ? v.AsStringArray() : null;
        }
    }

    public static void SetGuidebookKnown(string[] ids) => Write("guide", "known", ids);

    /// <summary>How far the film has been seen.</summary>
    public static int FilmSeen => (int)Read("film", "seen", 0);
    public static void SetFilmSeen(int cut) => Write("film", "seen", cut);

    /// <summary>How far the opening film has been seen, on its own counter.</summary>
    public static int OpeningSeen => (int)Read("film", "opening", 0);
    public static void SetOpeningSeen(int cut) => Write("film", "opening", cut);

    /// <summary>How the field is filmed: the saved view, or Dynamic.</summary>
    public static CameraMode Camera
        => Enum.TryParse((string)Read("view", "camera", ""), out CameraMode c) ? c : CameraMode.Dynamic;

    /// <summary>Whether the window fills the screen, and the windowed size to use otherwise.</summary>
    public static bool Fullscreen => (bool)Read("display", "fullscreen", false);
    public static Vector2I WindowSize => Read("display", "size", Vector2I.Zero).AsVector2I();

    /// <summary>The window sizes on offer, smallest first.</summary>
    public static readonly Vector2I[] Sizes =
    [
        new(1280, 720), new(1600, 900), new(1920, 1080), new(2560, 1440), new(3840, 2160),
    ];

    /// <summary>The sizes that fit the usable screen, leaving 40 px for the title bar; the
    /// smallest size when none fits.</summary>
    public static Vector2I[] SizesThatFit()
    {
        var room = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen()).Size;
        // A size fits when it is no wider than the usable screen and at least 40 px shorter. On a
        // 1920×1080 screen, 1920×1080 is left out and 1600×900 is the largest offered.
        var fit = Sizes.Where(s => s.X <= room.X && s.Y + 40 <= room.Y).ToArray();
        return fit.Length > 0 ? fit : [Sizes[0]];
    }

    public static bool VSync => (bool)Read("display", "vsync", true);

    /// <summary>Whether the lighter graphics setting is chosen.</summary>
    public static bool Lighter => (string)Read("display", "graphics", "full") == "lighter";

    public static readonly float[] TextScales = [1.0f, 1.15f, 1.30f];
    /// <summary>
    /// A saved value out of range is clamped, so a hand-edited 7 reads as 2, the largest scale.
    /// </summary>
    public static int TextSize => Math.Clamp((int)Read("ui", "text_size", 0), 0, TextScales.Length - 1);

    /// <summary>The language the player chose, as its code; empty until they have chosen one.</summary>
    public static string LanguageCode => (string)Read("ui", "language", "");

    /// <summary>Saves the language and uses it at once, falling back to the system locale.</summary>
    public static void SetLanguage(string code)
    {
        Write("ui", "language", code);
        // Languages.Find returning null, as for the empty code, falls back to the system locale
        // among the offered languages.
        GameText.Use(Languages.Find(code) ?? Languages.ForLocale(OS.GetLocale(), GameText.Offered));
    }

    /// <summary>Running in a browser, where the window and vsync are left alone.</summary>
    public static bool InBrowser => OS.HasFeature("web");

    /// <summary>Whether to offer the developer panel: whenever the run was not launched from the
    /// menu, or when "--dev" is given.</summary>
    public static bool Dev => !MenuLaunch.Active || OS.GetCmdlineUserArgs().Contains("--dev");

    /// <summary>Applies a look. The saved text scale is set before the skin is built.</summary>
    public static void UseLook(string key)
    {
        // The scale is set before the skin is built so that the theme's fonts pick it up.
        UiTheme.UseTextScale(TextScales[TextSize]);
        var ui = UiSkins.Get(key);
        UiTheme.Use(ui);
        CareerTheme.Use(CareerSkins.Get(ui.Key));
        // MenuStyle is reset last, after both themes have changed, so it is rebuilt from the new
        // look.
        MenuStyle.Reset();
    }

    public static void SetLook(string key)
    {
        Write("ui", "skin", key);
        UseLook(key);
    }

    /// <summary>Saves the view and uses it at once.</summary>
    public static void SetCamera(CameraMode mode)
    {
        Write("view", "camera", mode.ToString());
        Hd2dStage.UseMode(mode);
        // The side view is used with no turn on the racers.
        if (mode == CameraMode.Side) RacerNode.Turn = 0;
    }

    public static void SetFullscreen(bool on) { Write("display", "fullscreen", on); ApplyDisplay(); }

    public static void SetWindowSize(Vector2I size) { Write("display", "size", size); ApplyDisplay(); }

    public static void SetVSync(bool on) { Write("display", "vsync", on); ApplyDisplay(); }

    /// <summary>Saves the graphics setting and uses it at once.</summary>
    public static void SetLighter(bool on) { Write("display", "graphics", on ? "lighter" : "full"); Graphics.Use(on); }

    /// <summary>
    /// The index is clamped before it is saved. The current skin is then rebuilt so the new text
    /// size shows.
    /// </summary>
    public static void SetTextSize(int i) { Write("ui", "text_size", Math.Clamp(i, 0, TextScales.Length - 1)); UseLook(UiTheme.Skin.Key); }

    /// <summary>Applies vsync, fullscreen and the window size; does nothing in a browser or headless.</summary>
    public static void ApplyDisplay()
    {
        if (InBrowser || DisplayServer.GetName() == "headless") return;
        DisplayServer.WindowSetVsyncMode(VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);

        var mode = Fullscreen ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed;
        var now = DisplayServer.WindowGetMode();
        // Both fullscreen modes count as full. The mode is switched only when that differs from
        // the setting, so an exclusive fullscreen window is not pulled down to plain fullscreen.
        bool currentlyFull = now is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;
        if (currentlyFull != Fullscreen) DisplayServer.WindowSetMode(mode);

        var size = WindowSize;
        // Not while maximised, and not when the size was asked for with --resolution.
        if (Fullscreen || size.X <= 0 || now == DisplayServer.WindowMode.Maximized
            || OS.GetCmdlineArgs().Contains("--resolution")) return;

        // Leaving an already matching size alone keeps the window from being re-centred, so one
        // the player has moved stays put.
        if (DisplayServer.WindowGetSize() == size) return; // nothing to change
        DisplayServer.WindowSetSize(size);

        // Centre the resized window on the usable screen.
        var screen = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
        // A window larger than the usable screen gets a negative offset here and is placed partly
        // off screen.
        DisplayServer.WindowSetPosition(screen.Position + (screen.Size - size) / 2);
    }
}

/// <summary>One setting: a name and its value, which ← → changes straight away.</summary>
public partial class SettingRow : PanelContainer
{
    public bool Slider;
    /// <summary>
    /// The id falls back to the shown name when none is given.
    /// </summary>
    public string Id { get => _id ?? _name; init => _id = value; }
    private readonly string _name;
    public string Help = "";
    public string[] Choices = System.Array.Empty<string>();
    public Func<int> Get = () => 0;
    public Action<int> Set = _ => { };
    public Func<string> Word;
    public SheetScale Sheet;
    public event Action Focused;

    public SettingRow(string name) { _name = name; FocusMode = FocusModeEnum.All; MouseFilter = MouseFilterEnum.Stop; CustomMinimumSize = new Vector2(0, 52); }

    private Label _below;
    private string _id;
    private bool _hot;
    private Container _chips;
    private MenuBar _bar;
    private Label _barValue;

    public override void _Ready()
    {
        var p = Sheet.Phone;
        var s = Sheet.Px;

        // On a phone the help text sits under the row, shown while the row has focus.
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginLeft = p ? 12 * s : 16, ContentMarginRight = p ? 10 * s : 14,
            ContentMarginTop = p ? 6 * s : 6, ContentMarginBottom = p ? 6 * s : 6 });
        // On a phone the row height comes from the sheet, replacing the 52 set in the constructor.
        if (p) CustomMinimumSize = new Vector2(0, Sheet.H(56));

        var row = MenuStyle.HBox(10);
        if (p)
        {
            var stack = MenuStyle.VBox((int)(4 * s));
            AddChild(stack);
            stack.AddChild(row);
            _below = MenuStyle.Para(Help, (int)Math.Round(13 * s), MenuStyle.Muted);
            _below.Visible = false;
            stack.AddChild(_below);
        }
        else AddChild(row);
        var label = MenuStyle.Text(_name, MenuStyle.Label, p ? (int)Math.Round(15 * s) : 17, MenuStyle.Ink);
        label.CustomMinimumSize = new Vector2(p ? 120 * s : 170, 0);
        label.AutowrapMode = p ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
        // A slider sits in a box; choices flow and wrap.
        if (Slider)
        {
            var box = MenuStyle.HBox(6);
            box.Alignment = BoxContainer.AlignmentMode.Begin;
            _chips = box;
        }
        else
        {
            var flow = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = FlowContainer.AlignmentMode.Begin };
            flow.AddThemeConstantOverride("h_separation", 6);
            flow.AddThemeConstantOverride("v_separation", 6);
            _chips = flow;
        }
        _chips.SizeFlagsHorizontal = SizeFlags.ExpandFill | SizeFlags.ShrinkBegin;
        _chips.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_chips);

        if (Slider)
        {
            // The bar is built from the current value; Refresh keeps it in step afterwards.
            _bar = (MenuBar)MenuStyle.Bar(Get(), 100, MenuStyle.Accent, width: p ? 200 * s : 260, height: p ? 12 * s : 12);
            // The bar passes mouse presses on to the row, which turns them into a value.
            _bar.MouseFilter = Control.MouseFilterEnum.Pass;
            _chips.AddChild(_bar);
            _barValue = MenuStyle.Number("", p ? (int)Math.Round(14 * s) : 16, MenuStyle.Ink);
            _barValue.CustomMinimumSize = new Vector2(p ? 48 * s : 52, 0);
            _chips.AddChild(_barValue);
        }
        else
        {
            for (int i = 0; i < Choices.Length; i++)
            {
                // The loop index is copied so that each click handler keeps its own choice.
                int local = i;
                var chip = new SettingChip { Text = Choices[i] };
                if (p)
                {
                    chip.Height = Sheet.H(44);
                    chip.FontSize = (int)Math.Round(12.5f * s);
                }
                // Clicking a chip moves focus to the row first, so the row is highlighted and its
                // help is shown.
                chip.Clicked += () => { GrabFocus(); Change(local); };
                _chips.AddChild(chip);
            }
        }
        Refresh();

        FocusEntered += () =>
        {
            _hot = true;
            MenuSound.Play("move");
            if (_below != null) _below.Visible = Help.Length > 0;
            Focused?.Invoke();
            QueueRedraw();
        };
        // Keep the focused row in view after it has been resized, deferred so the scroll
        // container sees its new size.
        Resized += () =>
        {
            if (!HasFocus()) return;
            for (Node n = GetParent(); n != null; n = n.GetParent())
                if (n is ScrollContainer sc)
                {
                    // The call is deferred so the scroll container sees the row's new size. Only
                    // the nearest scroll container is asked.
                    sc.CallDeferred(ScrollContainer.MethodName.EnsureControlVisible, this);
                    break;
                }
        };
        FocusExited += () => { _hot = false; if (_below != null) _below.Visible = false; QueueRedraw(); };
        // The mouse takes focus only once the pointer has really moved, so a resting pointer under
        // a scrolled row does not steal focus from the keys.
        MouseEntered += () => { if (!HasFocus() && MenuInput.PointerMoved) GrabFocus(); };
    }

    private void Change(int value)
    {
        // A slider runs from 0 to 100; choices run from 0 to the last index. With no choices that
        // is -1, and the change returns early before clamping, because Math.Clamp throws when min
        // exceeds max.
        int last = Slider ? 100 : Choices.Length - 1;
        if (last < 0) return;
        value = Math.Clamp(value, 0, last);
        // Nothing plays or is saved when the clamped value is already current, so pressing at
        // either end stays silent.
        if (value == Get()) return;
        MenuSound.Play("tab");
        Set(value);
        Refresh();
    }

    public void Refresh()
    {
        int now = Get();
        // When Word gives text, it replaces the percentage and the bar is dimmed to 45%.
        if (Slider) { _bar.Value = now; _bar.QueueRedraw(); var w = Word?.Invoke(); _barValue.Text = w ?? $"{now}%"; _bar.Modulate = new Color(1, 1, 1, w == null ? 1 : 0.45f); }
        else { int i = 0; foreach (var chip in _chips.GetChildren().OfType<SettingChip>()) chip.On = i++ == now; }
    }

    public override void _GuiInput(InputEvent e)
    {
        int step = Slider ? 10 : 1;
        // Left and right repeat while held; a slider moves by 10 per press, so from 40 a right
        // press gives 50, and a choice moves by 1. Change clamps the result, so holding past
        // either end stops there.
        if (e.IsActionPressed("ui_left", allowEcho: true)) { AcceptEvent(); Change(Get() - step); }
        else if (e.IsActionPressed("ui_right", allowEcho: true)) { AcceptEvent(); Change(Get() + step); }
        else if (e.IsActionPressed("ui_accept"))
        {
            // accept does not echo
            AcceptEvent();
            // Accept cycles to the next choice and wraps from the last back to the first. It is
            // guarded against an empty list because the modulo would divide by zero.
            if (!Slider && Choices.Length > 0) Change((Get() + 1) % Choices.Length);
        }
        // A left press on the bar, or just beside it, sets the value to the nearest tenth along it.
        else if (Slider && _bar != null && e is InputEventMouseButton
            {
                Pressed: true, ButtonIndex: MouseButton.Left
            } mb)
        {
            Vector2 pos = mb.Position - (_bar.GlobalPosition - GlobalPosition);
            // The press is measured from the bar's left edge in row coordinates. Presses up to 8
            // px either side of the bar still count and clamp to 0 or 100. On a 260 px bar, a
            // press at 133 px is 0.51 of the way, rounded to 5 tenths, so the value is 50.
            if (pos.X >= -8 && pos.X <= _bar.Size.X + 8) { AcceptEvent(); Change(Mathf.RoundToInt(Mathf.Clamp(pos.X / _bar.Size.X, 0, 1) * 10) * 10); }
        }
    }

    public override void _Draw()
    {
        var box = new StyleBoxFlat { BgColor = _hot ? MenuStyle.Fill : MenuStyle.Inset, AntiAliasing = true };
        box.SetCornerRadiusAll(10);
        if (_hot)
        {
            box.BorderColor = MenuStyle.Accent;
            box.SetBorderWidthAll(3);
            box.ShadowColor = new Color(MenuStyle.Accent, .4f);
            box.ShadowSize = 12;
        }
        DrawStyleBox(box, new Rect2(Vector2.Zero, Size));
    }
}
