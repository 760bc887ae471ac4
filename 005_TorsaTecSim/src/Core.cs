namespace TorsaTec.Sim;

/// <summary>The five trained stats by their index in <see cref="StatBlock"/> (Names order).</summary>
internal static class Core
{
    internal enum Stat { Speed, Stamina, Power, Guts, Focus }
}
