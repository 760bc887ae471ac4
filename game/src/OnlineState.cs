/*
 * Seven online states, NoServer first and so the default, then through to Problem.
 */
namespace TorsaTec.Game;

public enum OnlineState
{
    NoServer,
    SignedOut,
    Working,
    Synced,
    Held,
    Offline,
    Problem
}
