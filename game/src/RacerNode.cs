/*
 * Holds one racer's drawing state: many timing constants and fields, a classifier that maps each
 * ability to a visual kind, the per-kind ability flare, and the setup that builds the racer's
 * child nodes. Setup runs first; it stores Info and builds the layers. LearnAbilities then reads
 * each racer's Info to store a kind. DrawAbility uses that kind to pick a branch and draws one
 * layer per call, back or front. Its timing comes from Step(_flare) and its placement from the
 * _headY, _footY and _motion fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// One racer on the course.
/// </summary>
public partial class RacerNode : Node2D
{
    private const float FamilySeconds = 1.1f;
    private const float TickSeconds = 0.5f;
    /// <summary>
    /// Set by LearnAbilities through KindOf. It chooses DrawAbility's branch and decides whether
    /// AbilityColor uses the ability's own look or the species type colour.
    /// </summary>
    private AbilityKind _abilityKind;
    /// <summary>
    /// When true, DrawAbility draws a short version. Own kinds stop once _flare reaches 0.5 and
    /// draw at half strength. Other kinds draw only one rising motif on the front layer.
    /// </summary>
    private bool _flareRepeat;

    /// <summary>Sprite size against its base, per side.</summary>
    public const float SpriteScale = 2f;
    /// <summary>How long the start flare shows.</summary>
    public const float FlareSeconds = 1.6f;

    public const float MoveSeconds = 1f;
    public const float MoveTravel = 0.45f;
    public const float HitSeconds = 0.5f;
    public const float StatSeconds = 1f;
    private const float StatusTop = 32f;

    public const float CalmSeconds = 0.3f;
    public const float KickSeconds = 0.6f;

    private const float TagMargin = 20f;
    private const float TagEase = 300f;
    private const int TagZ = 60;

    public const float RivalSignature = 0.75f;

    public const double GateSeconds = 3d;

    private const float SpellFade = 0.5f;
    private const float SpellRise = 1.4f;
    private const int SpellMotes = 6;

    /// <summary>This racer's data, set by Setup.</summary>
    public RacerInfo Info;
    /// <summary>Its colour, cycled through the palette by index.</summary>
    public Color Color;
    public bool Selected;
    public double Waited;
    public float Depth;

    private SpriteSet _sprites;
    private Sprite2D _sprite;
    private TrailLayer _speedLines;
    private TrailLayer _afterimages;
    private AuraLayer _aura;
    private FrontLayer _front;
    private FlareLayer _flareFront;
    private Label _tag;
    private float _tagLift;                 // continuous pixels above the racer's top
    private double _tagAt;                  // when this name tag crossed over
    private float _shadowDy;                // nameplate drop from height
    private RacerAction _action;
    private int _rank;
    private bool _ghost;

    /// <summary>
    /// Static, so one value is shared by every RacerNode instance.
    /// </summary>
    public static int Turn;

    public int? OwnTurn;
    public bool Back;
    private float _drift;
    private float _speed;
    private float _submerged = 1f;
    private float _headY;                   // tallest point
    private float _footY;                   // ankle placement
    private string _signature;
    private float _signatureAge;
    private bool _signatureStar;
    private string _spell;
    private float _spellAge;
    private float _spellLeft;
    private MoveUse _move;
    private float _moveAge;
    private string _hitType;
    private float _hitAge;
    private MoveInfo _hazard;
    private (double Seconds, string Type, Outcome Outcome, RacerNode Rival)? _shrug;
    private float _shrugAge;
    private RacerStatus _status;
    private float _statusAge;
    private bool? _statUp;
    private float _statAge;
    private float _calm;
    private (double Lane, double Seconds)? _glide;
    private float _wind;
    private float _gust;
    private string _power;
    private float _powerAge;
    private bool _tired;
    private bool _swimming;
    private float _hop;
    private float _hopHeight;
    private float _phase;
    private double _t;
    private SegmentLook _look;
    private bool _onAlt;
    private double _cheer;

    private const float RideEase = 0.3f;

    public const float DuelSeconds = 2.5f;
    private const float ClashBeat = 0.5f;
    private (double Age, RacerNode Other, Color Tint, bool Stand)? _duel;
    private float _duelAge;
    private DuelLayer _duelLayer;
    private ClashLayer _clashLayer;

    private const float PantSeconds = 4.5f;
    private const float SpotSeconds = 4f;
    private const float ConfettiSeconds = 2.4f;

    public bool Spent;
    /// <summary>A recorded run: it gets no shine or skin, and is haunted at Setup.</summary>
    public bool Ghost;
    private string _tagText;
    private Color? _tagFill;
    private Sprite2D _ghostLine;
    private const int GhostLineOver = 2;
    public const float ItemSeconds = 1.4f;
    public const float PopSeconds = 0.5f;
    private const float BerryEaten = 0.8f;
    private const float ItemIconTop = 44f;
    private string _item;
    private float _itemAge;
    private bool _balloon;
    private BalloonLayer _balloonLayer;
    /// <summary>
    /// Static, like the shock and emote textures below, so one texture is shared by every racer.
    /// </summary>
    private static ImageTexture _balloonTexture;
    private const float AngryAfter = 0.6f;
    private const float AngryMin = 1.2f;
    private const float ShockSeconds = 1.1f;
    private const float GapSeconds = 0.8f;
    private float _angryFade;
    private MarkLayer _markLayer;
    private static ImageTexture _shockTexture;
    private const float PassiveFade = 0.3f;
    private const float PassiveSize = 0.9f;
    private const float PassiveGap = 0.4f;
    private const float BounceSeconds = 0.5f;
    private const float OnsetSeconds = 0.6f;
    private const float OnsetGap = 3f;
    private PassiveLook _passive;
    private float _passiveFade;
    private bool _passiveOnset;
    private PixelCanvas _pxUnder;
    private PixelCanvas _pxBack;
    private PixelCanvas _pxBody;
    private PixelCanvas _pxFront;
    private PixelCanvas _pxOver;
    private OwnLayer _own;
    private FrontLayer _frontFx;
    private int _pixelLayers;
    private CanvasItem _fx;
    public const float PlanSeconds = 1.3f;
    private const float HopSeconds = 0.25f;
    private const float EmoteTop = 42f;
    private static ImageTexture _emoteTexture;
    public const float ShinyBeat = 1.2f;
    private const float SweepSeconds = 0.3f;
    private const float TwinkleSeconds = 0.4f;
    private const float BurstSeconds = 0.6f;
    private const int BurstStars = 8;
    private const int RareBurstStars = 12;
    private bool _rare;
    private ShineLayer _shine;
    private GlintLayer _glint;
    private BurstLayer _burst;
    private const float CastWaveSeconds = 0.35f;
    private const float CastHealSeconds = 1.4f;
    private const float BlastSeconds = 1.1f;
    private const float LobSeconds = 0.6f;
    private const float LobGap = 0.18f;
    private const float ThrownSize = 0.5f;
    public const float LookedStar = 0.6f;
    private const float BlinkSeconds = 0.25f;
    private const float DigSeconds = 0.45f;
    private const float SlashSeconds = 0.5f;
    private const float PuffSeconds = 0.4f;
    private const float GrabSeconds = 0.9f;
    private const float RaysSeconds = 1.2f;
    private const float BeamSeconds = 0.6f;
    private const float StackPop = 0.35f;
    private bool _castShowing;
    private SignatureCast _firing;
    private bool _sigDig;
    private SpriteSet _ownSprites;
    private SpriteSet _copy;
    public const float SkillFlareSeconds = 0.6f;
    public const float SkillTagSeconds = 1.5f;
    private const float HealSeconds = 1.3f;
    private const float WaveSeconds = 0.7f;
    private const float SkillBurstSeconds = 0.8f;
    private SkillLayer _skillLayer;
    private SkinFx _skinFx;
    private ShaderMaterial _skinMaterial;
    private SkinParticles _skinParticles;
    private SkinLayer _skinLayer;
    private double _skinAt;
    private int _skinFrame;
    private bool _skinStanding;
    private const float TrailSeconds = 0.55f;
    private const float MoteSeconds = 0.6f;
    private const float DraftBuild = 0.4f;
    private const float DraftFade = 0.3f;
    public const float StepRate = 12f;
    private Hazard _ground;
    private TrailLayer _kickLayer;
    private float _pace;
    private float _drive;
    private bool _running;
    private Vector2? _from;
    public RacerNode Draft;
    private RacerNode _lastDraft;
    private float _draftLevel;
    private const float GoUnder = 0.35f;
    private const float ComeBack = 0.4f;
    private const float RideHeight = 10f;
    private const float SpoutHeight = 22f;
    private const float SoarHeight = 44f;
    private const float BoundSeconds = 0.6f;
    private const float SurfLoop = 0.75f;
    private const float SpoutLoop = 0.5f;
    private const float DiveLoop = 1f;
    private const float MoundLoop = 0.5f;
    private const float WindLoop = 0.5f;
    private const float SplashSeconds = 0.6f;
    private const float DigBurstSeconds = 0.6f;
    private const float GustSeconds = 0.45f;
    private (double Start, double End, MoveInfo Move, Hazard Hazard)? _traverse;
    private float _traverseAge;
    private float _traverseLeft;
    private float _under;
    private float _ride;
    private Rect2 _fullRegion;
    private WakeLayer _wakeLayer;
    private DiveLayer _diveLayer;

    /// <summary>
    /// Classifies every racer in the list. A racer whose ability key has no entry in pack.Reactions
    /// is classified with an empty reaction list, so only its key and family can decide its kind.
    /// Info is read here, so each racer must already have it set, as Setup does.
    /// </summary>
    private static void LearnAbilities(ContentPack pack, IReadOnlyList<RacerNode> racers)
    {
        foreach (var racer in racers)
        {
            // GetValueOrDefault gives null for a missing key, and the ?? swaps in an empty array
            // so KindOf's Any calls always get a list.
            racer._abilityKind = KindOf(racer.Info.Ability,
                pack.Reactions.GetValueOrDefault(racer.Info.Ability.Key) ?? Array.Empty<ReactionInfo>());
        }
    }

    /// <summary>
    /// True for the five listed keys, or for any ability in the Comeback or Durability family.
    /// KindOf checks this first, so these abilities always get their own flare look.
    /// </summary>
    private static bool OwnLook(AbilityInfo ability)
    {
        return ability.Key is "blaze" or "overgrow" or "torrent" or "swarm" or "sturdy"
            || ability.Family is AbilityFamily.Comeback or AbilityFamily.Durability;
    }

    /// <summary>
    /// The tests are ordered and the first match wins. For example, a reaction with On = Overtaking
    /// and Effect = SpeedUp returns Pass, though it would also pass the later Rush test. An ability
    /// that matches nothing falls back to Focus.
    /// </summary>
    private static AbilityKind KindOf(AbilityInfo ability, IReadOnlyList<ReactionInfo> rx)
    {
        // Any returns false on an empty list, so with no reactions only the key and family tests
        // can match.
        bool Has(Func<ReactionInfo, bool> test) => rx.Any(test);

        if (OwnLook(ability))
        {
            return AbilityKind.Own;
        }
        // Checked before the reaction-driven kinds, so an Items-family ability stays Items
        // whatever its reactions are.
        if (ability.Family == AbilityFamily.Items
            || Has(r => r.Effect is ReactionEffect.Harvest or ReactionEffect.BerryEarly))
        {
            return AbilityKind.Items;
        }
        if (Has(r => (r.On is ReactionTrigger.Overtaking or ReactionTrigger.Overtaken)
            && r.Effect == ReactionEffect.SpeedUp))
        {
            return AbilityKind.Pass;
        }
        // Any Contact trigger or RivalStatus effect lands here, unless the ability has already
        // matched Own, Items or Pass.
        if (Has(r => r.On == ReactionTrigger.Contact
            || r.Effect is ReactionEffect.RivalStatus))
        {
            return AbilityKind.Contact;
        }
        if (ability.Family == AbilityFamily.Aura
            || Has(r => r.Effect == ReactionEffect.RivalsSlow))
        {
            return AbilityKind.Aura;
        }
        if (ability.Family is AbilityFamily.WeatherRider or AbilityFamily.WeatherSetter
            || Has(r => r.Effect is ReactionEffect.WeatherSpeed or ReactionEffect.SegmentSpeed))
        {
            return AbilityKind.Terrain;
        }
        // Every Heal or Cure reaction, timed or not, ends here once the earlier kinds have not
        // matched.
        if (Has(r => r.Effect is ReactionEffect.Heal or ReactionEffect.Cure
            || (r.Effect == ReactionEffect.Heal && r.Amount > 0 && r.Seconds == 0)))
        {
            return AbilityKind.Heal;
        }
        if (Has(r => r.Effect == ReactionEffect.StatusSpeed || r.On == ReactionTrigger.Stumble))
        {
            return AbilityKind.Pinch;
        }
        // Catches Rhythm and Momentum families, and SpeedUp reactions that Pass did not take
        // because their trigger was not an overtake.
        if (ability.Family is AbilityFamily.Rhythm or AbilityFamily.Momentum
            || Has(r => r.Effect == ReactionEffect.SpeedUp
                || (r.Effect == ReactionEffect.Heal && r.Seconds > 0)))
        {
            return AbilityKind.Rush;
        }
        if (Has(r => r.Effect is ReactionEffect.BoostMoves or ReactionEffect.NeverMiss
            or ReactionEffect.BypassGuard or ReactionEffect.IgnoreAbilities))
        {
            return AbilityKind.Power;
        }
        // The Immune clause counts only when Match is one of the five listed strings. Other Immune
        // reactions fall through to Guard.
        if (Has(r => r.Effect is ReactionEffect.Accuracy or ReactionEffect.Dodge
            || (r.Effect == ReactionEffect.Immune
                && r.Match is "intimidate" or "flinch" or "confusion" or "sleep" or "firedUp")))
        {
            return AbilityKind.Focus;
        }
        if (ability.Family == AbilityFamily.HazardImmunity
            || Has(r => r.Effect is ReactionEffect.Heal or ReactionEffect.Immune
                or ReactionEffect.Resist or ReactionEffect.Absorb))
        {
            return AbilityKind.Guard;
        }
        return AbilityKind.Focus;
    }

    /// <summary>
    /// The lower-cased enum name is the motif key; for example, AbilityKind.Terrain becomes
    /// "terrain".
    /// </summary>
    private static string KindMotif(AbilityKind kind)
    {
        return kind.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Own kinds take the first item of AbilityLook; every other kind uses the colour of the
    /// species' first type.
    /// </summary>
    private Color AbilityColor => _abilityKind != AbilityKind.Own
        ? TypeColor(Info.Species.Types[0])
        : AbilityLook(Info.Ability).Item1;

    /// <summary>
    /// Each call draws one layer: the front flag decides which motifs belong to this pass. A full
    /// effect therefore needs one call with front false and one with front true. Non-repeat effects
    /// end at t = 1.1 and repeat effects at t = 0.5.
    /// </summary>
    private void DrawAbility(CanvasItem canvas, bool front)
    {
        if (_abilityKind == AbilityKind.Own)
        {
            // For a repeat, the Own flare draws only while _flare < 0.5, and at strength 0.5
            // instead of 1.
            if (!_flareRepeat || _flare < 0.5f)
            {
                DrawFlare(canvas, front, AbilityLook(Info.Ability), _flare, _flareRepeat ? 0.5f : 1f, null);
            }
            return;
        }
        var motif = SignatureMotifs.For(KindMotif(_abilityKind));
        // A kind with no registered motif draws nothing.
        if (motif is null)
        {
            return;
        }
        var t = Step(_flare);
        var tint = TypeColor(Info.Species.Types[0]);
        // The height floor of 16 keeps size sane when head and foot are close. Size is half the
        // height, clamped to 14–34. For example, a height of 40 gives a size of 20, and a height
        // of 100 gives 34.
        var height = Mathf.Max(16f, _footY - _headY);
        var size = Mathf.Clamp(height * 0.5f, 14f, 34f);
        var middle = new Vector2(0f, _footY - height * 0.5f);
        // The head anchor sits 0.6 × size above the top. It is nudged 0.4 × size along the motion
        // direction, so motifs lead the racer slightly.
        var head = new Vector2(0f, _headY - size * 0.6f) + _motion * size * 0.4f;
        // Multiplying the index by 7 gives each racer a different seed, so the same motif varies
        // between racers.
        var seed = Info.Index * 7;
        if (_flareRepeat)
        {
            if (!front || t >= 0.5f)
            {
                return;
            }
            // Pop scale starts at 0.6 and reaches 1 at t = 0.1 (0.6 + 4 × 0.1). The alpha stays
            // full until t = 0.35, then falls to 0 at t = 0.5.
            var pop = t < 0.1f ? 0.6f + 4f * t : 1f;
            SignatureMotifs.Draw(canvas, motif, head + Vector2.Up * t * 12f, size * 0.42f * pop, 0f, seed, tint,
                Mathf.Min(1f, (0.5f - t) / 0.15f), true);
            return;
        }
        if (t >= 1.1f)
        {
            return;
        }
        // Alpha is 1 until t = 0.8, then falls linearly to 0 at 1.1; for example, t = 0.95 gives
        // 0.5.
        var alpha = Mathf.Min(1f, (1.1f - t) / 0.3f);
        // During the first half, the back pass draws a flattened ground ring at the feet that
        // grows from 0.6 to 1.7 × size. A wide dark stroke sits under a thin light one, and both
        // fade as q rises.
        if (!front && t < 0.5f)
        {
            var q = t / 0.5f;
            var ring = size * (0.6f + 1.1f * q);
            DrawEllipse(canvas, new Vector2(0f, _footY), ring, ring * 0.38f,
                new Color(tint.Darkened(0.65f), 0.6f * (1f - q)), 5f, 0f, Mathf.Tau);
            DrawEllipse(canvas, new Vector2(0f, _footY), ring, ring * 0.38f,
                new Color(tint.Lightened(0.45f), 1f - q), 3f, 0f, Mathf.Tau);
        }
        var half = size * 0.5f;
        var motion = _motion;
        switch (_abilityKind)
        {
            case AbilityKind.Rush:
                if (!front)
                {
                    return;
                }
                // Five motifs start 0.12 apart and each lasts 0.55 of t. The last one runs from
                // 0.48 to 1.03. They stream backward against motion, and i % 3 − 1 spreads them
                // vertically as −1, 0, 1, −1, 0.
                for (var i = 0; i < 5; i++)
                {
                    var q = (t - i * 0.12f) / 0.55f;
                    if (q < 0f || q > 1f)
                    {
                        continue;
                    }
                    var at = new Vector2(0f, _headY + height * 0.25f) + Vector2.Up * (i % 3 - 1) * size * 0.4f
                        - motion * (size * 0.4f + q * size * 2.2f);
                    SignatureMotifs.Draw(canvas, motif, at, half * 1.2f * (1f - 0.3f * q), motion.Angle(), i, tint,
                        alpha * (1f - q * q), true);
                }
                return;
            case AbilityKind.Pass:
                if (!front)
                {
                    return;
                }
                // Motif 0 rises from above the head starting at t = 0. Motifs 1 and 2 start at t =
                // 0.15, at ±0.9 × size to the sides. All three rise 1.2 × size over 0.8 of t, grow
                // in the first fifth and fade over the last third.
                for (var i = 0; i < 3; i++)
                {
                    var q = (t - (i == 0 ? 0f : 0.15f)) / 0.8f;
                    if (q < 0f || q > 1f)
                    {
                        continue;
                    }
                    var from = i == 0
                        ? head
                        : new Vector2((i == 1 ? 1 : -1) * size * 0.9f, _headY + height * 0.2f);
                    var at = from + Vector2.Up * q * size * 1.2f;
                    SignatureMotifs.Draw(canvas, motif, at, half * (i == 0 ? 1.2f : 0.7f) * Mathf.Min(1f, q * 5f), 0f, i,
                        tint, alpha * Mathf.Min(1f, (1f - q) * 3f), true);
                }
                return;
            case AbilityKind.Heal:
            case AbilityKind.Focus:
            case AbilityKind.Pinch:
            case AbilityKind.Items:
            {
                // A single motif stretches over 1.1 of t. When there are several, each lasts 0.8
                // and starts 0.15 after the previous one.
                var count = _abilityKind switch
                {
                    AbilityKind.Heal => 4,
                    AbilityKind.Focus => 3,
                    _ => 1,
                };
                for (var i = 0; i < count; i++)
                {
                    var q = (t - i * 0.15f) / (count == 1 ? 1.1f : 0.8f);
                    if (q < 0f || q > 1f)
                    {
                        continue;
                    }
                    Vector2 at;
                    var scale = half;
                    var angle = 0f;
                    switch (_abilityKind)
                    {
                        case AbilityKind.Heal:
                            // Even indices draw on the front pass and odd ones on the back pass.
                            // They alternate right and left, each a bit farther out, and climb
                            // from the feet by height + 8 over their life.
                            if ((i % 2 == 0) != front)
                            {
                                continue;
                            }
                            at = new Vector2((i % 2 == 0 ? 1 : -1) * size * (0.9f + 0.1f * i),
                                _footY - 4f - q * (height + 8f));
                            break;
                        case AbilityKind.Focus:
                            if (!front)
                            {
                                continue;
                            }
                            // The three motifs sit at offsets −1, 0 and 1 across the head, with
                            // the outer two 0.25 × size lower. Their scale follows sin(πq),
                            // swelling then shrinking to zero while turning up to 1.5 radians.
                            at = head + new Vector2((i - 1) * size * 0.7f, Mathf.Abs(i - 1) * size * 0.25f);
                            scale = half * Mathf.Sin(Mathf.Pi * q);
                            angle = q * 1.5f;
                            break;
                        default:
                            if (!front)
                            {
                                continue;
                            }
                            // Pinch and Items share this branch. The single motif makes two hops
                            // above the head, since |sin(2πq)| peaks twice, and reaches full size
                            // within the first sixth of its life.
                            at = head + Vector2.Up * Mathf.Abs(Mathf.Sin(q * Mathf.Pi * 2f)) * size * 0.5f;
                            scale = half * 1.4f * Mathf.Min(1f, q * 6f);
                            break;
                    }
                    SignatureMotifs.Draw(canvas, motif, at, scale, angle, i, tint,
                        alpha * Mathf.Min(1f, (1f - q) * 3f), true);
                }
                return;
            }
            case AbilityKind.Terrain:
                for (var i = 0; i < 3; i++)
                {
                    // Three motifs are spaced a third of a turn apart and spin 5 radians per unit
                    // of t. Those with a positive sine sit lower on the ellipse and draw on the
                    // front pass; the rest draw behind, so they circle through the racer.
                    var turn = t * 5f + i * Mathf.Tau / 3f;
                    if ((Mathf.Sin(turn) > 0f) != front)
                    {
                        continue;
                    }
                    var at = new Vector2(Mathf.Cos(turn) * size * 1.3f,
                        _footY - height * (0.3f + 0.2f * i) + Mathf.Sin(turn) * size * 0.35f);
                    SignatureMotifs.Draw(canvas, motif, at, half * 1.2f, Mathf.Cos(turn) > 0f ? 0.3f : -0.3f, i + seed,
                        tint.Lightened(0.5f), alpha, true);
                }
                return;
            case AbilityKind.Contact:
                for (var i = 0; i < 5; i++)
                {
                    // Five directions 72° apart start straight up. Those pointing down by more
                    // than 0.2 draw in front and the rest draw behind. Over the first 0.15 of t,
                    // spread pushes them out from 0.8 to 1.3 × size.
                    var dir = Vector2.Right.Rotated(i * Mathf.Tau / 5f - Mathf.Pi / 2f);
                    if ((dir.Y > 0.2f) != front)
                    {
                        continue;
                    }
                    var spread = Mathf.Min(1f, t / 0.15f);
                    SignatureMotifs.Draw(canvas, motif, middle + dir * size * (0.8f + 0.5f * spread), half * 0.75f,
                        dir.Angle(), i, tint, alpha, true);
                }
                return;
            case AbilityKind.Aura:
                if (!front)
                {
                    return;
                }
                // Two centred motifs, the second starting 0.25 later, grow from 0.7 to 1.9 × size
                // while fading. These are the only calls in the method that pass false as the last
                // argument.
                for (var i = 0; i < 2; i++)
                {
                    var q = (t - i * 0.25f) / 0.7f;
                    if (q < 0f || q > 1f)
                    {
                        continue;
                    }
                    SignatureMotifs.Draw(canvas, motif, middle, size * (0.7f + 1.2f * q), 0f, i, tint,
                        alpha * (1f - q), false);
                }
                return;
            case AbilityKind.Guard:
                if (!front)
                {
                    return;
                }
                // One motif sits ahead of the body along motion and reaches full size by t = 0.12.
                SignatureMotifs.Draw(canvas, motif, middle + motion * size * 0.5f,
                    half * 1.1f * Mathf.Min(1f, t / 0.12f), 0f, seed, tint, alpha, true);
                return;
            case AbilityKind.Power:
            {
                if (!front)
                {
                    return;
                }
                // The scale overshoots from 0 to 1.3 by t = 0.12, then settles back to 1.0 by t =
                // 0.27. The motif turns slowly, at t × 0.5 radians.
                var punch = t < 0.12f
                    ? t / 0.12f * 1.3f
                    : 1.3f - 0.3f * Mathf.Min(1f, (t - 0.12f) / 0.15f);
                SignatureMotifs.Draw(canvas, motif, middle + motion * size * 0.9f + Vector2.Up * size * 0.2f,
                    half * punch, t * 0.5f, seed, tint, alpha, true);
                return;
            }
            default:
                return;
        }
    }

    /// <summary>
    /// Readable by anyone, but only this class can set it.
    /// </summary>
    public float Lane { get; private set; }

    /// <summary>
    /// True while a hop or phase is still running, or while the racer is digging.
    /// </summary>
    public bool Passing => _hop > 0f || _phase > 0f || Digging;

    public Sprite2D Body => _sprite;

    internal int Facing => _facing;

    /// <summary>
    /// Pairs the current heading with the drift amount.
    /// </summary>
    internal (Vector2, float) Way => (_heading, _drift);

    private bool Flier => Info.Species.Route == RouteType.Air;

    /// <summary>
    /// Ghost is read here, so it must be set before Setup runs. Later children draw over earlier
    /// siblings that share a z. The speed lines and afterimages use absolute z 9, the flare layer
    /// uses z 20 and the name tag uses absolute z 60. Every racer gets AddSpeed and then Pixelate,
    /// in that order, after any shine, skin or haunting.
    /// </summary>
    public void Setup(RacerInfo info)
    {
        Info = info;
        // The index wraps around the palette. With a palette of 8 colours, for example, index 9
        // gets colour 1.
        Color = Palette[info.Index % Palette.Length];
        _sprites = SpriteSet.For(info);
        // The ?. skips sprite sets that have no Hop or Sleep entry.
        _sprites["Hop"]?.Extent(0);
        _sprites["Sleep"]?.Extent(0);
        _speedLines = new TrailLayer { Racer = this, ZAsRelative = false, ZIndex = 9 };
        AddChild(_speedLines);
        _afterimages = new TrailLayer { Racer = this, Afterimages = true, ZAsRelative = false, ZIndex = 9 };
        AddChild(_afterimages);
        _aura = new AuraLayer { Racer = this };
        AddChild(_aura);
        // Nearest filtering keeps the doubled pixel art sharp. With Centered off, the texture's
        // top-left corner sits at the node's origin.
        _sprite = new Sprite2D
        {
            Scale = new Vector2(SpriteScale, SpriteScale),
            TextureFilter = TextureFilterEnum.Nearest,
            Centered = false,
        };
        AddChild(_sprite);
        _front = new FrontLayer { Racer = this };
        AddChild(_front);
        _flareFront = new FlareLayer { Racer = this, ZIndex = 20 };
        AddChild(_flareFront);
        // Starts hidden. Its absolute z of 60 is not added to any parent z, which keeps it above
        // the other racer layers set up here.
        _tag = new Label
        {
            Text = GameText.Name(info.Species),
            Visible = false,
            ZAsRelative = false,
            ZIndex = TagZ,
        };
        _tag.AddThemeFontSizeOverride("font_size", 14);
        _tag.AddThemeColorOverride("font_color", Colors.White);
        _tag.AddThemeColorOverride("font_outline_color", Colors.Black);
        _tag.AddThemeConstantOverride("outline_size", 4);
        AddChild(_tag);
        // A shiny racer gets the shine only when it is not a ghost.
        if (info.Entry.Shiny && !Ghost)
        {
            AddShine();
        }
        if (!Ghost)
        {
            AddSkin();
        }
        AddSpeed();
        if (Ghost)
        {
            Haunt();
        }
        Pixelate();
    }
}
