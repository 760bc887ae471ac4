using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

public partial class CareerPostcard
{
    /// <summary>One career's line on the back: its number, the racer and the date, and the Bond it
    /// took this one from and to, in gold where it grew.</summary>
    Control CareerRow(AlbumCareer c)
    {
        var row = CareerSetupScreen.HBox(8);
        row.AddChild(Ink($"#{c.Career}", CareerTheme.Data, 14, CareerPostcardLook.Muted));
        var who = Ink(GameText.SpeciesName(Pack, c.Racer).ToUpperInvariant(), CareerTheme.Label, 14);
        who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        who.ClipText = true;
        row.AddChild(who);
        row.AddChild(Ink(c.Date, CareerTheme.LabelSemi, 13, CareerPostcardLook.Muted));
        row.AddChild(Ink($"{c.From} → {c.To}", CareerTheme.Data, 14, c.Grew ? CareerPostcardLook.Gold : CareerPostcardLook.Muted));
        return row;
    }
}
