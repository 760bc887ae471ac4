using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>A racer drawn onto the track, animated between sampled frames and doing its skill and held items.</summary>
public partial class RacerNode : Node2D
{
    /// <summary>The ring of bursting stars around the racer's shield point.</summary>
    private partial class BurstLayer : Node2D
    {
        public override void _Draw()
        {
            RacerNode racer = Racer;
            var (seconds, casting) = racer.Glint;
            // A negative time means no burst is running.
            if (seconds < 0 || !racer._sprite.Visible)
            {
                return;
            }

            var (at, along, across) = racer.Shield;
            // Drawing at double scale and halving each star's position snaps the twinkles to the
            // two-pixel grid the sprites use.
            DrawSetTransform(Vector2.Zero, 0, new(2, 2));
            int stars = racer._rare ? RareBurstStars : 8;
            for (int star = 0; star < stars; star++)
            {
                // Odd stars start 0.08 s after even ones and each lives 0.6 s; at 0.3 s an even
                // star is at wane 0.5 and an odd one at about 0.37.
                float wane = (seconds - (star % 2) * 0.08f) / 0.6f;
                if (wane < 0 || wane >= 1)
                {
                    continue;
                }

                // The stars spread outward as they wane; alternate casts turn the ring half a step.
                float angle = ((star + casting % 2 * 0.5f) * Godot.Mathf.Tau / stars) - Godot.Mathf.Pi / 2;
                Vector2 at_star = at + new Vector2(Godot.Mathf.Cos(angle) * along, Godot.Mathf.Sin(angle) * across)
                    * (0.5f + 0.9f * Godot.Mathf.Sqrt(wane));
                DrawTwinkle(this, (Vector2I)(at_star / 2).Round(), TwinkleReach(star % 2 == 0 ? 4 : 3, wane),
                    racer._rare ? Prism[star % Prism.Length] : null);
            }

            // Reset the transform so later draws on this layer are not doubled.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
    }

    /// <summary>A signature skill as cast on the track, and how long its look stays on the field.</summary>
    public sealed class SignatureCast(double at, int tick, SignatureInfo skill, SignatureLooks.Look look, bool full, int use = 1)
    {
        public readonly double At = at;
        public readonly int Tick = tick;
        public readonly SignatureInfo Skill = skill;
        public readonly SignatureLooks.Look Look = look;
        public readonly bool Full = full;
        public readonly int Use = use;
        public bool Rows;
        public double Back = -1;
        public bool Landed = true;
        /// <summary>When the grab lands. -1 when none.</summary>
        public double Grab = -1;
        public float GrabLanes;
        public string Item;
        public double Until = -1;
        public double BurstEnd = -1;
        public readonly List<(RacerNode Victim, bool Visible)> Targets = [];

        public RacerNode Rival;

        public Vector2? From;

        public Vector2? To;

        /// <summary>Each charge pulse: when it went off and its glow.</summary>
        public readonly List<(double From, float Glow)> Charge = [];

        /// <summary>When each stack went on.</summary>
        public readonly List<double> Stacks = [];

        /// <summary>Whether the throw puts more than one ball in the air.</summary>
        public bool Lobs => Skill.Throw is { Count: > 1 };

        /// <summary>How many balls the throw puts in the air, at least one.</summary>
        public int Thrown => Math.Max(1, Skill.Throw?.Count ?? 1);

        /// <summary>When throw <paramref name="k"/> leaves the hand and how long it takes to land: a single throw goes at once,
        /// lobbed ones leave a gap apart.</summary>
        public (float Leaves, float Ground) Throw(int k)
        {
            if (!Lobs)
            {
                // A single throw leaves 0.1 s in and takes 0.35 s to land; lobbed ones take 0.6 s
                // each.
                return (0.1f, 0.35f);
            }

            // Ball k leaves k lob gaps after the first, so the first goes at once.
            return (k * LobGap, 0.6f);
        }

        /// <summary>Out and back: how long the throw is gone before it's back in the hand, until the skill ends when no return is set.</summary>
        public float Returns => (float)((Back >= 0 ? Back : At + Skill.Seconds) - At);

        /// <summary>How many stacks are on by a moment.</summary>
        public int StacksAt(double t) => Stacks.Count(s => s <= t);

        /// <summary>How early the cast shows, in seconds from when it began: zero or less.</summary>
        public float Begins
        {
            get
            {
                float first = 0.0f;
                if (Look.Is("blink"))
                {
                    first = -0.25f;
                }

                if (Look.Is("jump") && Look.MotifName == "dig")
                {
                    first = -0.45f;
                }

                // Taking the minimum means only an earlier grab, charge or stack pulls the start
                // forward; a later one never pushes it past zero.
                if (Grab >= 0)
                {
                    first = Godot.Mathf.Min(first, (float)(Grab - At));
                }

                if (Charge.Count > 0)
                {
                    first = Godot.Mathf.Min(first, (float)(Charge[0].From - At));
                }

                if (Stacks.Count > 0)
                {
                    first = Godot.Mathf.Min(first, (float)(Stacks[0] - At));
                }

                return first;
            }
        }

