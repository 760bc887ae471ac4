using System.Text.Json.Nodes;

namespace TorsaTec.Design.Skins;

// a part of a racer's own look, rolled by chance
public sealed record SkinVariant(
    string Key,                 // picked by key in Skin.Wear
    string Name,                // the display name
    double Chance,              // on the (0-1) line; several variants on one skin stack
    JsonObject Patch);          // laid on the skin by Skin.Apply; its `shiny` is the shiny look
