/*
 * Builds immutable addresses from name and index steps; Of, Then and Parent copy the steps into a
 * new array, so the original path is never changed.
 */
namespace TorsaTec.Design.Jsonc;

/*
    The address of a position in the document: a tuple of object and array steps.
*/

public sealed class JPath
{
    public IReadOnlyList<Step> Steps { get; }

    private JPath(IReadOnlyList<Step> steps) => Steps = steps;

    public static readonly JPath Root = new(Array.Empty<Step>());

    /// <summary>
    /// Strings become name steps with Index -1 and ints become index steps with a null Name; any
    /// other type throws.
    /// </summary>
    public static JPath Of(params object[] steps) =>
        new(steps.Select(s => s switch
        {
            string n => new Step(n, -1),
            int i    => new Step(null, i),
            _        => throw new ArgumentException($"A path step is a name or an index, not {s}")
        }).ToArray());

    public JPath Then(string name) => new(Steps.Append(new Step(name, -1)).ToArray());
    public JPath Then(int index)   => new(Steps.Append(new Step(null, index)).ToArray());

    /// <summary>
    /// On Root, Take(-1) yields nothing, so the parent stays empty.
    /// </summary>
    public JPath Parent => new(Steps.Take(Steps.Count - 1).ToArray());
    /// <summary>
    /// Throws on Root, which has no steps.
    /// </summary>
    public Step Last    => Steps[^1];

    /// <summary>
    /// Of("a", 0, "b") prints "a[0].b".
    /// </summary>
    public override string ToString() => string.Concat(Steps.Select((s, i) =>
        s.Name is not null ? (i == 0 ? s.Name : "." + s.Name) : $"[{s.Index}]"));

    public readonly record struct Step(string? Name, int Index);
}
