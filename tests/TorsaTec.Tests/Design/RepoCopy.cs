/*
 * Copies the game content, content-src and tools folders into a new temporary folder, keeping
 * their paths, so tests can edit files freely. Dispose deletes the whole copy.
 */
using System.Runtime.CompilerServices;
using TorsaTec.Design;

namespace TorsaTec.Tests.Design;

/// <summary>A temporary copy of the shipped files the Design part reads: game/content, content-src and tools.</summary>
sealed class RepoCopy : IDisposable
{
    /// <summary>
    /// Each instance gets its own new folder, so tests do not share edits.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("torsatec-design-").FullName;

    public RepoCopy([CallerFilePath] string here = "")
    {
        // The repository root is found from this source file's folder, which the compiler
        // supplies.
        var repo = ContentWorkspace.FindRoot(Path.GetDirectoryName(here));
        foreach (var dir in new[] { "game/content", "content-src", "tools" })
            foreach (var file in Directory.GetFiles(Path.Combine(repo, dir), "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to the repository, so the copy has the same
                // layout.
                var to = Path.Combine(Root, Path.GetRelativePath(repo, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(file, to);
            }
    }

    public ContentWorkspace Workspace() => new(Root);

    public string PathOf(string rel) => Path.Combine(Root, rel);

    /// <summary>
    /// Deletes recursively, removing every copied file with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}
