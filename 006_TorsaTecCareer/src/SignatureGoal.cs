namespace TorsaTec.Career;

// A calendar goal's own end state, separated from status text and promise keys.
public sealed record SignatureGoal(
    int Turn,
    string Date,
    int Need,
    int Fans,
    int Level);

// One finished objective beside the signature pose the player should reach.
public sealed record SignatureCheck(
    int Turn,
    int Need,
    int Fans,
    bool Up,
    int Level);
