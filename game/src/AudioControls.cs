using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// Mute + volume, the same control wherever it appears: a speaker toggle, a slider for the
/// level and a note toggle for the music, so the cluster moves as one and there's exactly
/// one version to change.
/// </summary>
public partial class AudioControls : HBoxContainer
{
    /// <summary>
    /// Created in _Ready rather than the constructor, so Show must not run before _Ready has filled
    /// these fields.
    /// </summary>
    private Button _mute;
    private Button _music;
    private HSlider _volume;

    // 2 screen pixels per art pixel: 8 × 8 glyphs at 1 would read too small at the viewport's scale.
    private const int Px = 2;
    /// <summary>
    /// Each row is one line of the 8 × 8 glyph; 'W' is a lit pixel and anything else stays
    /// transparent.
    /// </summary>
    private static readonly string[] Speaker = {
        "....W...", "...WW...", "WWWWW.W.", "WWWWW..W", "WWWWW..W", "WWWWW.W.", "...WW...", "....W..." };
    private static readonly string[] SpeakerOff = {
        "....W...", "...WW...", "WWWWWW.W", "WWWWW.W.", "WWWWW.W.", "WWWWWW.W", "...WW...", "....W..." };
    private static readonly string[] Note = {
        "...WWWWW", "...W...W", "...W...W", "...W...W", ".WWW.WWW", "WWWWWWWW", "WWW.WWW.", "........" };

    /// <summary>Touch size in pixels; above zero the buttons become square touch targets and the slider is hidden.</summary>
    public int Tap { get; init; }

