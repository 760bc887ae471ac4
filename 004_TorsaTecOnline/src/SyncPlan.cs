namespace TorsaTec.Online;

/// <summary>Which copy a sync point calls newer.</summary>
public enum SyncSide { Local, Remote }

/// <summary>Which way a part travels as profiles meet — or that nothing does, or that neither copy wins.</summary>
public enum SyncMove { Nothing, Push, Pull, Adopt, Conflict }
