using Godot;

namespace TorsaTec.Game;

// Whisker Camp's stations, measured off the picture.
//
// The camp is drawn at two times its layout size: its pixels lie whole,
// its text stays sharp, and the garden can be as large as it likes
// without cramping the controls. Positions below are in that drawn
// size; ToScreen is the one place the two are brought together.
//
// Walked shapes are `Vector2[]` and belong with the layout.
public static class CampLayout
{
    /// <summary>
    /// Every position below is multiplied by this in ToScreen; changing it moves every station.
    /// </summary>
    public const int CampScale = 2;
    public const int StageScale = 3;

    public const string Dir = "res://content/camp";
    /// <summary>
    /// Applied after scaling, so it is in screen pixels and not in layout units.
    /// </summary>
    public const float CampShiftX = -8f;

    // The pace a cat runs a trail at.
    public const float RunSpeed = 80f;

    /// <summary>
    /// Drawn-size point to screen: (34, 162) becomes (34*2 - 8, 162*2) = (60, 324). The shift
    /// applies to X only, after scaling.
    /// </summary>
    public static Vector2 ToScreen(Vector2 p) => new Vector2(p.X * CampScale + CampShiftX, p.Y * CampScale);

    /// <summary>
    /// Sign, Slots and Tag are in layout size. The Path points lie further out and are read the
    /// same way, running from the camp's middle to the sign, so the last point sits nearest the
    /// sign.
    /// </summary>
    public sealed record Trail(Vector2 Sign, Vector2[] Slots, Vector2 Tag, Vector2[] Path);

    // Every path runs from the middle of the camp out to its sign.
    public static readonly Trail[] Trails =
    [
        new Trail(new Vector2(34f, 162f), new Vector2[] { new Vector2(62f, 178f), new Vector2(86f, 190f), new Vector2(40f, 196f), new Vector2(110f, 176f), new Vector2(68f, 206f), new Vector2(112f, 196f) }, new Vector2(4f, 214f), new Vector2[] { new Vector2(300f, 205f), new Vector2(180f, 190f), new Vector2(80f, 176f) }),
        new Trail(new Vector2(226f, 54f), new Vector2[] { new Vector2(256f, 72f), new Vector2(232f, 84f), new Vector2(280f, 86f), new Vector2(206f, 72f), new Vector2(256f, 98f), new Vector2(282f, 110f) }, new Vector2(150f, 112f), new Vector2[] { new Vector2(312f, 186f), new Vector2(270f, 130f), new Vector2(240f, 84f) }),
        new Trail(new Vector2(494f, 50f), new Vector2[] { new Vector2(470f, 66f), new Vector2(494f, 78f), new Vector2(446f, 80f), new Vector2(516f, 66f), new Vector2(470f, 94f), new Vector2(518f, 90f) }, new Vector2(420f, 108f), new Vector2[] { new Vector2(350f, 186f), new Vector2(420f, 120f), new Vector2(472f, 76f) }),
        new Trail(new Vector2(560f, 186f), new Vector2[] { new Vector2(534f, 206f), new Vector2(560f, 214f), new Vector2(510f, 216f), new Vector2(584f, 206f), new Vector2(536f, 230f), new Vector2(584f, 230f) }, new Vector2(470f, 240f), new Vector2[] { new Vector2(372f, 206f), new Vector2(460f, 202f), new Vector2(530f, 204f) }),
        new Trail(new Vector2(538f, 318f), new Vector2[] { new Vector2(464f, 254f), new Vector2(442f, 247f), new Vector2(486f, 262f), new Vector2(420f, 240f), new Vector2(462f, 270f), new Vector2(507f, 270f) }, new Vector2(439f, 333f), new Vector2[] { new Vector2(360f, 236f), new Vector2(400f, 232f), new Vector2(440f, 250f) }),
    ];

    /// <summary>
    /// Racer sits 24 above Fire, so the racer stands just behind the flames.
    /// </summary>
    public static readonly Vector2 Fire = new Vector2(330, 222);
    public static readonly Vector2 Racer = new Vector2(330, 198);
    // Home, tent, table and name plate are all drawn now — on their
    // clearings. The anchors are the clearings' centres.
    public static readonly Vector2 Tent     = new Vector2(96, 128);
    // Each cat vanishes at the tent entrance, so the door and the burst
    // of dust are the same place.
    public static readonly Vector2 TentDoor = new Vector2(100, 136);
    /// <summary>
    /// Picnic seats are grouped around this point, from 74 to 204 across and 268 to 318 down.
    /// </summary>
    public static readonly Vector2 Table    = new Vector2(150, 292);
    /// <summary>
    /// Board shares its X, 330, with Fire and Racer, so all three stand on one vertical line.
    /// </summary>
    public static readonly Vector2 Board    = new Vector2(330, 108);

    // Daring — the cats sit round the fire before they run.
    public static readonly Vector2[] Fireside =
    {
        new Vector2(280, 236), new Vector2(380, 236),
        new Vector2(300, 256), new Vector2(362, 256),
        new Vector2(270, 210), new Vector2(390, 210),
    };

