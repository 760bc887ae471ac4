using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>The title's behind: one course still at a time, cycled with a slow ease
/// between shots. Behind everything, one layer below the painted backdrop;
/// <see cref="First"/> sets what's showing first.</summary>
public partial class TitleStill : CanvasLayer
{
    /// <summary>The nine shipped course keys, one image each.</summary>
    public static readonly string[] Courses =
        { "route-1-mile", "viridian-forest-mile", "cycling-road-medium",
          "seafoam-islands-medium", "cinnabar-volcano-mile", "lavender-tower-mile",
          "power-plant-mile", "nugget-bridge-sprint", "victory-road-long" };

    public string CourseKey { get; private set; } = "";

    /// <summary>What's showing when the title appears, or null for any; a key that is not
    /// one of <see cref="Courses"/> also means any.</summary>
    public string First;

    /// <summary>Fires on each new shot, for the scene beneath to keep itself in step
    /// with this one.</summary>
    public event Action Changed;

    const double Hold = 20d, Fade = 1.5d;
    const float Drift = 0.06f;  // over the whole hold: a few percent, felt not seen
    readonly TextureRect[] _rects = new TextureRect[2];
    readonly Random _rng = new();
    int _front, _next;
    double _shown;

    public override void _Ready()
    {
        // Layer -1 draws this below the default canvas layer at 0, keeping it behind the menu.
        Layer = -1;
        int i = First == null ? -1 : Array.IndexOf(Courses, First);
        // When no valid First is given, a random course is shown first.
        _next = i >= 0 ? i : _rng.Next(Courses.Length);
        for (int k = 0; k < 2; k++)
        {
            var r = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                                      StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                                      TextureFilter = CanvasItem.TextureFilterEnum.Linear,
                                      MouseFilter = Control.MouseFilterEnum.Ignore };
            r.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // Godot sizes on its next layout pass, after AddChild; pin the pivot to the
            // settled size so it drifts in place.
            r.Resized += () => r.PivotOffset = r.Size / 2f;
            AddChild(r);
            _rects[k] = r;
        }
        // ShowNext flips _front before it draws, so starting at 1 makes the opening shot land on
        // rect 0.
        _front = 1;
        // A zero fade puts the first shot up fully opaque at once, with no fade-in.
        ShowNext(0);
    }

    public override void _Process(double delta)
    {
        _shown += delta;
        if (_shown >= Hold) ShowNext(Fade);
    }

    void ShowNext(double fade)
    {
        _shown = 0;
        CourseKey = Courses[_next];
        // Adding 1 plus a value from 0 to Length - 2 never comes back to the same index, so no
        // course shows twice in a row.
        _next = (_next + 1 + _rng.Next(Courses.Length - 1)) % Courses.Length;
        _front = 1 - _front;
        var r = _rects[_front];
        r.Texture = GD.Load<Texture2D>("res://content/title/" + CourseKey + ".jpg");
        // Moving the new rect to the last child draws it on top, so it fades in over the old shot.
        MoveChild(r, -1);
        r.Modulate = new Color(1f, 1f, 1f, fade > 0 ? 0f : 1f);
        r.Scale = Vector2.One;
        var t = r.CreateTween().SetParallel(true);
        if (fade > 0) t.TweenProperty(r, "modulate:a", 1f, fade);
        // The zoom runs past the hold by the fade time, so the old shot keeps moving while it is
        // covered.
        t.TweenProperty(r, "scale", Vector2.One * (1f + Drift), Hold + Fade);
        Changed?.Invoke();
    }
}
