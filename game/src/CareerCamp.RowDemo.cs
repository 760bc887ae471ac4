using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>The row demo's next step, after a wait.</summary>
    void RowNext(List<string> steps, int i, double wait) => DemoAfter(wait, () => RowStep(steps, i + 1));

    /// <summary>A wait step: holds until the camp has settled and its row takes input again.</summary>
    void RowWait(List<string> steps, int i)
    {
        if (_busy || !RowLive) { DemoAfter(0.5, () => RowWait(steps, i)); return; }
        _demoWaiting = false;
        RowNext(steps, i, 0.3);
    }

    /// <summary>A hover step has arrived: a beat for the hover to show, then on.</summary>
    void RowHovered(List<string> steps, int i) => RowNext(steps, i, 0.6);

    /// <summary>A tap step has arrived: the click there, then on.</summary>
    void RowTapAt(List<string> steps, int i, Vector2 at)
    {
        ClickAt(at);
        RowNext(steps, i, 0.8);
    }

    /// <summary>The row demo ran out of steps: the camp is let go.</summary>
    void RowDemoDone()
    {
        _demoHold = false;
        GD.Print("Row demo: done");
    }

    /// <summary>Where a facility spot stands once in place; the training view is opened for it first.</summary>
    Vector2 SpotPoint(CampRowSpot spot)
    {
        if (!_trainView) ShowTrainView(true, false);
        return spot.GetGlobalRect().GetCenter() + (spot.Home - spot.Position);
    }

    /// <summary>Whether a dock place is the n-th row choice.</summary>
    static bool PlaceIs((Control Tile, CampRowChoice Choice) place, int n) => (int)place.Choice == n;
}
