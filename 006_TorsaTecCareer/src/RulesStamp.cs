namespace TorsaTec.Career;

/// <summary>The identity of the rules the atlas was generated under.</summary>
public static class RulesStamp {
    /// <summary>The 16-hex-digit identity of the rules the atlas was generated under.</summary>
    public static string Id { get; } = "c46530f5a97fb456";
}
