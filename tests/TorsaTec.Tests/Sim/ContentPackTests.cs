/*
 * Loads the shipped pack and checks that it has enough non-legendary species for a full field, the
 * shipped 1600-long course, learnsets and a type chart. A copy that lacks types.json must refuse
 * to load.
 */
using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

public class ContentPackTests
{
    [Fact]
    public void TheShippedPackLoadsAFieldsWorthOfSpeciesAndItsCourse()
    {
        var pack = ContentPack.Load(Shipped.Dir);
        Assert.True(pack.Species.Count(s => !s.Legendary) >= FieldBuilder.FieldSize);
        Assert.Equal(1600, pack.GetCourse(Shipped.Course).Length);
        Assert.NotEmpty(pack.Learnsets[pack.Species[0].Key]);
        Assert.Equal(200, pack.TypeChart.Factor("water", "fire"));
    }

    [Fact]
    public void APackWithoutItsTypeChartIsRefused()
    {
        // The copy holds only species.json and an empty courses folder, so the load has to stop at
        // the missing type chart and name it.
        var dir = Directory.CreateTempSubdirectory("sim-pack-").FullName;
        try
        {
            File.Copy(Path.Combine(Shipped.Dir, "species.json"), Path.Combine(dir, "species.json"));
            Directory.CreateDirectory(Path.Combine(dir, "courses"));
            var e = Assert.Throws<FileNotFoundException>(() => ContentPack.Load(dir));
            Assert.Contains("types.json", e.Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
