using System.Runtime.CompilerServices;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Sim;

/// <summary>The species pack as it ships in game/content/pokemon, found the way the sims find it:
/// above the test's own folder, else above this source file (for builds put outside the tree).</summary>
static class Shipped
{
    public const string Course = "willow-bend";

    public static readonly string Dir = Find();

    public static readonly ContentPack Pack = ContentPack.Load(Dir);

    static string Find([CallerFilePath] string source = "")
    {
        try { return ContentPack.FindDefaultDir(AppContext.BaseDirectory); }
        catch (DirectoryNotFoundException) { return ContentPack.FindDefaultDir(Path.GetDirectoryName(source)); }
    }
}
