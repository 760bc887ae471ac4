namespace TorsaTec.Game.Film;

using Godot;

/// <summary>
/// The second eye. A camera and the frame it sees that nothing else does: its own viewport beside the main view, switched off when the film is not
/// there to be watched.
/// </summary>
public sealed partial class FilmSplitView : CanvasLayer
{
    /// <summary>
    /// The port renders nothing until Frame asks it to, so a split view that is never shown costs
    /// no drawing.
    /// </summary>
    private readonly SubViewport _port = new()
    {
        OwnWorld3D = false,
        HandleInputLocally = false,
        TransparentBg = false,
        RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
    };

    /// <summary>
    /// Current makes this the camera of the port's own viewport, leaving the main view's camera
    /// alone.
    /// </summary>
    private readonly Camera3D _camera = new() { Current = true };
    private readonly TextureRect _show = new() { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
    private readonly ColorRect _rule = new() { Color = Colors.White, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };

    public Camera3D Camera => _camera;

    public override void _Ready()
    {
        // Layer 2 draws the right half and its dividing rule over whatever sits on the lower
        // canvas layers.
        Layer = 2;
        AddChild(_port);
        _port.AddChild(_camera);
        AddChild(_show);
        AddChild(_rule);

        // The rect shows the port's live texture, so it follows each render without being set
        // again.
        _show.Texture = _port.GetTexture();
    }

    /// Render the second eye and show it: half the window's width, the whole of its height, redrawn every frame while it is shown.
    public void Frame(Vector3 eye, Vector3 at, float lens, Camera3D main, Vector2 view)
    {
        var main_view = GetViewport();

        // Sharing the main view's world makes the second camera see the same scene, while its own
        // viewport carries the main view's antialiasing and debanding settings.
        _port.World3D = main_view.FindWorld3D();
        _port.Msaa3D = main_view.Msaa3D;
        _port.ScreenSpaceAA = main_view.ScreenSpaceAA;
        _port.UseDebanding = main_view.UseDebanding;

        // Half the width is rounded up, so on an odd width, say 1281, the right half is 641 wide.
        var size = new Vector2I(Mathf.CeilToInt(view.X / 2f), Mathf.CeilToInt(view.Y));
        if (_port.Size != size)
        {
            _port.Size = size;
        }

        _port.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;

        _camera.Near = main.Near;
        _camera.Far = main.Far * 3f;
        _camera.Fov = lens;
        // Layer 20 is always seen and layer 19 never seen by this eye, whatever the main camera's
        // mask says.
        _camera.CullMask = (main.CullMask | 1u << 19) & ~(1u << 18);
        _camera.GlobalPosition = eye;

        // LookAt cannot aim from a point at that same point, so a shot whose eye and target
        // coincide keeps the last facing.
        if (!eye.IsEqualApprox(at))
        {
            _camera.LookAt(at, Vector3.Up);
        }

        _show.Position = new(view.X - size.X, 0f);
        _show.Size = size;
        _show.Visible = true;

        // A 4-wide rule centred on the split: at 1280 wide it spans 638 to 642.
        _rule.Position = new(Mathf.Round(view.X / 2f) - 2f, 0f);
        _rule.Size = new(4f, view.Y);
        _rule.Visible = true;
    }

    public void Off()
    {
        // Already off, so the update mode is left as it is.
        if (!_show.Visible)
        {
            return;
        }

        _show.Visible = _rule.Visible = false;
        _port.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
    }
}
