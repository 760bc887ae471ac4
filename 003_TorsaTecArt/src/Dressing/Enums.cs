namespace TorsaTec.Art.Dressing;

/// <summary>
/// Addressable spokes on a wall. A <see cref="Site"/> will cast into several kinds — see
/// <c>Site.As&lt;T&gt;()</c>. Kits read it back to choose their decision, failing loudly where the
/// site genuinely doesn't fit.
/// </summary>
public enum PieceKind
{
    /// <summary>Generic house spoke. Also the last-resort cast for anything left unaccounted.</summary>
    House,
    /// <summary>24h convenience store. Cast for <see cref="Site.Kind"/> "shop"/"poke-mart".</summary>
    Mart,
    /// <summary>Wood cabin. TileStyle hut.</summary>
    Hut,
    /// <summary>Canvas tent. TileStyle tent.</summary>
    Tent,
    /// <summary>Post fence. Span, carries posts.</summary>
    Fence,
    /// <summary>Shrub run. Span, open both ends. Kit: the taller hedge.</summary>
    Hedge,
    /// <summary>Pok&#xE9; Center — cupola, antenna, destination.</summary>
    Center,
    /// <summary>Storage shed. Building fallback for <c>storage</c>/<c>warehouse</c>.</summary>
    Shed,
    /// <summary>Radio mast. Cast for <see cref="Role.MastWest"/>/<see cref="Role.MastEast"/>;
    /// <see cref="Site.Kind"/> is rendered by every ground, never refused.</summary>
    Pylon,
    /// <summary>Dashed rope between flanking masts.</summary>
    Chain,
    /// <summary>Rubble-and-wreckage markup. TileStyle lead-in.</summary>
    Ruin,
    /// <summary>Flat crate deposit. TileStyle lead-out.</summary>
    Rubble,
    /// <summary>Plain railings. TileStyle guiet.</summary>
    WhiteFence,
    /// <summary>Single-storey lab. Cast for <see cref="Site.Kind"/> "lab".
    /// See <see cref="OpenTile"/> for the placement-plan rendering obligation.</summary>
    Lab,
    /// <summary>Arbor gate — threshold at a path junction, no wall, no body.
    /// The route's depth cue: heights stretch one way along the chain,
    /// never across it. Named for the face toward the route's beginning.
    /// Module: LBY-GATE-NORTH / LBY-GATE-SOUTH / LBY-GATE-EAST / LBY-GATE-WEST.</summary>
    Gate,
    /// <summary>Low leafy shrub — a dressing point. Bare hard-ground scatter was
    /// the plaza floor reading as an empty card; one shrub, one scatter pass.</summary>
    BerryTree,

    // ----- Cliff verticality. A height drop was a word in skeleton.json
    // ("from": "road@0") that every ground ignored — the shipped cliff face is
    // /cliff.png, sliced wide and shallow, which between a cool ground and a
    // warm one renders as a painted hedge. These are the site families that
    // say "this edge has a height", one metre made legible in built form: a
    // fence can't rise a metre, a rung plank and a rock face can. -----

    /// <summary>Rung plank set into the cut face. Mounted span along "drop" edges
    /// the module WROTE, any direction. Place-suppressed.</summary>
    Ladders,
    /// <summary>Cut timber steps up a cliff exit. Mounted span, orthogonal
    /// only — sgen leaves every diagonal unroled.</summary>
    Stairs,
    /// <summary>Graded connection ground between two different heights — a
    /// gate, not a chain: the route rises through it, it never hangs off it.</summary>
    Ramp,
    /// <summary>Steam rising from the ley run — warning, not design.</summary>
    Vent,
    /// <summary>
    /// The Hall kit draws its roof and lit front through the shared RoofForm and WindowForm
    /// delegates in the Kit namespace. That way it never depends on a ground-specific dressing
    /// class. Members here take implicit sequential values, so inserting a kind above this line
    /// renumbers Hall and everything after it. Any stored integer form of a kind would then read
    /// back as a different piece.
    /// </summary>
    Hall,
    /// <summary>Ruined stone tablet — an under-gym's floating riddle text.
    /// Cast from <see cref="SiteExaminer.Signage(Site)"/> where any ground casts
    /// one (route, dungeon, event, gate) with a <c>link</c> to a non-root module,
    /// or a non-empty <c>text</c>; the link is what must never be lost — a
    /// floating tablet is also never refused, so the site would draw silent
    /// where the call was missed.
    /// <para>Catch-all: the card's <c>signage</c> section currently says exactly
    /// this for every under-gym and nothing more, so one kind covers them all —
    /// split it when a second tablet shape appears.</para></summary>
    Tablet,

