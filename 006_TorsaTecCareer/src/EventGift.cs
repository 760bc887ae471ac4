namespace TorsaTec.Career;

// EventGift records what a gift choice put in the bag so the run log shows it.

public sealed record EventGift(int Turn, string Event, string Item);
