using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>The camp spec sheet's stat row: one enriched CareerStatBlock face (frame 48x14 →
/// 60x20) hung with a LIVE value LARGE in its bracket's right-hand slot, a result-pill lock-in
/// bracket inside that slot, and a THIN bar filling the slot under the face's chamfers.
/// Written like the art: 'PHY   161', every piece but the readout quiet; the bar measures the
/// stat against its own SCREEN cap — sliding the cursor ticks the fills and stages +N fly-ins
/// plus the pill; resting settles them (hidden at their cap).</summary>
public partial class CampStat : PanelContainer
{
    /// <summary>
    /// Indexes StatColors, StatNames, StatShort and KeywordIds, and _Ready reads it, so it must be
    /// set before the row enters the tree.
    /// </summary>
    public int Stat;
    // label text sizes (the row's skyline: one uppercase tier down; name == value == bracket
    // label). Set by the hosting sheet's Fit() so a narrow reward column can shrink the whole
    // row — the face's key font scales with NameSize while its frame stays 14px tall.
    public int NameSize = 12;
    /// <summary>
    /// ValueSize and GainSize are read only in _Ready; changing them afterwards leaves the built
    /// labels at their old sizes.
    /// </summary>
    public int ValueSize = 24;
    public int GainSize = 14;
    // bar height. Kept as a property (Fit() zeroes it when the parent's height is fixed) so
    // a fixed row gets its SPARE height back as gap above the fills — on the boot page the
    // padding comes out the gap above the first fill, not the gap below the last; the two
    // stat columns resolve alternately on a single even budget, so one row always has the
    // odd remainder (and the odd gap).
    public float BarHeight = 4f;
    public KeywordContext Words;
    public bool Short; // numbers only (collection cells): the short name as the whole face
    /// <summary>
    /// Starts at 1 so the bar never gets a zero cap before the first Bind.
    /// </summary>
    private int _max = 1;
    /// <summary>The hover hook: the TOP-RIGHT compass slot of the face's layout (HP has none —
    /// its slot hosts the live pill instead).</summary>
    public KeywordLink Link => _link;

    private Label _value;
    private CampGainPill _gain;
    private CampThinBar _bar;
    private KeywordLink _link;
    private int _v; // the shown value
    private Tween _roll;
    private int _to;

    public override void _Ready()
    {
        // the ROW's whole body is one hit target for the flyin pill: the
        // outer cells and the spacer gap between HP and SPD were dead glass — hovering a
        // row hid the pill when the pointer left the little face Control. The face keeps
        // receiving its own hits first, so nothing it hosts yields.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand; // this row's square IS a button
        TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        // the parent's stylebox, but no background — just translucent insets, gain-pill ways,
        // frame-less: the live row is the spec sheet's preview that echoes the collection row,
        // its marks hung on frameless face art (torsatec-game-art v24.0).
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        stack.Alignment = BoxContainer.AlignmentMode.Center;
        stack.AddThemeConstantOverride("separation", 1);
        AddChild(stack);

        var col = CareerTheme.StatColors[Stat];
        // the word carries the whole stat the second its face is read (torsatec-game-ux, 1.7.0):
        // the face's key face IS KeywordLink, so it hovers/clicks and opens the glossary like
        // any other keyword; FitName swaps the long/short form to fit the row's cell.
        _link = new KeywordLink
        {
            Id = CareerStatBlock.KeywordIds[Stat], Words = Name(Short), Font = CareerTheme.Label,
            FontSize = CareerTheme.Size(NameSize), Ink = CareerTheme.Readable(col),
            Context = Words, SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        // no hand over a word that IS the page already open (camp review): on the glossary page
        // the spec sheet's rows hover as plain text — earned once FocusMode is decided (it is
        // set in _Ready, after construction).
        _link.Ready += () => _link.FocusMode = Control.FocusModeEnum.None;
        stack.AddChild(_link);
        var faceRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        faceRow.AddThemeConstantOverride("separation", 5);
        stack.AddChild(faceRow);
        _value = CareerTheme.Text("", CareerTheme.Data, ValueSize);
        _value.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        faceRow.AddChild(_value);
        _gain = new CampGainPill { FontSize = GainSize };
        faceRow.AddChild(_gain);
        _bar = new CampThinBar { CustomMinimumSize = new Vector2(0f, BarHeight) };
        stack.AddChild(_bar);
        Resized += FitName;
        // The first paint shows the default value with no preview.
        Show(0, false);
    }

    // the screen spells it out; the roster, the logs and the keywords spell it long
    private string Name(bool shortName) => (shortName ? CareerTheme.StatShort[Stat] : CareerTheme.StatNames[Stat]).ToUpperInvariant();

    /// <summary>The long name when the face has room for it (button labels, log chrome letter
    /// for letter — torsatec-art-nine 2.0.20), the two-letter short form on a tight cell.</summary>
    private void FitName()
    {
        // A Short row keeps its fixed face. A zero width before the first layout would make every
        // name look too wide, so it is skipped.
        if (_link == null || Size.X <= 0f || Short) return;
        bool roomy = CareerTheme.Label.GetStringSize(Name(false), alignment: HorizontalAlignment.Left, fontSize: _link.FontSize).X <= Size.X;
        string want = Name(!roomy);
        // Skipping an unchanged word avoids a relayout on every resize.
        if (_link.Words == want) return;
        _link.Words = want;
        _link.Changed();
    }

    // a keyword's face discloses on RELEASE inside itself (camp review note 43): opening from
    // the press would pull the cell out from under the release and that page's own click —
    // and a pill's click would reach its row's pill behind it.
    public override void _GuiInput(InputEvent e)
    {
        // Only the left button is handled; other buttons pass on to whatever is behind the row.
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse) return;
        // The press is also accepted, so it never reaches what is behind the row, but only the
        // release opens the link.
        if (!mouse.Pressed) _link?.Open();
        AcceptEvent();
    }