    // ----- Towers with heights. The biggest hole in the cards, because platform
    // and cane tower appeared in 153 modules and six shipped grounds, all of
    // them taller than a cover-marker stub even through tight. -----

    /// <summary>A tower with rows — a spire, a scattered subtree (following
    /// <c>signage</c>) or a graveyard of memorial rows. Cast for any
    /// <c>building: "tower"</c> that declares <c>tiers</c> or
    /// <c>role: spire</c>; the silhouettes ride the one theme-keyed palette.
    /// Module: THR.</summary>
    Tower,
    /// <summary>
    /// Gym has no documented cast rule of its own. Like every member without an explicit value, its
    /// number is its position in the list. Add new kinds at the end, or give them explicit values,
    /// so Gym and the kinds after it keep their numbers.
    /// </summary>
    Gym,
    /// <summary>A garden/grove shelter — one open front, arched roof, support
    /// posts, plants beside. Cast for <c>building: "pavilion"</c>, or a
    /// <c>kind</c> that means one by name alone (<c>hall of legends</c>,
    /// <c>hall of fame</c>, <c>garden</c>, <c>hot spring</c>) — declarative in
    /// both cases, survey disagreement aside. Deliberately refuses
    /// <c>shrine</c> and <c>cave</c>; anything else draws a hut until the survey
    /// names another word to promote here.</summary>
    Garden,
    /// <summary>Standalone text — an inscription on a ground of its own, its
    /// <c>link</c> reading as a title. Cast for <c>kind</c> "sign" or
    /// "inscription" with a <c>link</c>; declarative where it carries its own
    /// <c>kind</c>, which the survey never indexes (carried <c>source</c>) —
    /// the same waiver <see cref="Pylon"/> cast by role claims, the link being
    /// the title either way.
    /// <para>This points at a kit with <b>no kit of its own</b>, on purpose: the
    /// kits are where local judgement lives, so the judgement of where a sign
    /// belongs lives in <see cref="SiteExaminer.Signage"/> — a sign is a
    /// <see cref="Tablet"/>'s sibling, and the geometry they must share (height
    /// over the text's cap height, readability across the proportion strip) is
    /// one decision made once.</para></summary>
    Sign,
}

/// <summary>
/// Addressable spans/areas. Invariant after bend A: <b>auto-kits live here only</b> —
/// every <see cref="Site"/> with <see cref="Site.IsSpan"/> true casts to one of these,
/// nothing else does. Modules casting onto their own spans (bridges, caves, ledges) are a
/// later bend; their kinds live with their own subject until then.
/// </summary>
public enum SpanKind
{
    /// <summary>Void flooring. Cast for <see cref="Site.Kind"/> "route". Has
    /// <see cref="Neighbours"/> and a <see cref="TileStyle"/> only.</summary>
    Run,
    /// <summary>Mounted dresser. Cast for <see cref="Site.Kind"/> "tall_grass".
    /// Declares <see cref="Site.Neighbours"/> only — kit takes the default TileStyle.</summary>
    TallGrass,
    /// <summary>Mounted dresser. Cast for <see cref="Site.Kind"/> "drop". Lead-in and lead-out.</summary>
    Drop,
    /// <summary>Rung plank into the cut face. The encounter aside, a Drop the
    /// module WROTE — one of two fixed answers to the height it declared.</summary>
    Climb,
    /// <summary>Water flooring. Cast for <see cref="Site.Kind"/> "sea"/"pond".
    /// Then <b>neither</b> Neighbours nor TileStyle — the three-tier lore module has no motif,
    /// and TileStyle fails loudly. A fresh read at case insensitivity still reaches sea or pond.</summary>
    Water,
    /// <summary>Open grass flooring beside the track.</summary>
    Grass,
}
