namespace TorsaTec.Game;

using System;
using TorsaTec.Sim;

/// <summary>
/// What the race screen is handed: the setup whose resolved result the
/// screen shows, or a result directly, plus the look and the leave button's
/// text and action, the player's own runner, an optional clock, and an
/// optional playlist (what changes and what trains at each point).
/// </summary>
public sealed record RaceHandover(RaceSetup Setup, string Look, string LeaveText,
    Action Leave, RaceResult Result = null, int Yours = 0, Func<double> Clock = null,
    Func<string, bool> Changes = null, Func<int, string> TrainAt = null,
    string Occasion = null);
