using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;

namespace TorsaTec.Game;

/// <summary>
/// The row of Look swatches under a racer's art preview:
/// <c>[Vanilla] [Team] [★] [★★] [★★★]</c> — the first two are gold dots,
/// the three tiers read the menu accent once owned.
///
/// Pass the (possibly censored, possibly all-locked) look list;
/// <see cref="RacerLook.Owned"/> alone decides between the coloured dot and
/// the plain unowned one. No input — this answers "what do I have?".
///
/// Fixed size so several rows line up regardless of how many Looks happen
/// to be owned.
/// </summary>
public partial class LookPips : Control
{
  private readonly float _dot;

  // Slots, in display order: Vanilla, Team, then the three tiers (1..3).
  private readonly bool[] _owned = new bool[5];

  public LookPips(IReadOnlyList<RacerLook> looks, float dot = 9f)
  {
    _dot = dot;
    _owned[0] = looks.Any(l => l.Kind == LookKind.Normal && l.Owned);
    _owned[1] = looks.Any(l => l.Kind == LookKind.Shared && l.Owned);
    // A tier slot lights if any owned look has that tier, whatever its kind; duplicates just
    // repeat the same true.
    for (int t = 1; t <= 3; t++)
      _owned[1 + t] = looks.Any(l => l.Tier == t && l.Owned);

    MouseFilter = MouseFilterEnum.Ignore;
    // Width fits five dots and the four gaps between them; with the default 9 the gap is 3, so 5*9
    // + 4*3 = 57 by 9.
    CustomMinimumSize = new Vector2(5 * dot + 4 * Gap, dot);
    SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
  }

  private float Gap => Mathf.Round(_dot / 3f);

  public override void _Draw()
  {
    float r = _dot / 2f;
    for (int i = 0; i < 5; i++)
    {
      // Centres sit one radius in from the left edge, one dot plus one gap apart, and are centred
      // vertically on the control's actual height.
      Vector2 c = new(r + i * (_dot + Gap), Size.Y / 2f);
      Color fill, ring;
      if (_owned[i])
      {
        (fill, ring) = i switch
        {
          // Team and Vanilla: gold dots; tiers: the menu accent.
          1 => (new Color("f2b51e"), new Color("d99a00")),
          0 => (new Color("ffcf3a"), new Color("e0a51c")),
          _ => (MenuStyle.Accent, MenuStyle.Accent),
        };
      }
      else
      {
        (fill, ring) = (MenuStyle.Inset, MenuStyle.Mid); // unowned: the plain inset dot
      }
      DrawCircle(c, r, fill, true, -1f, true);
      // The ring is drawn half a pixel inside the radius so the 1px stroke stays within the dot's
      // edge.
      DrawArc(c, r - 0.5f, 0f, Mathf.Tau, 20, ring, 1f, true);
    }
  }
}
