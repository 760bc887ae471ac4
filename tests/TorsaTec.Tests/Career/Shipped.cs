using System.Runtime.CompilerServices;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Tests.Career;

/// <summary>The career content as it ships in game/content/career, beside the species pack it runs on.</summary>
static class Shipped
{
    public static readonly string Pokemon = Find();

    public static readonly string Dir = Path.Combine(Path.GetDirectoryName(Pokemon)!, "career");

    public static readonly ContentPack Pack = ContentPack.Load(Pokemon);

    public static readonly CareerContent Content = CareerContent.Load(Dir);

    /// <summary>A run on the shipped content: an Emberkit with a Rillfin partner.</summary>
    public static CareerRun Begin(ulong seed = 7) =>
        CareerRun.Begin(Content, Pack, CareerSetup.Start("emberkit", seed, [new PartnerCard("rillfin", 1)], pack: Pack, content: Content));

    static string Find([CallerFilePath] string source = "")
    {
        try { return ContentPack.FindDefaultDir(AppContext.BaseDirectory); }
        catch (DirectoryNotFoundException) { return ContentPack.FindDefaultDir(Path.GetDirectoryName(source)); }
    }
}
