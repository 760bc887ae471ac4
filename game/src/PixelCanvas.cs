using Godot;
using System.Linq;

namespace TorsaTec.Game;

/// <summary>
/// The battle's pixel pass for art painted with the canvas API rather than on the grid: the
/// layers render into a target whose texel is twice the window's design pixel, and that
/// target is drawn back blocky with nearest filtering.
/// </summary>
public partial class PixelCanvas : Node2D
{
    /// <summary>
    /// The texel: twice the window's design pixel, so the canvas renders at half the
    /// window's resolution.
    /// </summary>
    public const float Texel = 2f;

    /// <summary>
    /// Animation steps per second for the canvas's own motion, applied through
    /// <see cref="Step"/>.
    /// </summary>
    public const float StepRate = 12f;

    /// <summary>
    /// Snaps a point down to this canvas's grid, measured from <paramref name="corner"/> in
    /// steps of <paramref name="texel"/>, and returns the centre of that texel.
    /// </summary>
    public static Vector2 Snap(Vector2 at, Vector2 corner, float texel = Texel)
    {
        var snap = new Vector2(texel, texel);
        // Floor keeps points left of or above the corner on their own texel rather than rounding
        // toward the corner; adding half a texel puts a texel-wide stroke centred on the cell.
        // With texel 2 and corner zero, (3.9, -0.1) becomes (3, -1).
        return ((at - corner) / texel).Floor() * texel + corner + snap / 2f;
    }

    /// <summary>Draws a texel-wide line between the snapped ends; <paramref name="thick"/> adds
    /// a second line one texel above, and <paramref name="shade"/>, where given, one texel
    /// below in that colour.</summary>
    public static void Line(CanvasItem canvas, Vector2 from, Vector2 to, Color color, Color? shade = null,
        bool thick = false, Vector2 corner = default, float texel = Texel)
    {
        var a = Snap(from, corner, texel);
        var b = Snap(to, corner, texel);
        var side = new Vector2(0, texel);

        // The extra line sits one texel above, at a minus side, so the stroke thickens upward and
        // the shade line below stays clear of it.
        if (thick)
            canvas.DrawLine(a - side, b - side, color, texel, false);
        canvas.DrawLine(a, b, color, texel, false);
        if (shade is {} low)
            canvas.DrawLine(a + side, b + side, low, texel, false);
    }

    /// <summary>The shader the render target blits with, loaded once and shared.</summary>
    private static Shader _shader;

    /// <summary>One material for every target, created on first use.</summary>
    private static ShaderMaterial _material;

    /// <summary>The default rect the effects paint over, in world position and size.</summary>
    public static readonly Rect2 Near = new(-320, -320, 640, 448);

    /// <summary>The rect the target is sized for, in world position and size.</summary>
    private readonly Rect2 _reach;

    /// <summary>The render target's texel, captured at construction.</summary>
    private readonly float _texel;

    /// <summary>The render target's own size in texels: <see cref="_reach"/> over the
    /// texel, ceiled to whole texels because the target's size is an integer.</summary>
    private readonly Vector2I _size;

    /// <summary>The blocky readback: shows the target's texture scaled back up by the
    /// texel with nearest filtering.</summary>
    private readonly Sprite2D _show;

    /// <summary>Where the layers stand: scaled down by the texel so they keep their own
    /// coordinates inside the target.</summary>
    private readonly Node2D _root;

    /// <summary>The render target of its own, when no sheet is above the canvas; null
    /// otherwise.</summary>
    private SubViewport _view;

    /// <summary>The sheet the layers are drawn into, when one is above the canvas; null
    /// otherwise.</summary>
    private PixelSheet _sheet;

    /// <summary>The region the canvas holds within the sheet.</summary>
    private Rect2I _patch;

    /// <summary>The clipping cell between the sheet and the root, sized to the patch.</summary>
    private Control _cell;

    /// <summary>
    /// The canvas for one host: joined under <paramref name="owner"/> at <paramref name="z"/>,
    /// absolute or relative by <paramref name="relative"/>. Returns null when the pass is off.
    /// </summary>
    /// <param name="index">Where in the host's children to stand, or negative to stay
    /// appended last.</param>
    /// <param name="reach"><see cref="_reach"/>: null for <see cref="Near"/>.</param>
    public static PixelCanvas Make(Node owner, int z, bool relative, int index = -1, Rect2? reach = null,
        float texel = Texel)
    {
        // Callers get null when the pass is off, so they must leave their layers in place and skip
        // Take.
        if (!On) return null;
        var pass = new PixelCanvas(reach ?? Near, texel) { ZIndex = z, ZAsRelative = relative };
        owner.AddChild(pass);
        // A negative index leaves the canvas appended last, where AddChild put it.
        if (index >= 0)
            owner.MoveChild(pass, index);
        return pass;
    }