    /// <summary>True (without Tap): a tighter row with smaller buttons and a shorter slider.</summary>
    public bool Slim { get; init; }

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 6);

        // Apart from the row beside it: that one's the region's own, this one's the screen's.
        AddChild(new VSeparator());

        // The icon is left unset here because Show picks speaker or speaker-off from the live
        // setting.
        _mute = TouchTargets.Grow(new Button
        {
            ToggleMode = true,
            CustomMinimumSize = new Vector2(40, 0),
            IconAlignment = HorizontalAlignment.Center,
        });
        // Audio controls change the experience, not the race, so there's no lockout.
        _mute.Toggled += on => AudioSettings.Set(muted: on);
        AddChild(_mute);

        _volume = new HSlider
        {
            MinValue = 0,
            MaxValue = 100,
            Step = 5,
            CustomMinimumSize = new Vector2(96, 0),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            TooltipText = GameText.Get("race.audio.volume"),
        };
        _volume.ValueChanged += v => AudioSettings.Set(volume: (int)v);
        AddChild(_volume);

        _music = TouchTargets.Grow(new Button
        {
            ToggleMode = true,
            Icon = Icon(Note),
            CustomMinimumSize = new Vector2(40, 0),
            IconAlignment = HorizontalAlignment.Center,
        });
        _music.Toggled += on => AudioSettings.Set(music: on);
        AddChild(_music);

        StyleSlider();

        // Slim is ignored on touch, where the touch size decides the button size.
        if (Slim && Tap == 0)
        {
            AddThemeConstantOverride("separation", 4);
            _mute.CustomMinimumSize = _music.CustomMinimumSize = new Vector2(30, 26);
            _volume.CustomMinimumSize = new Vector2(64, 0);
        }

        // On a touch screen: the separator and the slider are hidden, and the mute and music
        // toggles become square buttons of the touch size.
        if (Tap > 0)
        {
            // Child 0 is the separator only because it was added first; adding a child ahead of it
            // would hide the wrong node.
            GetChild<Control>(0).Visible = false;
            _volume.Visible = false;
            foreach (var b in new[] { _mute, _music })
            {
                b.CustomMinimumSize = new Vector2(Tap, Tap);
                // The icon grows with the button, capped at half its size rounded down to a
                // multiple of 8, so the 8-pixel art scales by whole steps.
                b.ExpandIcon = true;
                // Example: Tap 44 gives 44 / 2 = 22, and integer division by 8 then times 8 gives
                // 16, twice the art's 8 pixels. Any Tap under 16 gives 0.
                b.AddThemeConstantOverride("icon_max_width", Tap / 2 / 8 * 8);
            }
        }

        // One setting, many doors: another control may change it while this one is shown.
        AudioSettings.Changed += Show;
        // Called once by hand so the controls match the setting before the first change arrives.
        Show();
    }

    /// <summary>
    /// Without unsubscribing, the static event would keep this freed node alive and call Show on
    /// it.
    /// </summary>
    public override void _ExitTree() => AudioSettings.Changed -= Show;

    /// <summary>Reads the live value into the controls without announcing it back.</summary>
    private void Show()
    {
        // The NoSignal setters matter: a signalling setter would fire Toggled, write the same
        // value back and raise Changed again.
        _mute.SetPressedNoSignal(AudioSettings.Muted);
        _mute.Icon = Icon(AudioSettings.Muted ? SpeakerOff : Speaker);
        _mute.TooltipText = Controls.Tip(GameText.Get(AudioSettings.Muted ? "race.audio.unmute" : "race.audio.mute"), "mute");

        _volume.SetValueNoSignal(AudioSettings.Volume);
        // Muting locks the slider so the level can't move while nothing is heard; the disabled
        // grabber shows the state.
        _volume.Editable = !AudioSettings.Muted;

        _music.SetPressedNoSignal(AudioSettings.Music);
        _music.TooltipText = AudioSettings.Music ? GameText.Get("race.audio.music-on") : GameText.Get("race.audio.music-off");
    }

    /// <summary>The theme's own looks: a field box's well, the pressed button's box.</summary>
    private void StyleSlider()
    {
        var well = GetThemeStylebox("normal", "LineEdit");
        var pressed = GetThemeStylebox("pressed", "Button");
        var gold = GetThemeColor("caret_color", "LineEdit");
        var ink = GetThemeColor("font_color", "Button");

        _volume.AddThemeStyleboxOverride("slider", Thin(well));
        _volume.AddThemeStyleboxOverride("grabber_area", Thin(pressed));
        _volume.AddThemeStyleboxOverride("grabber_area_highlight", Thin(pressed));

        _volume.AddThemeIconOverride("grabber", Knob(ink, gold));
        _volume.AddThemeIconOverride("grabber_highlight", Knob(gold, ink));
        // Darkening both colours by 40% keeps the disabled knob recognisably the same shape.
        _volume.AddThemeIconOverride("grabber_disabled", Knob(ink.Darkened(0.4f), gold.Darkened(0.4f)));
    }

    /// <summary>A copy of the theme's stylebox with thin vertical margins; the theme's colours
    /// and corners either way.</summary>
    private static StyleBox Thin(StyleBox box)
    {
        // Duplicated so the overrides don't change the shared theme's stylebox for every field and
        // button.
        var thin = (StyleBox)box.Duplicate();
        thin.ContentMarginTop = thin.ContentMarginBottom = 3;
        return thin;
    }

    /// <summary>A 12 × 20 knob: the edge colour drawn around the fill.</summary>
    private static Texture2D Knob(Color fill, Color edge)
    {
        var image = Image.CreateEmpty(12, 20, false, Image.Format.Rgba8);
        image.Fill(edge);
        // A 2-pixel border all round: 12 − 2 × 2 = 8 wide and 20 − 2 × 2 = 16 tall.
        image.FillRect(new Rect2I(2, 2, 8, 16), fill);
        return ImageTexture.CreateFromImage(image);
    }

    private static Texture2D Icon(string[] art)
    {
        // Sized from the first row, so every row must be as long as the first or indexing throws.
        var image = Image.CreateEmpty(art[0].Length * Px, art.Length * Px, false, Image.Format.Rgba8);
        for (var y = 0; y < art.Length; y++)
            for (var x = 0; x < art[0].Length; x++)
                if (art[y][x] == 'W') image.FillRect(new Rect2I(x * Px, y * Px, Px, Px), Colors.White);
        return ImageTexture.CreateFromImage(image);
    }
}
