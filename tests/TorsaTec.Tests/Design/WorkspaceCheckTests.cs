/*
 * Checks that the root is found from a nested content folder and that the shipped content raises
 * no errors. Renaming a species key must then raise an error reported under the old key, which is
 * still referenced.
 */
using TorsaTec.Design;

namespace TorsaTec.Tests.Design;

public class WorkspaceCheckTests
{
    [Fact]
    public void TheShippedContentChecksCleanAndABrokenReferenceIsReported()
    {
        using var repo = new RepoCopy();
        Assert.Equal(repo.Root, ContentWorkspace.FindRoot(repo.PathOf("game/content/pokemon/skins")));
        var ws = repo.Workspace();
        Assert.DoesNotContain(ContentCheck.Run(ws), i => i.Severity == Severity.Error);

        var species = ws.Read("game/content/pokemon/species.json");
        ws.Write("game/content/pokemon/species.json", species.Replace("\"key\": \"emberkit\"", "\"key\": \"emberkitt\""));
        Assert.Contains(ContentCheck.Run(ws), i => i.Severity == Severity.Error && i.Where == "emberkit");
    }
}
