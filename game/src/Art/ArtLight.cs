using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art.Dressing;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Imaging;
using TorsaTec.Art.Materials;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game.Art;

/// <summary>
/// Keeps the painted shaders and the world lighting speaking one language. Reads the
/// scene's own sun and ambient each frame — so when world lighting tints the whole
/// scene, the surfaces answer to it — and publishes it as a global shader
/// uniform. Holds the kit's one camera matrix too: the watercolour fade wants the
/// true view direction, and this node travels under the rotating rig.
/// </summary>
public sealed partial class ArtLight : Node3D {
    public static readonly Vector3 SunDay = Linear(new Color("#ffeecc"), 0.72f);
    public static readonly Vector3 AirDay = Linear(new Color("#9eadd1"), 0.38f);
    public static readonly Vector3 SkyDay = Linear(new Color("#b9dcf6"), 1.00f);

    /// <summary>The scene's own lamps, handed to the palette materials nearest the
    /// camera first.</summary>
    public IReadOnlyList<Lamp> Lamps { get; init; } = System.Array.Empty<Lamp>();

    /// <summary>
    /// NaN never equals itself, so the first frame that finds a sun and environment always
    /// publishes, even if the light matches the zero-initialised air and sky.
    /// </summary>
    private Vector3 _lastSun = new Vector3(float.NaN, 0f, 0f);

    private DirectionalLight3D? _sun;
    private Vector3 _lastAir, _lastSky;

    /// <summary>
    /// The shader-side lamp arrays are this long; flashes take at most eight slots, so static lamps
    /// always keep at least eight.
    /// </summary>
    private const int MaxLamps = 16;
    /// <summary>
    /// Lamps farther than this from the camera are skipped; distances are compared squared, so the
    /// cut is at 4900.
    /// </summary>
    private const float LampReach = 70f;
    private Vector4[] _lampPos = null!;
    private Vector4[] _lampCol = null!;

    /// <summary>
    /// The priority is halved rather than maximal, which leaves room above it for nodes that must
    /// run later still.
    /// </summary>
    public override void _Ready() {
        // All surfaces must see one moment — this runs late in the frame, so it reads
        // the sun and air after everything else has moved them.
        ProcessPriority = int.MaxValue / 2;
    }

    public override void _Process(double delta) {
        Camera3D? cam = GetViewport().GetCamera3D();
        if (cam is not null) ArtMaterials.View(cam);

        // The nearest lamps change as the camera moves, so they are followed every frame.
        LightLamps();

        // The sun sits beside this node's parent — hunt the directional light there.
        if (_sun is null) {
            // The parent's parent's children are searched, and the last directional light found
            // wins if there are several.
            foreach (Node n in GetParent().GetParent().GetChildren()) {
                if (n is DirectionalLight3D d) _sun = d;
            }
        }
        // Without a sun or an environment nothing is published, and the global uniforms keep
        // whatever they last held, at first the day defaults.
        if (_sun is null || GetWorld3D()?.Environment is not { } env) return;

        Vector3 sun = Linear(_sun.LightColor, _sun.LightEnergy);
        Vector3 air = Linear(env.AmbientLightColor, env.AmbientLightEnergy);
        Vector3 sky = Linear(env.BackgroundColor, 1f);
        // The uniforms are set only when one of the three values changes, which saves three
        // rendering-server calls on a steady frame.
        if (sun == _lastSun && air == _lastAir && sky == _lastSky) return;
        (_lastSun, _lastAir, _lastSky) = (sun, air, sky);

        // Linear on both sides — the art kit reasons in linear.
        RenderingServer.GlobalShaderParameterSet("art_sun", sun);
        RenderingServer.GlobalShaderParameterSet("art_air", air);
        RenderingServer.GlobalShaderParameterSet("art_sky", sky);
    }

    /// <summary>Short-lived lights — position, reach and colour — that take the front
    /// lamp slots, at most eight of them.</summary>
    public static readonly List<(Vector3 Pos, float Reach, Color Col)> Flashes = [];

    /// <summary>The static lamps lit last time, so an unchanged set is not republished.</summary>
    private readonly List<int> _lit = [];

    private void LightLamps() {
        // A frame that just showed flashes must still run once more, so the emptied slots are
        // cleared from the materials.
        if (Lamps.Count == 0 && Flashes.Count == 0 && _flashesShown == 0) return;
        var cam = GetViewport().GetCamera3D();
        if (cam is null) return;
        // Lamp positions are warped once and cached along with their reach in w; lamps added to
        // the list afterwards are never seen.
        _lampPos ??= Lamps.Select(l => { var p = Hd2dCurve.Warp(new Vector3(l.At.X, l.At.Y, l.At.Z)); return new Vector4(p.X, p.Y, p.Z, l.Reach); }).ToArray();
        // Colour strings carry no leading hash, so one is added. Flicker rides in alpha.
        _lampCol ??= Lamps.Select(l => { var c = new Color("#" + l.Colour); return new Vector4(c.R, c.G, c.B, l.Flicker); }).ToArray();

        // The nearest within reach of the camera, leaving room for the flashes.
        Vector3 eye = cam.GlobalPosition;
        // The nearest lamps are chosen by distance, then put back in index order so the comparison
        // with the previous set ignores order.
        var near = Enumerable.Range(0, _lampPos.Length)
            .Select(i => (i, d: eye.DistanceSquaredTo(new Vector3(_lampPos[i].X, _lampPos[i].Y, _lampPos[i].Z))))
            .Where(p => p.d < LampReach * LampReach)
            .OrderBy(p => p.d).Take(MaxLamps - Math.Min(Flashes.Count, 8)).Select(p => p.i).OrderBy(i => i).ToList();
        // While flashes are live, or have just gone out, the pool is republished
        // every frame — not only when the static set changes.
        if (near.SequenceEqual(_lit) && Flashes.Count == 0 && _flashesShown == 0) return;
        // This point is reached when the static set changed or flashes are live, so everything is
        // rebuilt from fresh zeroed arrays.
        _lit.Clear(); _lit.AddRange(near);
        var pos = new Vector4[MaxLamps];
        var col = new Vector4[MaxLamps];
        // The flashes take the front slots; the statics fill what is left. Unused
        // slots stay zeroed, so lost lights darken.
        int n = 0;
        // Flashes past the eighth are dropped for this frame. Their alpha is zero, so they do not
        // flicker.
        foreach (var (fp, fl, fc) in Flashes) {
            if (n >= 8) break;
            pos[n] = new Vector4(fp.X, fp.Y, fp.Z, fl);
            col[n] = new Vector4(fc.R, fc.G, fc.B, 0f);
            n++;
        }
        _flashesShown = n;
        foreach (int i in near) {
            if (n == MaxLamps) break;
            pos[n] = _lampPos[i]; col[n] = _lampCol[i]; n++;
        }
        // Every palette material reads the same pool. The alpha carries the flicker.
        foreach (var m in ArtMaterials.Palette) {
            m.SetShaderParameter("lamp_pos", pos);
            m.SetShaderParameter("lamp_col", col);
            m.SetShaderParameter("lamp_count", n);
        }
    }

    /// <summary>
    /// The number of flash slots filled last time, which keeps republishing going for one frame
    /// after the flashes end.
    /// </summary>
    private int _flashesShown;
    private static Vector3 Linear(Color c, float energy) =>
        c.SrgbToLinear() is { R: var r, G: var g, B: var b } && true ? new Vector3(r, g, b) * energy : Vector3.Zero;
}