    // Around the table.
    public static readonly Vector2[] Picnic =
    {
        new Vector2(118, 302), new Vector2(182, 302), new Vector2(150, 318), new Vector2(96, 284), new Vector2(204, 284), new Vector2(150, 268), new Vector2(74, 304),
    };

    /// <summary>
    /// There are six run slots to match the six slots each trail has.
    /// </summary>
    private static readonly Vector2[] RunSlots =
    {
        new Vector2(282, 128), new Vector2(188, 126), new Vector2(140, 158),
        new Vector2(326, 156), new Vector2(236, 110), new Vector2(92, 128),
    };

    private static readonly Vector2[] RoomSlots =
    {
        new Vector2(282, 160), new Vector2(150, 156), new Vector2(324, 128),
        new Vector2(108, 124), new Vector2(216, 116), new Vector2(366, 160),
    };

    // The daring posts. Picture is the finished illustration (drawn at
    // StageScale); Falls puts a screen in the background to look into.
    public sealed record Stage(string Picture, bool Runs, int Row, string[] Beat, Vector2 Racer, Vector2[] Slots, bool Falls = false);

    /// <summary>
    /// Stages that share a slot array share one instance, so writing into one stage's Slots changes
    /// every stage that uses it.
    /// </summary>
    public static readonly Stage[] Stages =
    [
        new Stage("dash-track",  true,  2, ["Walk"],          new Vector2(236, 156), RunSlots, Falls: false),
        new Stage("long-trail",  true,  2, ["Walk"],          new Vector2(236, 156), RunSlots, Falls: false),
        new Stage("dojo",        false, 0, ["Idle", "Charge"],    new Vector2(216, 172), RoomSlots, Falls: false),
        new Stage("waterfall",   false, 0, ["Idle", "Hop"],     new Vector2(216, 172), RoomSlots, Falls: true),
        new Stage("shrine",      false, 4, ["Idle", "Charge"],   new Vector2(216, 172), RoomSlots, Falls: false),
    ];

    // Size of the drawn camp, and its pictures on it.
    public static readonly Vector2 FrameSize   = new Vector2(1280, 720);
    /// <summary>
    /// Twice the layout size: 648 by 360 is CampScale times 324 by 180.
    /// </summary>
    public static readonly Vector2 CampPicture = new Vector2(648, 360);
    /// <summary>
    /// 432 by 240 is StageScale times 144 by 80.
    /// </summary>
    public static readonly Vector2 StagePicture = new Vector2(432, 240);

    // The margin a picture leaves around what it is drawn inside, halved
    // so the picture sits centred.
    public static Vector2 Margin(Texture2D picture, Vector2 inside) => ((picture.GetSize() - inside) / 2f).Floor();

    // Every view's screen is the same size, so every card stands on one frame,
    // centred on the screen.
    public static void Frame(Control c)
    {
        c.SetAnchorsPreset(Control.LayoutPreset.Center);
        // Growing both ways keeps the frame centred if its minimum size ever pushes past the
        // offsets.
        c.GrowHorizontal = c.GrowVertical = Control.GrowDirection.Both;
        // Offsets are half the frame either way from the centre anchor, so a 1280 by 720 frame
        // spans -640..640 and -360..360 whatever the screen size.
        c.OffsetLeft = -FrameSize.X / 2f; c.OffsetTop = -FrameSize.Y / 2f;
        c.OffsetRight = FrameSize.X / 2f; c.OffsetBottom = FrameSize.Y / 2f;
    }

    // Every view's wrap is the whole frame and runs past it by Overscan
    // on every side.
    public static T Bleed<T>(T c) where T : Control
    {
        // The preset resets anchors and offsets first; the overscan offsets must come after it or
        // they would be overwritten.
        c.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Left and top take the negative value and right and bottom the positive, so the wrap runs
        // 2400 past every edge.
        c.OffsetLeft = -Overscan; c.OffsetTop = -Overscan;
        c.OffsetRight = Overscan; c.OffsetBottom = Overscan;
        return c;
    }

    // A picture stretches past the frame by this much either way.
    const float Overscan = 2400f;

    // The rectangle of the screen, drawn in a camera space — taken
    // back out through its transform, so it reads the same from a
    // camera behind.
    public static Rect2 ScreenIn(CanvasItem c) => c.GetGlobalTransform().AffineInverse() * c.GetViewportRect();

    // The screen's safe area, inset a little.
    public static Rect2 PhoneSheet(CanvasItem c)
    {
        // Passing 0 asks for the safe area with no extra margin; the inset is added here instead.
        var viewport = PhoneScreen.SafeRect(c, 0f);
        // The inset is 10 on each side and 8 top and bottom, so the size shrinks by twice that: 20
        // and 16. A safe area narrower than that gives a negative size.
        return new Rect2(viewport.Position.X + 10f, viewport.Position.Y + 8f, viewport.Size.X - 20f, viewport.Size.Y - 16f);
    }
}
