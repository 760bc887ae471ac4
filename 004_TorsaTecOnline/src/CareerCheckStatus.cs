using System.Text.Json;

namespace TorsaTec.Online;

/// <summary>Career replay-verification state.</summary>
public enum CareerCheckStatus { Unchecked, Queued, Verified, Failed }
