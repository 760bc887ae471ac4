namespace TorsaTec.Career
{
    // One haul as it is kept in the career's history — just what happened, with no
    // names in it: the Pokémon by ITEM id, the egg by MODEL id.
    public sealed record HaulRecord(
        ulong Seed,
        string Racer,
        int[] Entries,
        string[] New,
        int Egg = 0,
        bool Hatched = false,
        int Lures = 0,
        string[] Research = null,
        BondGrowth[] Bonds = null,
        RankGain Rank = null);
}
