using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>A sheet that lists the courses, grouped by region. Picking one (a tap or a click) raises
/// <see cref="Picked"/>; the caller owns what happens to the answer. Each card shows the course's title, its distance
/// and length, its turn and signature quirk, a miniature of its track, and its terrain strip.</summary>
public partial class CoursePicker : Control
{
    public event Action<CourseInfo> Picked;
    public CourseInfo Current;
    public ContentPack Pack;
    public Action Close;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // Stopping the mouse on the shade and the panel keeps clicks from reaching the menu behind
        // the sheet.
        var shade = new ColorRect { Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f), MouseFilter = MouseFilterEnum.Stop };
        shade.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(shade);
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card());
        panel.SetAnchorsPreset(LayoutPreset.FullRect);
        panel.OffsetLeft = 90;
        panel.OffsetRight = -90;
        panel.OffsetTop = 40;
        panel.OffsetBottom = -40;
        var scale = SheetScale.For(this);
        if (scale.Phone && scale.Wide)
        {
            // Phone landscape: the dialog takes the phone sheet's edges, not the inset card's.
            var (left, top, right, bottom) = MenuSheet.PhoneEdges(this, scale);
            panel.OffsetLeft = left; panel.OffsetRight = -right;
            panel.OffsetTop = top; panel.OffsetBottom = -bottom;
        }
        AddChild(panel);
        var root = MenuStyle.VBox(10);
        panel.AddChild(root);
        var head = MenuStyle.HBox(12);
        root.AddChild(head);
        var title = MenuStyle.Title(GameText.Get("menu.course-picker.title"), 38);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        // The close button and the tap on the shade both go through the optional Close action, so
        // a caller that sets none gets no dismissal.
        head.AddChild(MenuSheet.CloseButton(SheetScale.For(this), () => Close?.Invoke()));
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        root.AddChild(scroll);
        var pad = MenuStyle.Pad(14, 10, 14, 14);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(pad);
        var list = MenuStyle.VBox(10);
        pad.AddChild(list);
        MenuCard first = null;
        // Grouped by region: one heading and one grid of cards per region.
        foreach (var group in CourseInfo.Shown.GroupBy(c => c.RegionName))
        {
            list.AddChild(MenuStyle.Caps(GameText.Format("menu.course-picker.region",
                group.Count(),
                new KeywordArgs().Set("region", group.Key, Tone.Plain)),
                scale.T(13), MenuStyle.AccentText));
            // Phone landscape fits two columns; every other layout uses three.
            var grid = new GridContainer { Columns = scale.Phone && scale.Wide ? 2 : 3, MouseFilter = MouseFilterEnum.Ignore };
            grid.AddThemeConstantOverride("h_separation", 14);
            grid.AddThemeConstantOverride("v_separation", 14);
            list.AddChild(grid);
        foreach (var c in group)
        {
            var card = new MenuCard { Stripe = false, PadX = 16, PadY = 10, Cursor = false,
                CustomMinimumSize = new Vector2(330, 86), SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var cardBox = MenuStyle.VBox(3);
            card.AddChild(cardBox);
            var name = MenuStyle.Title(c.Title, scale.T(19));
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            name.ClipText = true;
            cardBox.AddChild(name);
            // The course's words beside a miniature of its track.
            var doc = MenuStyle.HBox(10);
            cardBox.AddChild(doc);
            var words = MenuStyle.VBox(2);
            words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            doc.AddChild(words);
            words.AddChild(MenuStyle.Body(GameText.Format("menu.course-picker.line",
                new KeywordArgs().Set("distance", CourseInfo.DistanceName(c.Distance), Tone.Plain).Set("length", c.Length.ToString("N0"), Tone.Plain)),
                scale.T(14)));
            // The pack's full course is looked up by key; without a pack or a match the card still
            // shows title, distance line and strip, but no turn, quirk or thumbnail.
            var course = Pack?.Courses.FirstOrDefault(x => x.Key == c.Key);
            if (course != null)
            {
                // The turn and how it reads, then the signature quirk when the course has one.
                words.AddChild(TurnLine(course, scale.T(14), CourseWords.Handed(course)));
                if (CourseWords.Signature(course) is { } quirk)
                    words.AddChild(MenuStyle.Body(quirk, scale.T(14), MenuStyle.Ink));
                doc.AddChild(new CourseThumb { Course = course, Width = 2.2f, Pad = 3, Edge = MenuStyle.Ink,
                    CustomMinimumSize = new Vector2(118, 58) });
            }
            cardBox.AddChild(new CourseStrip { Course = c, Labels = false, CustomMinimumSize = new Vector2(0, 10) });
            grid.AddChild(card);
            // Picked is raised with the course of the card that was chosen.
            var course2 = c;
            card.Chosen += () => Picked?.Invoke(course2);
            // Focus starts on the current course's card; without a match it stays on the first
            // card listed, since the null-coalescing assignment only fills an empty slot.
            if (c.Key == Current?.Key) first = card;
            first ??= card;
        }
        }
        if (first != null)
        {
            // Moves are hushed before the deferred focus grab, so landing focus on the opening
            // card does not play a move sound.
            MenuSound.HushMoves();
            // Deferred so focus is taken once the cards are in the tree and laid out.
            first.CallDeferred(Control.MethodName.GrabFocus);
        }
        MenuSheet.TapToClose(shade, () => Close?.Invoke());
        // Opening is left until every child is built and the close taps are wired.
        MenuSheet.Open(panel, shade);
    }

    /// <summary>A course's turn as a line: its arrow then its words, in the given ink (the accent text by default),
    /// the words fitted to the width they are given (<see cref="MenuStyle.FitWidth"/>).</summary>
    public static Control TurnLine(Course course, int size, string text = null, Color? ink = null)
    {
        var line = MenuStyle.HBox(5);
        line.MouseFilter = MouseFilterEnum.Ignore;
        var turn = ink ?? MenuStyle.AccentText;
        line.AddChild(new TurnArrow { Handed = course.Handed, Ink = turn, CustomMinimumSize = new Vector2(size + 2, size + 2) });
        // The words are fitted to their width with a floor of 10 or 3 under the given size,
        // whichever is larger; size 14 gives 11.
        var words = MenuStyle.FitWidth(MenuStyle.Body(text ?? CourseWords.Line(course), size, turn), Math.Max(10, size - 3));
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(words);
        return line;
    }
}