    /// <summary>The settled readout + bar cap. value == cap (a maxed core stat on the
    /// collection page) SHINES sky-blue — the format reveals nothing numerically, so the
    /// treatment carries the signal: the frame status.</summary>
    public void Bind(int value, int cap)
    {
        // A new value stops a running roll, which would otherwise pin its old target; a rebind of
        // the same value lets it play on.
        if (_roll != null && _roll.IsValid() && value != _to) { _roll.Kill(); _roll = null; Scale = Vector2.One; Modulate = Colors.White; }
        _v = value;
        // A cap of zero or below becomes 1, so the bar always has a positive cap.
        _max = Math.Max(1, cap);
        // deferred: the animation taking this stat over calls Bind at its FIRST FRAME, when this
        // row has not entered the tree yet — and a tween on a dead row spams the Tween-trees error
        if (_value != null) Show(0, false); else CallDeferred(MethodName.Show, 0, false);
    }

    /// <summary>The hover preview's anchor (torsatec-game-ux.md v41.0.0): how many points a
    /// press of THIS row adds. The cell board fans the pill from it so each press grows the
    /// same ladder from a fixed base, and triples every number while held (sim mode Q).</summary>
    public void Preview(int gain, bool rainbow = false)
    {
        // Unlike Bind, a preview before _Ready is dropped, not deferred.
        if (_value != null) Show(gain, rainbow);
    }

    /// <summary>The face's last content — what it last READ, set by the roll's frames, not
    /// the value: camp review note 50 pauses the climb when the held button reaches its own
    /// cap, and the sample's hover must not follow the stat past the clamp.</summary>
    public int Shown => _v;
    public int Cap => _max;

    public void Roll(int from, double delay, double seconds)
    {
        // Roll animates from `from` up to the value already stored, so Bind must set the target
        // before Roll is called.
        int to = _to = _v;
        // An equal start or an unbuilt row does nothing: no animation and no sound.
        if (from == to || _value == null) return;
        _roll?.Kill();
        _v = from;
        Show(0, false);
        // Centers the pivot so the swell grows from the middle. It uses the size at call time, so
        // a later resize does not move it.
        PivotOffset = Size / 2f;
        var tw = _roll = CreateTween();
        // a leftover roll from an earlier page load bakes that number into the final keyframe —
        // and _v would roll BACKWARDS into it: kill waits on delays, so this frame's deferred
        // tick creates the new roll too late to stop it. Killing here is immediate (camp review).
        tw.TweenInterval(delay);
        // Redraws only when the rounded integer changes, so a long roll does not rebuild the text
        // every frame.
        tw.TweenMethod(Callable.From((float v) => { int r = (int)Math.Round(v); if (r != _v) { _v = r; Show(0, false); } }), (float)from, to, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tw.TweenCallback(Callable.From(() =>
        {
            // Pins the exact target, so rounding in the last tween frame cannot leave it off by
            // one.
            _v = to;
            Show(0, false);
            // the live stat rose: the row swells and the fills brighten — and a rising note so
            // the eye knows even without looking (camp pass: the routine beeps carried it).
            Scale = new Vector2(1.2f, 1.2f); Modulate = new Color(1.6f, 1.6f, 1.6f);
            // Pitch rises with the stat index: stat 0 plays at 1.3 and stat 2 at 1.4, so each stat
            // has its own note.
            CampSound.Sfx("DUN_Stat_Up", 1.3f + 0.05f * Stat, -6f, 0.05);
        }));
        // Scale eases back from 1.2 while the brightness fades in parallel, over 0.25 s and 0.3 s.
        tw.TweenProperty(this, "scale", Vector2.One, 0.25).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tw.Parallel().TweenProperty(this, "modulate", Colors.White, 0.3);
    }

    private void Show(int gain, bool rainbow)
    {
        // the joined level's gain can outstrip what is left to the cap: the face reads the
        // live cap both ways, the readout never passes it (camp-review note 7)
        gain = Math.Min(gain, Math.Max(0, _max - _v));
        _value.Text = _v.ToString();
        _gain.Show(gain, rainbow); // a manual preview keeps the rainbow's manual flag (title 2.0.87)
        // The bar takes the clamped gain, so its preview fill never runs past the cap.
        _bar.Set(_v, _max, CareerTheme.StatColors[Stat], gain);
    }
}
