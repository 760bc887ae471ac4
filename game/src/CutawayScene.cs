using System.Collections.Generic;
using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Bakes one signature's pixel picture: the full-screen close on the racer and the small vignette on the
/// stage. It is baked <i>once per glyph roll</i>, at its 320x180 design resolution, inside a thin
/// <see cref="Margin"/>. Both pictures show that species' sprite drawn wide and cut down to the move, so the
/// sprite is the one frame every species shares and the skill decides what it is made to do.
///
/// <para>
/// A move that has no picture of its own returns null, and the cutaway that would have played it plays
/// nothing. A new skill can therefore land on the gameplay side first and get its scene later.
/// </para>
///
/// <para>
/// The picture is baked at <i>native texel grid times a scale</i> and is never scaled again at paint time.
/// The stage grid is <see cref="StageTexel"/> px per cell, and the close uses <see cref="CloseTexel"/>.
/// </para>
/// </summary>
public abstract class CutawayScene
{
    /// <summary>
    /// The skill's picture on one contestant: the racer's own sprite, drawn wide and cut to the move.
    /// <see cref="Species"/> and <see cref="Racer"/> are the racer the bake was made for. <see cref="Racer"/>
    /// is null for the gallery's film. <see cref="Sprite"/> is his sprite, loaded by the factory before the
    /// bake.
    /// </summary>
    public string Species { get; private set; } = "";
    /// <summary>
    /// This is null for a gallery bake made by ForFilm, so scene code that reads it must allow for
    /// null.
    /// </summary>
    public RacerInfo Racer { get; private set; }
    /// <summary>
    /// This is set before Load and never changed after, so a bake and every later paint see the
    /// same sprite.
    /// </summary>
    public BattleSprite Sprite { get; private set; }

    /// <summary>
    /// Whether <see cref="Species"/> is drawn in its shiny colouring.
    /// </summary>
    public bool Shiny { get; private set; }

    /// <summary>The stage picture's texel size, in px per cell.</summary>
    public const int StageTexel = 4;

    /// <summary>The border, in cells, kept around the design rectangle.</summary>
    public const int Margin = 2;

    /// <summary>The gallery's bake — a species and the skill, no racer.</summary>
    public static CutawayScene ForFilm(string skill, Species species)
    {
        // The lookup comes first, so a skill with no scene never loads a sprite.
        if (!Scenes.TryGetValue(skill, out var make)) return null;

        // The scene draws his sprite, so the sprite is loaded here, with the bake, so that Draw never has to
        // load it.
        var sprite = BattleSprite.Load(species.Id);
        // A species with no battle sprite gets no scene. Scenes draw Sprite without checking it,
        // so it must be non-null once a scene exists.
        if (sprite == null) return null;

        // The factory builds a fresh scene on every call, so two racers with the same skill never
        // share baked pictures or a Racer.
        var scene = make();
        scene.Sprite = sprite;
        scene.Species = species.Key;
        // Load runs only after Sprite and Species are set, because a scene's bake reads them.
        // Racer and Shiny stay at their defaults here, so a gallery bake always shows the plain
        // colouring and has no racer. A false from Load drops the whole scene and returns null,
        // the same as a move with no scene.
        return scene.Load() ? scene : null;
    }

    /// <summary>Named for the racer, in his own colour and his worn skin — at a glyph roll.</summary>
    public static CutawayScene For(RacerInfo racer, SignatureInfo skill)
    {
        // An unknown skill key returns null before any sprite load, so a skill with no scene costs
        // nothing at a glyph roll.
        if (!Scenes.TryGetValue(skill.Key, out var make)) return null;
        // The sprite is loaded with the entry's shiny flag and the worn skin, so the picture
        // matches the racer on the track. A null sprite ends the roll with no scene, and the
        // factory is never called. This way a scene that cannot draw is never built.
        var sprite = BattleSprite.Load(racer.Species.Id, racer.Entry.Shiny, SkinArt.Worn(racer));
        if (sprite == null) return null;
        var scene = make();
        scene.Racer = racer;
        scene.Sprite = sprite;
        scene.Species = racer.Species.Key;
        scene.Shiny = racer.Entry.Shiny;
        // Every property a bake may read is assigned before Load runs. Racer, Sprite, Species and
        // Shiny are all set first, so Load never sees a half-built scene. When the bake fails, the
        // cutaway plays nothing, just as it does for an unknown key.
        return scene.Load() ? scene : null;
    }

