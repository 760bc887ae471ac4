using System.IO;
using System.Text.Json;

namespace TorsaTec.Game;

/// <summary>Cloud-manager view of one save slot.</summary>
public sealed record CloudFile(
	string Kind,
	string Slot,
	string Path,
	string Label)
{
	/// <summary>
	/// Joins kind and slot with "-", e.g. "auto" and "3" give "auto-3".
	/// </summary>
	public string Key => Kind + "-" + Slot;
}
