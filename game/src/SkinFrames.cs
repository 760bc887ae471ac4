using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Draws one frame of a sheet through a shader look, off-screen: one <see cref="SubViewport"/> per (owner, frame),
/// each with its own copy of the look, rendered once each time it's asked for and freed when it goes unused.
/// </summary>
/// <remarks>
/// <see cref="Frame"/> answers <c>null</c> until the holder and the frame's port are in the tree; the caller
/// draws nothing meanwhile.
/// </remarks>
public partial class SkinFrames : Node
{
    /// <summary>
    /// Seconds a port may go unasked before _Process frees it.
    /// </summary>
    private const double Idle = 1.5;

    /// <summary>
    /// One holder for the whole game, made lazily on the first request.
    /// </summary>
    private static SkinFrames? _holder;

    private sealed record View(SubViewport Port, ShaderMaterial Material)
    {
        public double Used;
    }

    /// <summary>
    /// Keyed by owner and frame index, so owners never share a port even for the same sheet.
    /// </summary>
    private readonly Dictionary<(object owner, int frame), View> _views = [];

    private static double Now => Time.GetTicksMsec() / 1000.0;

    /// <summary>
    /// What to draw this frame — the frame's port texture with the look applied, or <c>null</c> until there is one.
    /// </summary>
    public static Texture2D? Frame(object owner, int frame, Texture2D sheet, Rect2 src, ShaderMaterial look, float time)
    {
        // The holder is rebuilt if it was freed, for example when the scene tree was torn down.
        if (_holder == null || !GodotObject.IsInstanceValid(_holder))
        {
            _holder = new SkinFrames { Name = "SkinFrames" };
            ((SceneTree)Engine.GetMainLoop()).Root.CallDeferred(Node.MethodName.AddChild, _holder);
            // AddChild is deferred, so the holder isn't in the tree until later; this request
            // draws nothing.
            return null;
        }
        if (!_holder.IsInsideTree()) return null;
        if (!_holder._views.TryGetValue((owner, frame), out var view))
        {
            // A port per frame, each with its own copy of the look.
            var material = (ShaderMaterial)look.Duplicate(false);
            var port = new SubViewport
            {
                Size = new((int)src.Size.X, (int)src.Size.Y),
                TransparentBg = true, Disable3D = true,
                CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,    // drawn once, when it's asked for
            };
            port.AddChild(new Sprite2D { Texture = sheet, RegionEnabled = true, RegionRect = src, Centered = false, Material = material });
            // Used is stamped on creation, so a port that never reaches the tree is still freed
            // after Idle.
            _holder._views[(owner, frame)] = new(port, material) { Used = Now };
            _holder.CallDeferred(Node.MethodName.AddChild, port);
            return null;
        }
        view.Used = Now;
        // The port is added deferred, so the first few asks after creation return null.
        if (!view.Port.IsInsideTree()) return null;
        SkinFx.Show(view.Material, sheet, src, time);
        // Set back to Once on every ask; an unasked port keeps its last render and isn't redrawn.
        view.Port.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;    // this frame, and not waiting its turn
        return view.Port.GetTexture();
    }

    public override void _Process(double delta)
    {
        // A drawable forgets a frame it hasn't drawn in a while — nothing else tells a port it's no longer wanted.
        var now = Now;
        // ToList copies the idle entries first, because removing from _views while enumerating it
        // would throw.
        foreach (var (key, view) in _views.Where(v => now - v.Value.Used > Idle).ToList())
        {
            view.Port.QueueFree();
            _views.Remove(key);
        }
    }
}