    /// <summary>Moves the given layers under the canvas's root, resetting each one's z to
    /// relative zero; null layers and ones already there are skipped.</summary>
    public void Take(params Node2D[] layers)
    {
        foreach (var layer in layers)
        {
            if (layer == null || layer.GetParent() == _root)
                continue;
            // A layer has to leave its old parent before AddChild accepts it; one with no parent
            // is added straight away.
            layer.GetParent()?.RemoveChild(layer);
            // Z is reset so a layer's old absolute z doesn't lift it out of the order the canvas's
            // own z sets.
            layer.ZIndex = 0;
            layer.ZAsRelative = true;
            _root.AddChild(layer);
        }
    }

    public PixelCanvas() : this(Near, Texel) { }

    private PixelCanvas(Rect2 reach, float texel)
    {
        _reach = reach;
        _texel = texel;
        // Ceiling rounds any partial texel up so the target still covers the whole reach: a 640 by
        // 448 reach at texel 2 gives 320 by 224, and a width of 641 gives 321.
        _size = (Vector2I)(reach.Size / texel).Ceil();
        // World points in, the target's own texels out; the blit scales back up.
        _root = new Node2D { Scale = Vector2.One / texel };
        var show = new Sprite2D { Centered = false, Scale = new Vector2(texel, texel),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        // One shared material for every blit.
        _material ??= new ShaderMaterial { Shader = _shader ??= GD.Load<Shader>("res://shaders/pixel_fx.gdshader") };
        show.Material = _material;
        _show = show;
        AddChild(_show);
        Align(Vector2.Zero);
    }

    /// <summary>Lines the target's texels up with <paramref name="corner"/>: the reach's corner,
    /// snapped to that grid, is where the layers render from and the blit stands.</summary>
    public void Align(Vector2 corner)
    {
        var at = ((_reach.Position - corner) / _texel).Floor() * _texel + corner;
        _root.Position = -at / _texel;
        _show.Position = at;
    }

    /// <summary>
    /// Settles the target on entering the tree, gives it back when the canvas is deleted,
    /// and keeps the clipping cell's visibility in step with the canvas.
    /// </summary>
    public override void _Notification(int what)
    {
        // The root has no parent only before the first settle, so re-entering the tree after a
        // removal keeps the existing viewport or patch rather than taking a second one.
        if (what == (int)NotificationEnterTree && _root.GetParent() == null)
            Settle();
        else if (what == (int)NotificationPredelete)
            Leave();
        else if (what == NotificationVisibilityChanged && _cell != null)
            _cell.Visible = IsVisibleInTree();
    }

    /// <summary>
    /// Where the target stands when the canvas is on stage: with no sheet above, the layers
    /// render into a viewport of their own; under a sheet, they draw into a patch of it
    /// through a clipping cell, and the blit shows only that region.
    /// </summary>
    private void Settle()
    {
        _sheet = PixelSheet.Above(this);
        if (_sheet == null)
        {
            _view = new SubViewport
            {
                Size = _size,
                TransparentBg = true,
                Disable3D = true,
                // Renders while the canvas's parent is visible.
                RenderTargetUpdateMode = SubViewport.UpdateMode.WhenParentVisible,
                CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest,
            };
            _view.AddChild(_root);
            AddChild(_view);
            // Moving the viewport to index zero puts it ahead of the sprite among the canvas's
            // children.
            MoveChild(_view, 0);
            // The sprite shows the viewport's texture; the two are linked only here, so the
            // texture is unset until the canvas first enters the tree.
            _show.Texture = _view.GetTexture();
            return;
        }
        // The patch is taken from the sheet once per settle and handed back in Leave, which must
        // run for the sheet to get its region back.
        _patch = _sheet.Take(_size);
        _cell = new Control { Position = _patch.Position, Size = _patch.Size, ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Ignore, Visible = IsVisibleInTree() };
        _cell.AddChild(_root);
        _sheet.AddChild(_cell);
        _show.Texture = _sheet.GetTexture();
        _show.RegionEnabled = true;
        // Without a region, the sprite would show the whole sheet, including every other canvas's
        // patch.
        _show.RegionRect = new Rect2(_patch.Position, _patch.Size);
    }

    /// <summary>
    /// Frees the clipping cell and gives the patch back to its sheet.
    /// </summary>
    private void Leave()
    {
        // The sheet may already have freed the cell along with itself, so each object is checked
        // before it is touched.
        if (_cell != null && GodotObject.IsInstanceValid(_cell)) _cell.Free();
        if (_sheet != null && GodotObject.IsInstanceValid(_sheet)) _sheet.Give(_patch);
        _cell = null;
        _sheet = null;
    }

    /// <summary>Whether the pass runs at all: --no-pixel-fx (or NO_PIXEL_FX=1) turns it
    /// off.</summary>
    public static readonly bool On = !OS.GetCmdlineUserArgs().Contains("--no-pixel-fx") && OS.GetEnvironment("NO_PIXEL_FX") != "1";

    /// <summary>Holds an age to whole steps at <see cref="StepRate"/>; with the pass off, or
    /// at or before zero, the age passes through unchanged.</summary>
    public static float Step(float age) => !On || age <= 0f ? age : Mathf.Floor(age * StepRate) / StepRate;
}
