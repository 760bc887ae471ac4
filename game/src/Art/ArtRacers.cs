/*
 * Gives each racer's 2D Sprite2D a standing 3D quad that, seen from the camera, covers the sprite
 * exactly on screen. Place creates bodies as needed and records each sprite, its ground point and
 * the camera; _Process does nothing until Place has set a camera. Each frame, shown bodies are
 * sorted into canvas draw order and each is set a little nearer than those drawn before it, so 3D
 * depth keeps the 2D layering. Texture, region, flip and tint are sent to a body's shader only
 * when they change. Up to eight visible racers' feet go to every palette material.
 */
using System.Collections.Generic;
using Godot;
using Environment = Godot.Environment;

namespace TorsaTec.Game.Art;

/// <summary>Sprite icons, replanted as standing Art bodies.</summary>
public sealed partial class ArtRacers : Node3D
{
    /// <summary>
    /// Per-racer state. Visible mirrors Node.Visible so the node is only set on change. The
    /// nullable fields hold the values last sent to the shader and start null, so a body's first
    /// shown frame sends all four.
    /// </summary>
    private sealed class Body
    {
        public MeshInstance3D Node;
        public ShaderMaterial Material;
        public Sprite2D Sprite;
        public Vector3 Feet;
        public bool Shown, Visible;
        public float Depth;
        public int Z;
        public Texture2D Texture;
        public Vector4? Region;
        public Vector2? Flip;
        public Color? Tint;
    }

    private const float Ahead = 0.05f; // each body stands this much nearer than those drawn before it
    private const float Gap = 0.05f;
    private const int CopyZ = -4096; // backdrop, drawn first
    private const float PushReach = 0.9f; // reach of a racer's push on the course's materials
    /// <summary>
    /// Length of _push and the cap on racers reported to the course materials; extra racers are
    /// left out.
    /// </summary>
    private const int Pushes = 8;

    /// <summary>
    /// CenterOffset makes the unit quad span 0..1 from its origin, so Stand's basis maps vertex (x,
    /// y) to origin + x·across + y·up, from the sprite's bottom-left corner.
    /// </summary>
    private static readonly QuadMesh Quad = new()
    {
        Size = Vector2.One,
        CenterOffset = new Vector3(0.5f, 0.5f, 0)
    };

    private static Shader _bodyShader;
    /// <summary>
    /// One shared 2D material given to every sprite whose body shows; Hide removes it only while it
    /// is still this one.
    /// </summary>
    private static ShaderMaterial _onScreen;
    private static readonly StringName SpriteParam = "sprite",
        RegionParam = "region",
        FlipParam = "flip",
        ModulateParam = "modulate",
        PushPos = "push_pos",
        PushCount = "push_count";

    public static bool On => ArtCourse.On;

    /// <summary>The keeper of a race's bodies: found under the stage, or replanted there if
    /// a scene change has freed it — so the art outlives the page it was made on.</summary>
    public static ArtRacers Of(Node3D stage)
    {
        // ProcessPriority int.MaxValue / 2 makes this node's _Process run after nodes with lower
        // priority, such as the default 0.
        if (stage.GetNodeOrNull<ArtRacers>("ArtRacers") is { } found) return found;
        ArtRacers racers = new() { Name = "ArtRacers", ProcessPriority = int.MaxValue / 2 };
        stage.AddChild(racers);
        return racers;
    }

    private readonly List<Body> _bodies = [], _order = [];
    private readonly Vector4[] _push = new Vector4[Pushes];
    private Camera3D _camera;
    private BackBufferCopy _copy;

