using System.Collections.Generic;
using System.Linq;

using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The guide's speech box: the face for the mood, a name tab riding on the box's top edge, the
/// line with its keyword links, a dot per step, a key hint chip and the more arrow.
/// </summary>
public partial class ChanseyBox : PanelContainer
{
    public static readonly Color Navy = new("1b2458");
    public static readonly Color Rim = new("e9ecff");
    public static readonly Color Pink = new("ff9cc0");
    public static readonly Color Gold = new("ffd166");

    public static readonly string[] Moods = new[] { "Normal", "Happy", "Joyous", "Inspired", "Worried", "Surprised" };

    /// The blush behind the portrait and the name tab.
    private static readonly Color Cheek = new("f6d3df");

    public float Width = 820f;

    public required Sim.Species Chansey;

    private TextureRect? _face;
    private TalkRoundFace? _round;
    private PanelContainer? _tab;
    private HBoxContainer? _dots;
    private VBoxContainer? _col;
    private Control? _line;
    private Control? _more;
    private PanelContainer? _hint;
    private Label? _hintText;
    private Font _font = null!;
    private int _size = 24;
    private Tween? _typing;

    public bool Typing => _typing != null && _typing.IsRunning();

    public void Finish()
    {
        if (Typing)
        {
            // A large step pushes the typing tween to its end at once, which also runs the
            // callback that shows the more arrow.
            _typing!.CustomStep(10);
        }
    }

    /// The face for a mood, the calm one for a mood not on the list, and the species portrait
    /// when no face is found.
    public Texture2D? Face(string mood) =>
        GameContent.Texture("guide/chansey/" + (System.Array.IndexOf(Moods, mood) >= 0 ? mood : "Normal") + ".png")
            ?? CareerArt.Portrait(Chansey);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // The height stays zero so the box grows with the line and the foot it holds.
        CustomMinimumSize = new Vector2(Width, 0f);
        AddThemeStyleboxOverride("panel", TalkLook.Panel());

        HBoxContainer row = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", 16);
        AddChild(row);

        // On a phone the portrait is left out, so the words get the width.
        Texture2D? face = Face("Normal");
        if (!CareerTheme.Phone && face != null)
        {
            Control picture = TalkLook.Portrait(face, Cheek, false);
            _face = picture.GetChild<TextureRect>(0, false);
            row.AddChild(picture);
        }

        _col = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _col.AddThemeConstantOverride("separation", 6);
        row.AddChild(_col);

        _font = TalkLook.Body;
        // The text size never drops below the smallest size keyword links allow, so a larger
        // reading setting wins.
        _size = System.Math.Max(TalkLook.BodySize, KeywordLook.Floors(this).Item2);

        _tab = TalkLook.Tab(GameText.Get("guide.chansey"), face, Cheek, null, null);
        // The tab is top level so it can ride above the box's top edge without being clipped or
        // laid out by the container.
        _tab.TopLevel = true;
        // The round face inside the tab is found by type, so it can be swapped with the mood; it
        // stays null if the tab has none.
        _round = _tab.FindChildren("*", nameof(TalkRoundFace), true, false).OfType<TalkRoundFace>().FirstOrDefault();
        AddChild(_tab);

        HBoxContainer foot = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        foot.AddThemeConstantOverride("separation", 10);

