using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Career;

/// <summary>One condition as data: what it does to the run, and the line it says when it bites.</summary>
public sealed record ConditionInfo(
    string Key,
    string Name,
    bool Good,
    string Text,
    int Gains = 0,
    int Failure = 0,
    int Bond = 0,
    int Loaf = 0,
    int Energy = 0,
    int EnergyChance = 0,
    int WearOff = 0,
    string? Stops = null)
{
    /// <summary>The condition's name as the player reads it.</summary>
    [JsonIgnore] public string Display => this.Shown();
}