    /// <summary>Gives racer <paramref name="i"/>'s sprite a standing body, seen from
    /// <paramref name="camera"/>. <paramref name="feet"/> is where it meets the ground.</summary>
    public void Place(int i, Sprite2D sprite, Vector3 feet, bool visible, Camera3D camera)
    {
        // Bodies grow to cover index i, so skipped indices get bodies too; with no sprite they
        // stay hidden.
        while (_bodies.Count <= i)
        {
            ShaderMaterial material = new() { Shader = _bodyShader ??= GD.Load<Shader>("res://shaders/art_racer.gdshader") };
            // Tonemap settings are copied once, when the material is made, so later environment
            // changes do not reach existing bodies.
            Environment environment = camera.GetWorld3D().Environment;
            if (environment != null)
            {
                material.SetShaderParameter("filmic", environment.TonemapMode == Environment.ToneMapper.Filmic);
                material.SetShaderParameter("exposure", environment.TonemapExposure);
                material.SetShaderParameter("white", environment.TonemapWhite);
                material.SetShaderParameter("contrast", environment.AdjustmentEnabled ? environment.AdjustmentContrast : 1);
                material.SetShaderParameter("saturation", environment.AdjustmentEnabled ? environment.AdjustmentSaturation : 1);
            }
            MeshInstance3D node = new() { Name = $"Body{_bodies.Count}", Mesh = Quad, MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
            AddChild(node);
            _bodies.Add(new Body { Node = node, Material = material });
        }
        Body body = _bodies[i];
        body.Sprite = sprite;
        body.Feet = feet;
        // A sprite with no texture is not shown, since Stand and the region math read the
        // texture's size.
        body.Shown = visible && sprite.Texture != null;
        _camera = camera;
    }

    public override void _Process(double delta)
    {
        if (_camera == null) return;
        Vector3 eye = _camera.GlobalPosition;
        _order.Clear();
        // Sprites that have been freed are kept out of Hide, since touching them there would
        // fail; only their bodies' nodes are hidden.
        foreach (Body b in _bodies)
            if (b.Shown && b.Sprite != null && GodotObject.IsInstanceValid(b.Sprite)) _order.Add(b);
            else if (b.Sprite != null && GodotObject.IsInstanceValid(b.Sprite)) Hide(b);
            else if (b.Visible) b.Node.Visible = b.Visible = false;
        // Z is worked out once per body here, so the sort's comparer does not walk the parents on
        // every comparison.
        foreach (Body b in _order) b.Z = Z(b.Sprite);
        _order.Sort(DrawnBefore);

        // front is the nearest depth so far. With flat distances 10, 8, 12 in draw order, depths
        // come out 9.95, 7.95 and 7.90, so the third still stands nearest. The floor of 1 lets
        // bodies close to the eye share a depth.
        float front = float.MaxValue;
        foreach (Body b in _order) // in draw order: each racer stands nearer than those drawn before it
        {
            Vector2 flat = new(eye.X - b.Feet.X, eye.Z - b.Feet.Z);
            float dist = flat.Length() - Ahead;
            b.Depth = Mathf.Max(Mathf.Min(dist, front - Ahead), 1);
            front = Mathf.Min(front, b.Depth);

            Material behind = b.Sprite.Material;
            // Depth and front are already updated, so a body hidden here still pushes later ones
            // nearer. A sprite with a material of its own keeps it and gets no body.
            if ((behind != null && behind != _onScreen) || !Stand(b, _camera, eye)) { Hide(b); continue; }
            _onScreen ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/art_racer_2d.gdshader") };
            if (behind != _onScreen) b.Sprite.Material = _onScreen;
            if (!b.Visible) b.Node.Visible = b.Visible = true;
            CopyUnder(b.Sprite);

            Texture2D tex = b.Sprite.Texture;
            Vector2 size = tex.GetSize();
            Rect2 rect = b.Sprite.RegionEnabled ? b.Sprite.RegionRect : new Rect2(Vector2.Zero, size);
            // Region in 0..1 texture units: a 64×32 texture with region (32, 0, 32, 32) gives
            // (0.5, 0, 0.5, 1).
            Vector4 region = new(rect.Position.X / size.X, rect.Position.Y / size.Y,
                rect.Size.X / size.X, rect.Size.Y / size.Y);
            Vector2 flip = new(b.Sprite.FlipH ? 1 : 0, b.Sprite.FlipV ? 1 : 0);
            Color tint = Tint(b.Sprite);
            if (tex != b.Texture) b.Material.SetShaderParameter(SpriteParam, tex);
            if (region != b.Region) b.Material.SetShaderParameter(RegionParam, region);
            if (flip != b.Flip) b.Material.SetShaderParameter(FlipParam, flip);
            if (tint != b.Tint) b.Material.SetShaderParameter(ModulateParam, tint);
            b.Texture = tex; b.Region = region; b.Flip = flip; b.Tint = tint;
        }

        int n = 0;
        // Counts back from the end of the draw order, so the racers drawn last are reported first.
        for (int i = _order.Count - 1; i >= 0 && n < Pushes; i--) // last drawn go first
            if (_order[i].Visible)
                _push[n++] = new Vector4(_order[i].Feet.X, _order[i].Feet.Y, _order[i].Feet.Z, PushReach);
        // Unused slots are zeroed so positions from an earlier frame do not linger past
        // push_count.
        for (int i = n; i < Pushes; i++) _push[i] = Vector4.Zero;
        using Variant v = Variant.CreateFrom(_push);
        foreach (ShaderMaterial material in ArtMaterials.Palette)
        {
            material.SetShaderParameter(PushPos, v);
            material.SetShaderParameter(PushCount, n);
        }
    }

    private static void Hide(Body b)
    {
        if (b.Visible) b.Node.Visible = b.Visible = false;
        if (b.Sprite.Material == _onScreen) b.Sprite.Material = null;
    }

    /// <summary>
    /// Ascending summed Z; ties go by scene-tree order, with the node later in the tree drawn
    /// later. Only a body compared with itself gives 0.
    /// </summary>
    private static int DrawnBefore(Body a, Body b)
    {
        int order = a.Z.CompareTo(b.Z);
        return order != 0 ? order : a.Sprite.IsGreaterThan(b.Sprite) ? 1 : b.Sprite.IsGreaterThan(a.Sprite) ? -1 : 0;
    }

    /// <summary>
    /// Walks up while each item's Z is relative. The first absolute item's ZIndex is still added,
    /// and the walk stops there. A relative sprite at 2 under an absolute parent at 5 gives 7.
    /// </summary>
    private static int Z(CanvasItem item)
    {
        int z = 0;
        while (item != null) { z += item.ZIndex; item = item.ZAsRelative ? item.GetParent() as CanvasItem : null; }
        return z;
    }

    /// <summary>Casts the camera's rays through the icon's bottom-left, bottom-right and
    /// top-left corners onto an upright plane facing the camera at the body's depth, so
    /// the body covers the icon exactly on screen.</summary>
    private static bool Stand(Body b, Camera3D camera, Vector3 eye)
    {
        Sprite2D sprite = b.Sprite;
        // A centered 32×32 sprite with zero offset has its top-left corner at (-16, -16) in its
        // own space.
        Vector2 size = sprite.RegionEnabled ? sprite.RegionRect.Size : sprite.Texture.GetSize();
        Vector2 corner = sprite.Offset - (sprite.Centered ? size / 2 : Vector2.Zero);
        Transform2D screen = sprite.GetGlobalTransformWithCanvas();
        Vector3 toward = eye - b.Feet;
        toward.Y = 0;
        // With the eye straight above the feet there is no facing direction, so the body is
        // hidden.
        if (toward.LengthSquared() < 1e-6f) return false;
        toward = toward.Normalized();
        // The upright plane, the body's depth away from the eye.
        Vector3 plane = new Vector3(eye.X, b.Feet.Y, eye.Z) - toward * b.Depth;
        bool ok = true;
        Vector3 Back(Vector2 local)
        {
            // The sprite-local point goes through the canvas transform to screen pixels before the
            // ray is cast from there.
            Vector2 at = screen * local;
            Vector3 origin = camera.ProjectRayOrigin(at), normal = camera.ProjectRayNormal(at);
            float along = normal.Dot(toward);
            // A ray parallel to the plane never meets it, so the whole stand fails.
            if (Mathf.Abs(along) < 1e-4f) { ok = false; return origin; }
            return origin + normal * ((plane - origin).Dot(toward) / along);
        }
        // 2D y points down, so corner plus the full height is the bottom-left corner.
        Vector3 origin3 = Back(corner + new Vector2(0, size.Y)); // feet
        Vector3 across = Back(corner + size) - origin3; // 2D right
        Vector3 up = Back(corner) - origin3; // 2D up
        if (!ok) return false;
        // The small third column points at the camera and keeps the basis from being singular; the
        // flat quad has no depth to scale.
        b.Node.GlobalTransform = new Transform3D(new Basis(across, up, toward * .01f), origin3);
        return true;
    }

    /// <summary>
    /// Multiplies the sprite's SelfModulate by the Modulate of the sprite and of each CanvasItem
    /// ancestor, stopping at the first parent that is not a CanvasItem.
    /// </summary>
    private static Color Tint(Sprite2D sprite)
    {
        Color color = sprite.SelfModulate;
        Node n = sprite;
        while (n is CanvasItem item) { color *= item.Modulate; n = n.GetParent(); }
        return color;
    }

    /// <summary>
    /// Puts one viewport BackBufferCopy under the sprite's topmost CanvasItem. It uses absolute Z
    /// -4096, so it comes before the other items.
    /// </summary>
    private void CopyUnder(Sprite2D sprite)
    {
        if (_copy != null && GodotObject.IsInstanceValid(_copy)) return;
        Node under = sprite;
        while (under.GetParent() is CanvasItem parent) under = parent;
        _copy = new BackBufferCopy { Name = "ArtRacersCopy", CopyMode = BackBufferCopy.CopyModeEnum.Viewport,
            ZIndex = CopyZ, ZAsRelative = false };
        // The add is deferred, so the copy appears on a later frame. _copy is set at once, so no
        // second copy is queued meanwhile.
        under.CallDeferred(Node.MethodName.AddChild, _copy);
    }
}