    /// <summary>
    /// Bakes the skill's own picture or pictures. A scene that needs several bakes makes all of them here and
    /// never again. By the time <see cref="Load"/> runs, <see cref="Species"/> and <see cref="Sprite"/> are
    /// already set. Returns false when the scene cannot be built.
    /// </summary>
    protected virtual bool Load() => true;

    /// <summary>
    /// The skill's beats through the cutaway.
    /// </summary>
    public abstract CutawayCue[] Cues { get; }

    /// <summary>The close's beat start.</summary>
    public const float CloseFrom = 0.07f;

    /// <summary>The stage's beat start, when the small vignette takes the foreground.</summary>
    public const float StageFrom = 1.05f;

    /// <summary>The card's beat, when the card slides in.</summary>
    public const float CardFrom = 1.75f;

    /// <summary>When the card starts to leave the screen.</summary>
    public const float ExitFrom = 2.95f;

    /// <summary>Bake the picture(s) into the overlay — each bake's design rectangle sized for
    /// <paramref name="cells"/>, in cell units (<see cref="LayoutAt"/> centres the design rectangle in them).</summary>
    public abstract void Bake(Vector2I cells);

    /// <summary>Draw the close's frame at <paramref name="t"/>.</summary>
    public abstract void PaintClose(CanvasItem c, float t);

    /// <summary>Draw the stage's frame at <paramref name="t"/>.</summary>
    public abstract void PaintStage(CanvasItem c, float t);

    /// <summary>The close picture's texel size, in px per cell.</summary>
    public virtual int CloseTexel => 8;

    /// <summary>
    /// The position the close's picture is drawn at <paramref name="t"/>, in texels off its anchor. It is
    /// zero for a still picture.
    /// </summary>
    public virtual Vector2I CloseView(float t) => Vector2I.Zero;

    /// <summary>
    /// The position the stage's picture is drawn at <paramref name="t"/>. It is still for most skills.
    /// </summary>
    public virtual Vector2I StageView(float t) => Vector2I.Zero;

    /// <summary>
    /// The flash strength over the close at <paramref name="t"/>, from 0 to 1. The default is no flash.
    /// </summary>
    public virtual float Flash(float t) => 0f;