        /// <summary>How long the cast stays on the field after it began.</summary>
        public float Lasts
        {
            get
            {
                float last = 0f;
                if (Look.Is("blink"))
                {
                    last = TrailSeconds;
                }

                if (Look.Is("jump"))
                {
                    last = Godot.Mathf.Max(last, Look.MotifName == "dig" ? 0.95f : 0.5f);
                }

                if (Look.Is("copy") && Rival != null)
                {
                    // A copy stays 0.4 s past the moment held in Until.
                    last = Godot.Mathf.Max(last, (float)(Until - At) + 0.4f);
                }

                if (Look.Is("hold"))
                {
                    last = Godot.Mathf.Max(last, Skill.Seconds + 0.3f);
                }

                if (Look.Is("grab"))
                {
                    // With no grab set, the look lasts 0.9 s from the cast itself.
                    last = Godot.Mathf.Max(last, (float)((Grab >= 0 ? Grab : At) - At) + 0.9f);
                }

                if (Look.Is("weather"))
                {
                    last = Godot.Mathf.Max(last, 1.2f);
                }

                if (Charge.Count > 0)
                {
                    last = Godot.Mathf.Max(last, 0.6f);
                }

                if (Stacks.Count > 0 && BurstEnd > At)
                {
                    // Stacks keep the look up until the burst ends, but only when that end falls
                    // after the cast.
                    last = Godot.Mathf.Max(last, (float)(BurstEnd - At));
                }

                // Heal sets 1.4 s outright, replacing anything above, though later checks can
                // still raise it.
                if (Look.Is("heal"))
                {
                    last = 1.4f;
                }
                if (Look.Is("explosion"))
                {
                    last = Godot.Mathf.Max(last, 1.1f);
                }
                if (Skill.Throw != null)
                {
                    // The last ball thrown lands latest, so it sets the length; with three lobbed
                    // balls that is 2 × LobGap + 0.6 + 0.35 seconds.
                    var (leaves, ground) = Throw(Thrown - 1);
                    // A returning throw stays until it is back in the hand, plus 0.3 s.
                    last = Godot.Mathf.Max(last, Look.Motif.Returns ? Returns + 0.3f : leaves + ground + 0.35f);
                }
                if (Look.Is("area") && !Rows)
                {
                    last = Godot.Mathf.Max(last, (float)Skill.Seconds);
                }
                return last;
            }
        }
    }

    /// <summary>Above the sprites, so the skill effects sit over the racer rather than under.</summary>
    private partial class SkillLayer : Node2D
    {
        public RacerNode Racer;

        public override void _Draw() => Racer.DrawSkills(this);
    }

    /// <summary>Over the body: the skin's particles.</summary>
    private partial class SkinLayer : Node2D
    {
        public RacerNode Racer;

        public override void _Draw()
        {
            RacerNode racer = Racer;
            Sprite2D sprite = racer._sprite;
            if (racer._skinParticles == null || !sprite.Visible)
            {
                return;
            }

            // Matching the sprite's offset and scale lets the particles be drawn in the sprite's
            // own pixel coordinates.
            DrawSetTransform(sprite.Position + (sprite.Offset * sprite.Scale), 0, sprite.Scale);
            racer._skinParticles.Draw((x, y, color) => DrawRect(new Rect2(x, y, 1, 1), color));
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
    }

    /// <summary>Under the body: the racer's wake for the way it crosses the track.</summary>
    private partial class WakeLayer : Node2D
    {
        public RacerNode Racer;

        public override void _Draw()
        {
            RacerNode racer = Racer;
            // Any other way of crossing draws no wake.
            switch (racer.TraverseKey)
            {
                case "surf": racer.DrawWave(this); break;
                case "waterfall": racer.DrawSpout(this); break;
                case "fly": racer.DrawSoar(this); break;
                case "bounce": racer.DrawBounds(this); break;
            }
        }
    }

    /// <summary>Under the body: the racer's dark shape beneath the water while it dives.</summary>
    private partial class DiveLayer : Node2D
    {
        public RacerNode Racer;
        public readonly DiveSurface Surface = new();

        public override void _Ready()
        {
            Material = new ShaderMaterial { Shader = AuraLayer.Flat };
            TextureFilter = TextureFilterEnum.Nearest;
            // Surface shares this layer's racer, so Racer must be set before the layer enters the
            // tree.
            Surface.Racer = Racer;
            AddChild(Surface);
        }

        public override void _Draw()
        {
            RacerNode racer = Racer;
            // Nothing shows until the racer is at least partly under the water.
            if (racer.TraverseKey != "dive" || racer._sprite.Texture == null || racer._under <= 0)
            {
                return;
            }

            // Each racer's index shifts its clock by 0.37 s, so divers in the same race do not bob
            // in step.
            float time = (float)racer._t + (racer.Info.Index * 0.37f);
            // The shape sits 1.2 body heights plus 6 pixels below, rising and falling 2 pixels.
            float bob = (racer._sprites.BodyHeight * 2 * 0.6f) + 6 + (2 * Godot.Mathf.Sin(time * 3));
            Rect2 rect = racer._fullRegion;
            DrawSetTransform(new Vector2(Godot.Mathf.Round(2 * Godot.Mathf.Sin(time * 2.3f)), bob), 0, new Vector2(2, 1.2f));
            // The shadow fades with how deep the racer is, in a single dark blue tint.
            DrawTextureRectRegion(racer._sprite.Texture, new Rect2(racer._sprite.Offset, rect.Size), rect,
                new Color(new Color("0c1c48"), WaveSeconds * racer._under));
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
    }

    /// <summary>Above the body: the wake where the racer passes through the water.</summary>
    private partial class DiveSurface : Node2D
    {
        public RacerNode Racer;

        public override void _Draw()
        {
            RacerNode racer = Racer;
            if (racer.TraverseKey != "dive")
            {
                return;
            }

            string fx = "Pfx_Dive_Wake_" + racer.TraverseSize;
            // The wake shows only once the racer is more than halfway under.
            if (racer._under > 0.5f)
            {
                PmdFx.Draw(this, fx, racer.Loop(fx, 1), Vector2.Zero, Colors.White, 1, racer.FacesLeft, false, 2f, float.PositiveInfinity);
            }

            // The splash is drawn on every dive frame, whether or not the wake is shown.
            racer.DrawSplash(this);
        }
    }
}
