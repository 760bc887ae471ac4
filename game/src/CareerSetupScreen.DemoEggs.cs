using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Game;

public partial class CareerSetupScreen
{
    /// <summary>Script demo: the egg box opened from the trainer tab, the newest carriable egg
    /// picked, the box closed with Done, then quit.</summary>
    private IEnumerable<(double Go, Action Then)> DemoEggs()
    {
        var finger = new CareerFinger { ZIndex = 100 };
        yield return (0.05, () => AddChild(finger));
        int egg = _collection?.Carriable(_pack).Reverse().FirstOrDefault()?.Id ?? 0;
        double t = 1.4;
        yield return (t, () => Point(finger, _eggButton));
        yield return (t + 0.45, () => TapAt(finger, _eggButton));
        t += 1.8;
        yield return (t, () => Point(finger, _eggBox?.CardFor(egg)));
        yield return (t + 0.45, () => TapAt(finger, _eggBox?.CardFor(egg)));
        t += 1.8;
        yield return (t, () => Point(finger, _eggBox?.DoneButton));
        yield return (t + 0.45, () => TapAt(finger, _eggBox?.DoneButton));
        yield return (t + 2.0, () => GetTree().Quit(0));
    }
}
