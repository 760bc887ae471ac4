using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Godot;

namespace TorsaTec.Game.Film;
/// <summary>The authored sprite sheets a scene presents with: a folder per actor ("Kid", "Oak", "Rival"), one <c>-Anim.png</c> per animation and an <c>AnimData.xml</c> naming each one's frame size and timing. A prompt's Who / Anim select one of these; an actor without a folder falls back to the party sheet.</summary>
public static class FilmSheets
{
    const string Dir = "res://content/film/sprites";
    static readonly Dictionary<string, Dictionary<string, SpriteAnim>> Cache = new();
    /// <summary>One animation of one actor, or null when the actor or animation isn't there.</summary>
    public static SpriteAnim Get(string who, string anim)
    {
        // Each actor is loaded once per run and kept, even when it has no sheets, so a missing
        // folder is probed only the first time.
        if (!Cache.TryGetValue(who, out var a)) Cache[who] = a = Load(who);
        return a.GetValueOrDefault(anim);
    }
    static Dictionary<string, SpriteAnim> Load(string who)
    {
        var a = new Dictionary<string, SpriteAnim>();
        var dir = $"{Dir}/{who}";
        // The XML is checked for before it's read; a folder with art but no AnimData.xml counts as
        // no sheets.
        if (!Godot.FileAccess.FileExists($"{dir}/AnimData.xml")) return a;  // this actor has no sheets; the caller will use the party's
        var xml = XDocument.Parse(GameContent.ReadText($"{dir}/AnimData.xml"));
        foreach (var anim in xml.Descendants("Anim"))
        {
            var name = (string)anim.Element("Name");
            var path = $"{dir}/{name}-Anim.png";
            if (!ResourceLoader.Exists(path)) continue;  // declared in the xml but the art isn't there
            // A later Anim with the same Name replaces the earlier one. A missing FrameWidth,
            // FrameHeight or Durations element throws here instead of yielding a partial entry.
            a[name] = new SpriteAnim { Texture = GD.Load<Texture2D>(path),
                FrameWidth = (int)anim.Element("FrameWidth"), FrameHeight = (int)anim.Element("FrameHeight"),
                Durations = anim.Element("Durations").Elements("Duration").Select(d => (int)d).ToArray() };
        }
        return a;
    }
}
