/*
 * A clickable place label for the current city. _Ready builds a row of title, subtitle, level text
 * and a hidden warning chip, and turns mouse enter and exit into Hover events while the label is
 * enabled. SetSub fills those parts, and defers itself if it is called before _Ready. Each frame
 * _Process centres the label on CenterX or returns it to its editor position, keeps it inside the
 * parent's width, and scales it with a sine pulse while Pulse is set. Restyle rebuilds the panel
 * box and text colours from the Enabled and Hot flags.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>当前城市的固定地点标签：编辑器先排齐，运行时只做横向定位和当前目的地脉冲。</summary>
public partial class CampTag : PanelContainer {
    public string Title = "";
    public Color Edge = Colors.Gray;

    /// <summary>目的地脉冲：为什么要Pulse？参赛牌本来一直闪，到处都在跳，主动操作的目标反而不醒目；现在只当前专注地点脉冲。</summary>
    public bool Pulse;

    /// <summary>中心X：标签自己度量宽度，再以这个位置为中心落位；为0时回到编辑器里的原位。</summary>
    public float CenterX;
    public event Action? Pressed;
    /// <summary>悬停为true/移出为false：Camp用它把鼠标下的地点设成"专注"。</summary>
    public event Action<bool>? Hover;
    bool _enabled = true, _hot;
    /// <summary>
    /// Editor X, read once in _Ready; used whenever CenterX is not positive.
    /// </summary>
    float _homeX;
    Label _title = null!, _sub = null!, _level = null!;
    PanelContainer _warn = null!;
    /// <summary>
    /// Pulse clock; it only advances while Pulse is on and is never reset, so a resumed pulse
    /// continues from its last phase.
    /// </summary>
    double _t;
    /// <summary>
    /// Kept so Restyle can restore the subtitle's own colour when Hot turns off.
    /// </summary>
    Color _subColor = Colors.Gray;

    public override void _Ready() {
        MouseFilter = MouseFilterEnum.Stop;
        _homeX = Position.X;
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        _title = CareerTheme.Text(Title, CareerTheme.Display, 19);
        row.AddChild(_title);
        _sub = CareerTheme.Text("", CareerTheme.Label, 16, CareerTheme.Readable(Edge));
        row.AddChild(_sub);
        _level = CareerTheme.Text("", CareerTheme.Label, 13, CareerTheme.Muted);
        _level.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_level);
        _warn = CareerTheme.Chip("", CareerTheme.Bad, 13, Colors.White, 6);
        _warn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _warn.Visible = false;
        row.AddChild(_warn);
        // Hover fires only while enabled, so disabling a hovered label sends no false.
        MouseEntered += () => { if (_enabled) Hover?.Invoke(true); };
        MouseExited += () => { if (_enabled) Hover?.Invoke(false); };
        Restyle();
    }

    public bool Enabled {
        get => _enabled;
        // Restyles on every set, even when the value is unchanged.
        set { _enabled = value; Restyle(); }
    }

    public bool Hot {
        get => _hot;
        set {
            if (_hot == value) return;   // 只在明暗变化时重画，逐帧才不闪
            _hot = value; Restyle();
        }
    }

    /// <summary>warn = 失败才显示的原因；level = 与参赛等级的差距。</summary>
    public void SetSub(string text, Color? color, string warn = null, string level = null) {
        // Before _Ready the labels do not exist yet. A null color falls back to Edge, and null
        // warn or level becomes empty, which hides those parts.
        if (_sub == null) { CallDeferred(nameof(SetSubLater), text, color ?? Edge, warn ?? "", level ?? ""); return; }
        SetSubLater(text, color ?? Edge, warn ?? "", level ?? "");
    }

    void SetSubLater(string text, Color color, string warn, string level) {
        _title.Text = Title;
        _sub.Text = text; _sub.Visible = text != "";
        _subColor = color;
        _sub.AddThemeColorOverride("font_color", _hot ? CareerTheme.OnAccent : CareerTheme.Readable(color));
        _level.Text = level; _level.Visible = level != "";
        _warn.Visible = warn != "";
        // The chip's first child is expected to be its Label; the warning is wrapped in the
        // "camp.hud.fail" text.
        if (_warn.GetChild(0) is Label msg) msg.Text = GameText.Format("camp.hud.fail", new KeywordArgs().Set("warn", warn));
        // Deferred so the panel shrinks to the new text after layout has run.
        CallDeferred(Control.MethodName.ResetSize);
    }

    public override void _GuiInput(InputEvent e) {
        if (_enabled && e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            Pressed?.Invoke();
    }

    public override void _Process(double delta) {
        // CenterX 300 with width 120 gives x = 240.
        float x = CenterX > 0 ? Mathf.Round(CenterX - Size.X / 2f) : _homeX;
        float parent = GetParentAreaSize().X;   // 有宽度才夹取：布局首帧可能还是0
        // Keeps the right edge 8px inside the parent: with parent 1000 and width 120, x is capped
        // at 872.
        Position = new Vector2(parent > 0 ? Mathf.Min(x, parent - 8f - Size.X) : x, Position.Y);
        if (!Pulse) { Scale = Vector2.One; return; }
        _t += delta;
        // Scale swings between 0.95 and 1.05, one cycle about every 1.26 s.
        float p = 1f + 0.05f * Mathf.Sin((float)_t * 5f);
        // Centre pivot so the label grows around its middle, not from the top-left.
        PivotOffset = Size / 2f;
        Scale = new Vector2(p, p);
    }

    void Restyle() {
        if (_title == null) return;   // Enabled/Hot 可能先于 _Ready 被设置
        var box = new StyleBoxFlat {
            BgColor = _hot ? CareerTheme.AccentFill : new Color(CareerTheme.WindowFill, _enabled ? 0.92f : 0.6f),
            CornerRadiusTopLeft = 9, CornerRadiusTopRight = 9, CornerRadiusBottomLeft = 9, CornerRadiusBottomRight = 9,
            ContentMarginLeft = 12, ContentMarginRight = 10, ContentMarginTop = 4, ContentMarginBottom = 4,
            BorderColor = _hot ? CareerTheme.Accent : Edge, BorderWidthLeft = 5,
            ShadowColor = new Color(0, 0, 0, 0.22f), ShadowSize = 3, ShadowOffset = new Vector2(0, 2), AntiAliasing = true
        };
        if (CareerTheme.Skin.Skew != 0) box.Skew = new Vector2(CareerTheme.Skin.Skew * 0.6f, 0);   // 主题改了Skew就全皮肤地点标签一起歪
        AddThemeStyleboxOverride("panel", box);
        _title.AddThemeColorOverride("font_color", _hot ? CareerTheme.OnAccent : (_enabled ? CareerTheme.Ink : CareerTheme.Muted));   // 悬停底是强调色，描边对比不够，反白保证看得清
        _sub.AddThemeColorOverride("font_color", _hot ? CareerTheme.OnAccent : CareerTheme.Readable(_subColor));
        _level.AddThemeColorOverride("font_color", _hot ? CareerTheme.OnAccent : CareerTheme.Muted);
        // Disabled labels fade to 75% on top of the 0.6 fill alpha.
        Modulate = new Color(1, 1, 1, _enabled ? 1f : 0.75f);
        MouseDefaultCursorShape = _enabled ? CursorShape.PointingHand : CursorShape.Arrow;
    }
}
