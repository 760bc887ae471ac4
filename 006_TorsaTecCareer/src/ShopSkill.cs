using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One skill on the shop shelf, as the page needs it: what it is, what it costs, and why it can't be bought.</summary>
/// <param name="Skill">The skill, as the engine found it.</param>
/// <param name="ListCost">The price the game lists it at.</param>
/// <param name="HintLevel">The character's hint level on the skill.</param>
/// <param name="Discount">The scenario's discount on this skill; zero = no discount.</param>
/// <param name="Price"><c>ListCost</c>, through the hint level and then the discounts — what the buy deducts.</param>
/// <param name="Learned">Bought already — shown, not something to spend on.</param>
/// <param name="Replaced">Bought under another key — shown, not something to spend on.</param>
/// <param name="Usable">Whether the skill can be used by the character.</param>
/// <param name="Why">Null when the character can buy it; otherwise the reason it can't.</param>
public sealed record ShopSkill(
    SkillInfo Skill,
    int ListCost,
    int HintLevel,
    int Discount,
    int Price,
    bool Learned,
    bool Replaced,
    bool Usable,
    string? Why)
{
    /// <summary>The pack's id for it — what the sim wants back when buying.</summary>
    public string Key => Skill.Key;

    /// <summary>Gold skills — the page marks them.</summary>
    public bool Gold => Skill.Tier == "gold";

    /// <summary>Whether the buy button should do anything.</summary>
    public bool CanBuy => Why is null;
}

/// <summary>A recorded skill purchase.</summary>
/// <param name="Key">The skill's key.</param>
/// <param name="Name">Its display name.</param>
/// <param name="Price">What the buy cost then.</param>
/// <param name="HintLevel">The hint level the price was taken at.</param>
/// <param name="With">The skill bought in its place, or null.</param>
/// <param name="Left">The value recorded with the purchase.</param>
public sealed record SkillPurchase(string Key, string Name, int Price, int HintLevel, string? With, int Left);
