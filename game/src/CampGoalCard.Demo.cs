using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>The poses the goal demo (--demo-goal) stages on the card for a recording: the favourite
/// line held at a rank, shown falling, the room left before the goal, and the goal met.</summary>
public partial class CampGoalCard
{
    bool _decline;

    /// <summary>A held favourite line shown as a fall, in the bad colour.</summary>
    public bool DeclinePose
    {
        get => _decline;
        set
        {
            _decline = value;
            _favourite.AddThemeColorOverride("font_color", value ? CareerTheme.BadText : CareerTheme.Ink);
        }
    }

    /// <summary>Holds the favourite line at the given rank, in place of the check's.</summary>
    public void ForcePose(int favourite)
    {
        if (Check is { } c) _favourite.Text = Favourite(c with { Favourite = favourite }).ToUpperInvariant();
    }

    /// <summary>Lets a held pose go: the card shows its own check again.</summary>
    public void ClearPose()
    {
        DeclinePose = false;
        if (Check is { } c) Show(c, _stamina);
    }

    /// <summary>Shows the racer's form: the flags row as the check gives it.</summary>
    public void ShowForm() => Flags();

    /// <summary>Marks the room left before the goal (the turns-away line) until the timer ends.</summary>
    public void ShowRoom(SceneTreeTimer until)
    {
        _line.AddThemeColorOverride("font_color", CareerTheme.AccentText);
        until.Timeout += () => { if (IsInstanceValid(_line)) _line.AddThemeColorOverride("font_color", CareerTheme.Muted); };
    }

    /// <summary>Shows the goal met: the card on the fresh check, with the all-clear flag alone.</summary>
    public void ShowSuccess(GoalCheck check)
    {
        if (check != null) Show(check, _stamina);
        foreach (var child in _flags.GetChildren()) { _flags.RemoveChild(child); child.QueueFree(); }
        _flags.AddChild(Flag(GameText.Get("camp.goal.flag.none"), CareerTheme.Good));
    }
}
