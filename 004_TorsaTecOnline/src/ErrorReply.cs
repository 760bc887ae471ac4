/*
 * Builds an error reply from a message, a code and named arguments, turning each argument value
 * into an invariant-culture string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorsaTec.Online;

public sealed record ErrorReply(string Error, string? Code = null, Dictionary<string, string>? Args = null)
{
    /// <summary>
    /// Repeated argument names make ToDictionary throw; for example ("max", 1.5) stores "1.5"
    /// whatever the current culture.
    /// </summary>
    public static ErrorReply Of(string error, string code, params (string, object)[] args) =>
        new(error, code, args.ToDictionary(a => a.Item1, a => System.Convert.ToString(a.Item2, CultureInfo.InvariantCulture) ?? ""));
}