    /// <summary>The card bake's offset at <paramref name="t"/> on screen <paramref name="screen"/>. It slides
    /// in from past the right edge after <see cref="CardFrom"/> and eases back off after <see cref="ExitFrom"/>,
    /// snapped to the stage grid.
    /// </summary>
    public virtual Vector2 CardShift(float t, Vector2 screen)
        => new(Snap(Mathf.Lerp(screen.X + 50f, 0f, SignatureArt.EaseOut((t - CardFrom) / 0.22f)) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0f);

    /// <summary>The edge colour of the friend's name along the bottom. A move can override it with its own
    /// colour.</summary>
    public virtual Godot.Color NameEdge => SignatureArt.Rgb(110, 30, 10);

    /// <summary>The design rectangle, 320x180.</summary>
    public static readonly Vector2I Layout = new(320, 180);

    /// <summary>The top-left cell of the design rectangle when it is centred in <paramref name="cells"/>,
    /// inset by <see cref="Margin"/>.</summary>
    public static Vector2I LayoutAt(Vector2I cells)
        => new(Margin + (cells.X - Layout.X) / 2, Margin + (cells.Y - Layout.Y) / 2);

    /// <summary>Converts stage cells to close cells, rounding up.</summary>
    protected Vector2I CloseCells(Vector2I cells)
        => new(Mathf.CeilToInt(cells.X * StageTexel / (float)CloseTexel), Mathf.CeilToInt(cells.Y * StageTexel / (float)CloseTexel));

    /// <summary>Snaps a pixel offset to the stage grid.</summary>
    protected static float Snap(float x) => Mathf.Round(x / StageTexel) * StageTexel;

    /// <summary>A brightness, halved when reduced effects are on.</summary>
    public static float Bright(float k) => SpeedFx.Reduced ? k * 0.5f : k;

    /// <summary>A shake in pixels, halved when reduced effects are on.</summary>
    public static int Jolt(int pixels) => SpeedFx.Reduced ? pixels / 2 : pixels;

    /// <summary>A plain 1:1 pen on <paramref name="c"/>.</summary>
    protected static PixelPen Pen(CanvasItem c) => new(c, 1f, Vector2.Zero, false, null, default(Rect2), null);

    /// <summary>
    /// Every scene, keyed by the move it plays. A key that is not here has no scene, so the cutaway that
    /// would have played it plays nothing.
    /// </summary>
    private static readonly Dictionary<string, System.Func<CutawayScene>> Scenes = new()
    {
        ["tail-flame"] = () => new TailFlameScene(),
        ["volt-tackle-dash"] = () => new VoltTackleDashScene(),
        ["phantom-slip"] = () => new PhantomSlipScene(),
        ["ferry-song"] = () => new FerrySongScene(),
        ["solar-beam-finish"] = () => new SolarBeamFinishScene(),
        ["big-wake-up"]       = () => new BigWakeUpScene(),
        ["ocean-circler"]     = () => new OceanCirclerScene(),
        ["aura-read"]         = () => new AuraReadScene(),
        ["leaf-blade-flurry"]  = () => new LeafBladeFlurryScene(),
        ["blaze-kick-overdrive"]      = () => new BlazeKickOverdriveScene(),
        ["mud-runner"]      = () => new MuddyWaterWakeScene(),
        ["sing"]            = () => new SingScene(),
        ["close-combat-flame"]   = () => new CloseCombatFlameScene(),
        ["dragon-rush-dive"]     = () => new DragonRushDiveScene(),
        ["water-shuriken"]            = () => new WaterShurikenScene(),
        ["legendary-extremespeed"]    = () => new LegendaryExtremeSpeedScene(),
        ["gale-rider"]       = () => new GaleRiderScene(),
        ["four-arm-heave"]     = () => new FourArmHeaveScene(),
        ["rollout"]              = () => new RolloutScene(),
        ["fire-whirl"]        = () => new FireWhirlScene(),
        ["teleport"]             = () => new TeleportScene(),
        ["three-bites"]          = () => new ThreeBitesScene(),
        ["aqua-jet-wake"]        = () => new AquaJetWakeScene(),
        ["brave-bird-dive"]      = () => new BraveBirdDiveScene(),
        ["bonemerang"]         = () => new BonemerangScene(),
        ["headache"]              = () => new HeadacheScene(),
        ["dreepy-darts"]          = () => new DreepyDartsScene(),
        ["sting-and-go"]     = () => new StingAndGoScene(),
        ["wildfire-gallop"]     = () => new WildfireGallopScene(),
        ["dragon-rage-surge"]    = () => new DragonRageSurgeScene(),
        ["streamlined-shell"]    = () => new StreamlinedShellScene(),
        ["afterimage"]    = () => new AfterimageScene(),
        ["aqua-ring"]     = () => new AquaRingScene(),
        ["tunneller"]     = () => new TunnellerScene(),
        ["stampede"]      = () => new StampedeScene(),
        ["pollen-trail"]  = () => new PollenTrailScene(),
        ["splash-of-destiny"] = () => new SplashOfDestinyScene(),
        ["guarded-lane"]  = () => new GuardedLaneScene(),
        ["explosion"]     = () => new ExplosionScene(),
        ["run-for-it"]    = () => new RunForItScene(),
        ["rain-proof-wings"]  = () => new RainProofWingsScene(),
        ["rain-proof-wings-butterfree"] = () => new RainProofWingsScene(),
        ["pin-missile-sprint"] = () => new PinMissileSprintScene(),
        ["fur-collar"]     = () => new FurCollarScene(),
        ["sky-ruler"]     = () => new SkyRulerScene(),
        ["whiskers"]      = () => new WhiskersScene(),
        ["never-lands"]         = () => new NeverLandsScene(),
        ["never-lands-fearow"]  = () => new NeverLandsScene(),
        ["rampage"]             = () => new RampageScene(),
        ["switch-wings"]   = () => new SwitchWingsScene(),
        ["vine-whip"]      = () => new VineWhipScene(),
        ["stinging-drift"] = () => new StingingDriftScene(),
        ["dust-storm"]    = () => new DustStormScene(),
        ["jet-spikes"] = () => new JetSpikesScene(),
        ["one-track-charge"] = () => new OneTrackChargeScene(),
        ["never-lets-up"] = () => new NeverLetsUpScene(),
        ["magnet-float"] = () => new MagnetFloatScene(),
        ["gas-bag"]       = () => new GasBagScene(),
        ["long-strides"] = () => new LongStridesScene(),
        ["never-gives-up"] = () => new NeverGivesUpScene(),
        ["pendulum"] = () => new PendulumScene(),
        ["stinky"]        = () => new StinkyScene(),
        ["emergency-rations"]  = () => new EmergencyRationsScene(),
        ["fireball-barrage"]      = () => new FireballBarrageScene(),
        ["vice-grip"]          = () => new ViceGripScene(),
        ["spore-cap"]     = () => new SporeCapScene(),
        ["whirlpool"]     = () => new WhirlpoolScene(),
        ["snap-away"]    = () => new SnapAwayScene(),
        ["sun-grown"]   = () => new SunGrownScene(),
        ["heavy-shell"]    = () => new HeavyShellScene(),
        // Dewgong's "Ice Swimmer - Dewgong" is the same scene as the base form's under its form
        // glyph — one CutawayScene serves both keys, no duplicate port.
        ["ice-swimmer"]            = () => new IceSwimmerScene(),
        ["ice-swimmer-dewgong"]     = () => new IceSwimmerScene(),
        ["upstream"]       = () => new UpstreamScene(),
        // Kingler's "Sideways - Kingler" is the same scene as the base form's under its form
        // glyph — one CutawayScene serves both keys, no duplicate port.
        ["sideways"]        = () => new SidewaysScene(),
        ["sideways-kingler"] = () => new SidewaysScene(),
        // "Three Hearts" is the same CutawayScene under a second key.
        ["tri-attack-break"] = () => new TriAttackBreakScene(),
        ["three-hearts"]      = () => new TriAttackBreakScene(),
        ["underground"]       = () => new UndergroundScene(),
        ["sickle-cut"]    = () => new SickleCutScene(),
        ["shiny-things"]       = () => new ShinyThingsScene(),
        ["doesnt-feel-pain"] = () => new DoesntFeelPainScene(),
        ["wont-back-down"]      = () => new WontBackDownScene(),
        ["invisible-wall"]     = () => new InvisibleWallScene(),
        ["ice-queen"]   = () => new IceQueenScene(),
        ["racing-pulse"]      = () => new RacingPulseScene(),
        ["vengeful-chase"]   = () => new VengefulChaseScene(),
        ["playing-hurt"]   = () => new PlayingHurtScene(),
        ["playing-hurt-ninetales"] = () => new PlayingHurtScene(),
        ["glitch"]      = () => new GlitchScene(),
        ["moonlit-skip"] = () => new MoonlitSkipScene(),
        ["long-tongue"] = () => new LongTongueScene(),
        ["transform"] = () => new TransformScene(),
        ["big-eyes"] = () => new BigEyesScene(),
        ["slippery-poliwag"]   = () => new SlipperyScene(),
        ["slippery"]      = () => new SlipperyScene(),
        ["healing-core"]  = () => new HealingCoreScene(),
    };
}
