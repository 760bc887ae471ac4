using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

//The Institute's standing orders. A task is paid the moment it first holds, once per career; the hauls record the keys
//of the tasks they paid. Species and Featured holdings only ever grow. Shinies count through this career's entries
//only, like every other career count. A world whose catalogue has no research has an empty board.
public static class CareerResearch
{
    //The keys of every task a haul has recorded as paid.
    public static IReadOnlySet<string> Done(CareerCollection collection)
        => collection.Hauls.SelectMany(h => h.Research ?? []).ToHashSet();

    //Every task with where it stands against the species and shinies held - Have capped at Need - and whether the
    //Institute has paid it.
    public static IReadOnlyList<ResearchStatus> Board(CareerContent content, CareerCollection collection)
    {
        // Paid keys come from every haul, so a task stays paid even after its parts stop holding.
        var done = Done(collection);
        var held = collection.Species.ToHashSet();
        // Each shiny species counts once here, however many entries it has.
        int shiny = collection.Entries.Where(e => e.Shiny).Select(e => e.Species).Distinct().Count();
        return [.. content.Research.Select(t =>
        {
            var (have, need) = Progress(content, t, held, shiny);
            return new ResearchStatus(t, have, need, done.Contains(t.Key));
        })];
    }

    //The unpaid tasks the joining catches would finish, in catalogue order; empty when none. Shinies count once per
    //species.
    public static IReadOnlyList<ResearchTask> Completes(CareerContent content, CareerCollection collection,
        IEnumerable<HaulPokemon> joining)
    {
        var done = Done(collection);
        var now = joining.ToList();
        // The joining catches are listed once so the species and shiny passes read the same
        // sequence.
        var held = collection.Species.Concat(now.Select(p => p.Species)).ToHashSet();
        // As in Board, shinies here are distinct species, across held entries and joining catches,
        // so two shinies of one species count as one.
        int shiny = collection.Entries.Where(e => e.Shiny).Select(e => e.Species)
            .Concat(now.Where(p => p.Shiny).Select(p => p.Species)).Distinct().Count();
        return [.. content.Research
            .Where(t => !done.Contains(t.Key) && Progress(content, t, held, shiny) is var (have, need) && have >= need)];
    }

    //A set of tasks by key, in catalogue order. Keys the catalogue no longer holds are skipped, so a record that
    //outlives a catalogue change does not break.
    public static IReadOnlyList<ResearchTask> Tasks(CareerContent content, IEnumerable<string> keys)
    {
        // Null keys read as none, which gives an empty list.
        var set = (keys ?? []).ToHashSet();
        return [.. content.Research.Where(t => set.Contains(t.Key))];
    }

    //Where a task stands - one entry per part it asks for, each clamped to what was asked, so Have never exceeds Need.
    //No parts, no task. The part least done speaks: unfinished parts first, then the smallest fraction of what it asked,
    //first part on ties - so a task holds only when every part does, and a one-part task is itself.
    private static (int Have, int Need) Progress(CareerContent content, ResearchTask t,
        IReadOnlySet<string> held, int shiny)
    {
        var parts = new List<(int Have, int Need)>();
        if (t.Species > 0)
            parts.Add((System.Math.Min(held.Count, t.Species), t.Species));
        if (t.Featured > 0)
            parts.Add((System.Math.Min(content.Lures.FeaturedList.Count(f => held.Contains(f.Species)), t.Featured), t.Featured));
        if (t.Shiny > 0)
            parts.Add((System.Math.Min(shiny, t.Shiny), t.Shiny));
        if (t.Facility is not null && t.Count > 0)
        {
            //The Facility's species among those held.
            var inf = content.WildRegion?.For(t.Facility).Select(e => e.Species).ToHashSet() ?? [];
            // With no wild region the Facility yields no species, so the part stays at 0 of Count.
            parts.Add((System.Math.Min(inf.Count(held.Contains), t.Count), t.Count));
        }
        // A task with no parts reports (0, 0), which counts as held wherever Have >= Need is
        // tested. Fractions are scaled by 1000 to stay in integers, so 2 of 3 ranks as 666 and 1
        // of 2 as 500.
        return parts.Count == 0 ? (0, 0) : parts.OrderBy(p => p.Have < p.Need ? 0 : 1)
            .ThenBy(p => p.Have * 1000 / System.Math.Max(1, p.Need)).First();
    }
}
