namespace TorsaTec.Sim;

// One Pokémon's card.
public sealed record Species(
    int Id,
    string Key,
    string Name,
    string[] Types,
    string Shape,
    int WeightHg,
    int HeightDm,
    bool Legendary,
    BaseStats Base,
    StatBlock Stats,
    MovementGrades Grades,
    DistanceGrades Distance,
    RouteType Route,
    AbilityInfo[] Abilities,
    string Sprite);