        _dots = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _dots.AddThemeConstantOverride("separation", 8);
        foot.AddChild(_dots);
        foot.AddChild(new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        });

        _hint = TalkLook.GoldChip("", System.Math.Max(17, TalkLook.SmallSize));
        // Hidden until a line asks for a key.
        _hint.Visible = false;
        _hintText = _hint.GetChild<Label>(0);
        foot.AddChild(_hint);

        _more = new TalkMore
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        foot.AddChild(_more);

        _col.AddChild(foot);
    }

    public override void _Process(double delta)
    {
        if (!GodotObject.IsInstanceValid(_tab))
        {
            return;
        }

        // Zeroing the size lets the tab shrink back to fit its contents before its height is used
        // to place it.
        _tab!.Size = Vector2.Zero;
        // The tab sits 22 pixels in and overlaps the top edge by 12; a 40-pixel tab is placed 28
        // pixels above the box.
        _tab.GlobalPosition = GlobalPosition + new Vector2(22f, 12f - _tab.Size.Y);
        // Being top level, the tab would not hide with the box on its own, so it follows the box's
        // visibility each frame.
        _tab.Visible = IsVisibleInTree();
    }

    /// Shows one line with its values filled in and the face for its mood, a dot per step when
    /// there are several, and the key hint when one is given. The arrow appears when typing ends,
    /// unless a hint waits.
    public void Show(string text, IReadOnlyDictionary<string, string>? values, string mood, int step = 1, int of = 1, string? hint = null, bool more = true)
    {
        if (values != null)
        {
            foreach (KeyValuePair<string, string> pair in values)
            {
                // Placeholders are plain "{key}" text; a placeholder with no matching value stays
                // as written.
                text = text.Replace("{" + pair.Key + "}", pair.Value);
            }
        }

        Texture2D? face = Face(mood);
        if (_face != null)
        {
            _face.Texture = face;
        }
        if (_round != null)
        {
            _round.Texture = face;
            _round.QueueRedraw();
        }
        if (_line != null)
        {
            // The old line is taken out at once so the new one can be placed first in the column
            // in the same frame.
            _col!.RemoveChild(_line);
            _line.QueueFree();
        }

        KeywordLine line = KeywordLine.Of(text, _font, _size, TalkLook.Ink, null, null, _font);
        line.LineGap = 0;
        line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Each link's role ink is darkened, at most 16 steps, until it reads on the paper.
        foreach (KeywordLink link in line.Links)
        {
            Color role = KeywordLook.RoleColor(link.Entry?.Role ?? "accent");
            // 4.5 is the contrast asked of the link against the paper; after 16 darkenings of 6%
            // the colour is kept even if it still falls short.
            for (int darken = 0; darken < 16 && CareerTheme.Contrast(role, TalkLook.Paper) < 4.5f; darken++)
            {
                role = role.Darkened(0.06f);
            }
            link.Ink = role;
            link.Changed();
        }
        _col!.AddChild(line);
        // The line goes above the foot row, which must stay last.
        _col.MoveChild(line, 0);
        _line = line;

        foreach (Node child in _dots!.GetChildren())
        {
            child.QueueFree();
        }
        // A single step shows no dots at all.
        if (of > 1)
        {
            for (int index = 0; index < of; index++)
            {
                _dots.AddChild(new Dot
                {
                    Filled = index < step,
                    CustomMinimumSize = new Vector2(14f, 14f),
                    MouseFilter = MouseFilterEnum.Ignore,
                });
            }
        }

        bool waits = hint != null;
        _hint!.Visible = waits;
        _hintText!.Text = hint?.ToUpperInvariant() ?? "";
        _more!.Visible = false;

        // Stopping the previous tween keeps its callback from showing the arrow over the new line.
        _typing?.Kill();
        _typing = TalkLook.TypeWords(line, text);
        // A waiting hint keeps the arrow hidden, since a key press moves on, not a click.
        _typing.TweenCallback(Callable.From(() => _more.Visible = !waits && more));
    }

    /// A small mark per step. Filled what has been told, ringed what has not: a shape for it and
    /// not only the ink, so a player who cannot tell the two colours apart still sees where they
    /// are.
    private partial class Dot : Control
    {
        public bool Filled;

        public override void _Draw()
        {
            Vector2 middle = Size / 2f;
            // One pixel is kept back so the circle is not clipped at the control's edge; a
            // 14-pixel dot gets radius 6.
            float radius = System.Math.Min(Size.X, Size.Y) / 2f - 1f;
            if (Filled)
            {
                DrawCircle(middle, radius, TalkLook.Ink);
            }
            else
            {
                // The ring sits one more pixel in so its 2-pixel stroke stays inside the same
                // outline as a filled dot.
                DrawArc(middle, radius - 1f, 0f, Mathf.Tau, 24, TalkLook.Slate, 2f, true);
            }
        }
    }
}
