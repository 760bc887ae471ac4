using TorsaTec.Sim;
using System.Text.Json.Nodes;

namespace TorsaTec.Design;

/// <summary>Where a validation problem stands: an error must be corrected; a warning may stand,
/// and passes go on finding the rest, so one pass shows them all.</summary>
public enum Severity { Error, Warning }
