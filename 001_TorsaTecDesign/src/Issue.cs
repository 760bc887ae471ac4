using System.IO;
using System.IO.Compression;

namespace TorsaTec.Design;

/// <summary>
/// A reported validation problem with its severity, area, file and location.
/// </summary>
public sealed record Issue(Severity Severity, string Area, string File,
                            string Where, string Message)
{
    /// <summary>
    /// Any severity other than Error prints as "warning"; File goes last, in parentheses, after the
    /// message.
    /// </summary>
    public override string ToString() =>
        $"{(Severity == Severity.Error ? "error" : "warning")}: {Area}, {Where}: {Message} ({File})";
}
