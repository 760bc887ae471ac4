/*
 * Draws a bottom tab bar, or a vertical rail, of the tabs in All, hit-tests clicks on them, and
 * slides a selection chip between them. Select sets Selected, _Process eases the fractional _slide
 * toward it each frame, and _Draw reads _slide, so the chip and the lifted label move together.
 * TabRect is the one source of tab geometry for drawing, hit testing and TabScreenRect. A click
 * raises Picked with the tab index but leaves Selected alone; the handler must call Select. The
 * minimum height comes from Rail and Upright only once, in _Ready.
 */
using System;
using Godot;

namespace TorsaTec.Game
{
    /// <summary>Three-tab bar that runs along the bottom edge of the screen.</summary>
    public partial class MenuTabs : Control
    {
        /// <summary>Stable tab ids, in order. Shown labels come from GameText ("menu.tabs.*").</summary>
        public static readonly (string Key, string Label)[] All =
        {
            ("home", "Home"),
            ("race", "Race"),
            ("collection", "Collection"),
        };

        /// <summary>
        /// Returns the key's position in All, falling back to 0 for an unknown key, the same
        /// default as Shown; for example "race" gives 1 and "shop" gives 0.
        /// </summary>
        public static int Index(string key)
        {
            var i = Array.FindIndex(All, t => t.Key == key);
            return i < 0 ? 0 : i;
        }

        /// <summary>
        /// Only Select writes this, and it clamps to 0..All.Length-1.
        /// </summary>
        public int Selected { get; private set; }
        /// <summary>
        /// Carries the index of the clicked tab; raising it does not move the selection.
        /// </summary>
        public event Action<int> Picked;
        public const float BarHeight = 70f;
        /// <summary>Portrait stacks each tab's icon over its label.</summary>
        public const float UprightHeight = 62f;
        public bool Upright;
        /// <summary>Lays the tabs out as a vertical rail for landscape phones.</summary>
        public bool Rail;
        /// <summary>
        /// RailPx scales the rail's fonts, icons, radii and shadows; RailTab and RailGap are used
        /// unscaled.
        /// </summary>
        public float RailTab = 64f, RailGap = 6f, RailPx = 1f;
        /// <summary>
        /// With the defaults: 3 * 64 + 2 * 6 = 204.
        /// </summary>
        public float RailHeight => All.Length * RailTab + (All.Length - 1) * RailGap;
        /// <summary>
        /// Fractional tab index the chip is drawn at; 1.5 puts it halfway between tabs 1 and 2.
        /// </summary>
        private float _slide;
        /// <summary>
        /// -1 means no tab is hovered.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Horizontal margin inside the bar; the landscape 52 leaves room for the key caps, whose
        /// text is fitted to Inner - 22.
        /// </summary>
        private float Inner => Upright ? 4f : 52f;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            CustomMinimumSize = Rail ? new Vector2(0, RailHeight)
                : new Vector2(0, Upright ? UprightHeight : BarHeight);
            // Clears the hover, because no motion event arrives once the pointer has left the
            // control.
            MouseExited += () => { _hover = -1; QueueRedraw(); };
            // Key hints come from Controls.Hint, so the bar repaints when this fires; _ExitTree
            // unsubscribes so the handler does not outlive the node.
            Controls.Changed += QueueRedraw;
        }

        public override void _ExitTree() => Controls.Changed -= QueueRedraw;

        /// <summary>Selects a tab; the chip slides there unless animate is false.</summary>
        public void Select(int i, bool animate = true)
        {
            Selected = Math.Clamp(i, 0, All.Length - 1);
            // Snapping _slide makes _Process return at once, so no slide plays.
            if (!animate) _slide = Selected;
            QueueRedraw();
        }

        /// <summary>In-canvas rect of a tab, for the tour to point at.</summary>
        public Rect2 TabScreenRect(int i) => GetGlobalTransformWithCanvas() * TabRect(i);

        /// <summary>
        /// Takes a float so that _slide yields an in-between rect; positions are linear in i. With
        /// Size.X 400, landscape: w = (400 - 104 - 16) / 3 ≈ 93.3, and tab 1 starts at 52 + 101.3 ≈
        /// 153.3. In the rail, tab 2 starts at y = 2 * 70 = 140.
        /// </summary>
        private Rect2 TabRect(float i)
        {
            if (Rail) return new Rect2(0, i * (RailTab + RailGap), Size.X, RailTab);
            float w = (Size.X - 2f * Inner - 8 * (All.Length - 1)) / All.Length;
            if (!Upright) return new Rect2(Inner + i * (w + 8f), 8f, w, Size.Y - 16f);
            return new Rect2(Inner + i * (w + 8f), 6f, w, Size.Y - 12f);
        }

        public override void _Process(double delta)
        {
            // Stops redrawing once the chip has arrived.
            if (Mathf.IsEqualApprox(_slide, Selected)) return;
            // Speed is 14 tabs per second times the remaining distance, never less than 1, so
            // longer jumps go faster: from 0 to 2, a 1/60 s frame moves 14 * 2 / 60 ≈ 0.47.
            _slide = Mathf.MoveToward(_slide, Selected, (float)delta * 14f * Mathf.Max(1f, Mathf.Abs(Selected - _slide)));
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            // Hover is a mouse affordance; a finger tap must not leave a tab painted highlighted.
            if (e is InputEventMouseMotion && HitTab(((InputEventMouse)e).Position) is int h && h != _hover)
            { _hover = h; QueueRedraw(); }
            // Only a left-button press counts; releases and other buttons fall through unhandled.
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } m) return;
            var i = HitTab(m.Position);
            // Presses between or beside tabs are not accepted, so they reach whatever lies
            // underneath.
            if (i < 0) return;
            // A tap that lands on a tab is ours; swallowing it keeps it off whatever the bar overlaps.
            AcceptEvent();
            Picked?.Invoke(i);
        }

        /// <summary>
        /// Grow(4) widens each target by 4 on every side. The 8 px gap in the bar closes exactly,
        /// while the rail's 6 px gap leaves a 2 px overlap that goes to the lower index by loop
        /// order.
        /// </summary>
        private int HitTab(Vector2 p)
        {
            for (int i = 0; i < All.Length; i++)
                if (TabRect(i).Grow(4f).HasPoint(p)) return i;
            return -1;
        }

        /// <summary>Localised label for a tab key; unknown keys read as Home.</summary>
        public static string Shown(string key) => key switch
        {
            "race" => GameText.Get("menu.tabs.race"),
            "collection" => GameText.Get("menu.tabs.collection"),
            _ => GameText.Get("menu.tabs.home"),
        };

        public override void _Draw()
        {
            // The rail replaces the whole bar drawing, key hints included.
            if (Rail) { DrawRail(); return; }
            var skin = MenuStyle.Skin;
            var bar = new StyleBoxFlat
            {
                BgColor = new Color(MenuStyle.Fill, 0.94f),
                AntiAliasing = true,
                BorderColor = skin.Light ? MenuStyle.Accent : MenuStyle.Stripe,
            };
            bar.SetCornerRadiusAll(MenuStyle.Radius);
            bar.BorderWidthTop = skin.Light ? 3 : 4;
            bar.ShadowColor = skin.Light ? new Color(0.12f, 0.16f, 0.27f, 0.22f) : new Color(0, 0, 0, 0.45f);
            bar.ShadowSize = 10;
            bar.ShadowOffset = new Vector2(0, 5);
            DrawStyleBox(bar, new Rect2(Vector2.Zero, Size));

            // The sliding selection chip, skewed like the buttons.
            var sel = TabRect(_slide);
            // Raises the chip by 10, or 4 when upright, above the tab without changing its height.
            sel.Position += new Vector2(0, Upright ? -4 : -10);
            var chip = new StyleBoxFlat
            {
                BgColor = MenuStyle.AccentFill,
                Skew = new Vector2(MenuStyle.Lean, 0),
                AntiAliasing = true,
                ShadowColor = new Color(MenuStyle.Accent, 0.35f),
                ShadowSize = 10,
                ShadowOffset = new Vector2(0, 6),
            };
            chip.SetCornerRadiusAll(10);
            DrawStyleBox(chip, sel);

            var font = MenuStyle.Display;
            int size = Upright ? 15 : 22;
            for (int i = 0; i < All.Length; i++)
            {
                var r = TabRect(i);
                bool on = i == Selected;
                // Lifts the selected tab's icon and label by the same offset as the chip, scaled
                // by how near _slide is: with Selected 2 and _slide 1.5, landscape gives -10 * 0.5
                // = -5. Other tabs never lift.
                float sink = on ? (Upright ? -4f : -10f) * (1f - Mathf.Min(1f, Mathf.Abs(_slide - i))) : 0f;
                // The hover glow is drawn only on unselected tabs.
                if (!on && i == _hover)
                {
                    var glow = new StyleBoxFlat
                    {
                        BgColor = new Color(MenuStyle.Inset, 0.9f),
                        Skew = new Vector2(MenuStyle.Lean, 0),
                        AntiAliasing = true,
                    };
                    glow.SetCornerRadiusAll(10);
                    DrawStyleBox(glow, r);
                }
                var col = on ? MenuStyle.OnAccent : MenuStyle.Light;
                var label = Shown(All[i].Key).ToUpperInvariant();
                var wide = font.GetStringSize(label, HorizontalAlignment.Left, -1, size);
                if (Upright)
                {
                    // A narrow phone cannot hold three icon+label columns; the label shrinks rather
                    // than running past the tab.
                    int fit = MenuStyle.FitSize(label, font, r.Size.X - 8, size, 10);
                    // Measures again at the shrunken size so centring uses the width actually
                    // drawn.
                    if (fit != size) wide = font.GetStringSize(label, HorizontalAlignment.Left, -1, fit);
                    // The glyph and caption are centred as one stack.
                    var stack = 22f + 2f + size;
                    // Centres a stack of a 22 px icon, a 2 px gap and the text size in the tab.
                    float top = r.Position.Y + (r.Size.Y - stack) / 2f + sink;
                    DrawTextureRect(MenuStyle.Icon(All[i].Key), new Rect2(r.Position.X + (r.Size.X - 22f) / 2f, top, 22, 22), false, col);
                    // The baseline sits 24 below the stack top (icon plus gap) plus the ascent.
                    DrawString(font, new Vector2(r.Position.X + (r.Size.X - wide.X) / 2f, top + 24f + font.GetAscent(size)), label, HorizontalAlignment.Left, -1, fit, col);
                }
                else
                {
                    float icon = 24f, gap = 10f;
                    float cw = icon + gap + wide.X;
                    // Centres icon, gap and label as one block of width cw.
                    float x0 = r.Position.X + (r.Size.X - cw) / 2f, cy = r.Position.Y + r.Size.Y / 2f + sink;
                    DrawTextureRect(MenuStyle.Icon(All[i].Key), new Rect2(x0, cy - icon / 2f, icon, icon), false, col);
                    // Shifts the baseline by half the ascent, minus 3, so the text sits on the
                    // centre line cy.
                    DrawString(font, new Vector2(x0 + icon + gap, cy + font.GetAscent(size) / 2f - 3f), label,
                        HorizontalAlignment.Left, -1, size, col);
                }
            }
            // Key hints only show in landscape, and only where the screen shows keys.
            if (Upright || !PhoneScreen.KeysShown) return;
            // Caps sit 12 in from each edge, inside the Inner margin; the right cap grows leftward
            // from its edge.
            DrawKey(Controls.Hint("tab-prev"), 12f, false);
            DrawKey(Controls.Hint("tab-next"), Size.X - 12f, true);
        }

        /// <summary>Vertical rail layout for landscape phones.</summary>
        private void DrawRail()
        {
            bool light = MenuStyle.Skin.Light;
            // Corner radius shared by tab boxes and chip, for example 18 when RailPx is 1.5.
            int px = (int)Math.Round(12f * RailPx);
            var chipBg = light ? MenuStyle.Navy : MenuStyle.Ink;
            var chipFg = light ? Colors.White : MenuStyle.Fill;
            for (int i = 0; i < All.Length; i++)
            {
                var r = TabRect(i);
                var box = new StyleBoxFlat
                {
                    BgColor = new Color(i == _hover ? MenuStyle.Inset : MenuStyle.Fill, 0.96f),
                    AntiAliasing = true,
                    BorderColor = new Color(MenuStyle.Muted, light ? 0.45f : 0.6f),
                    BorderWidthBottom = (int)Math.Max(2, Math.Round(2f * RailPx)),
                    ShadowColor = light ? new Color(0.12f, 0.16f, 0.27f, 0.20f) : new Color(0, 0, 0, 0.45f),
                    ShadowSize = (int)(6f * RailPx),
                    ShadowOffset = new Vector2(0, 2f * RailPx),
                };
                box.SetCornerRadiusAll(px);
                DrawStyleBox(box, r);
            }
            var sel = new StyleBoxFlat { BgColor = chipBg, AntiAliasing = true };
            sel.SetCornerRadiusAll(px);
            // The chip is drawn after every box so it covers the tab it is over.
            DrawStyleBox(sel, TabRect(_slide));

            var font = MenuStyle.Display;
            float icon = 24f * RailPx;
            float gap = 3f * RailPx;
            int baseSize = (int)Math.Round(12.5f * RailPx);
            int minSize = (int)Math.Round(11f * RailPx);
            for (int i = 0; i < All.Length; i++)
            {
                var r = TabRect(i);
                // The colour flips when the chip passes the halfway point, following _slide rather
                // than Selected.
                var col = Mathf.Abs(_slide - i) < 0.5f ? chipFg : MenuStyle.Ink;
                var label = Shown(All[i].Key).ToUpperInvariant();
                // Shrinks from baseSize down to minSize so the label fits the tab width less 8 *
                // RailPx of padding.
                int size = MenuStyle.FitSize(label, font, r.Size.X - 8f * RailPx, baseSize, minSize);
                var wide = font.GetStringSize(label, HorizontalAlignment.Left, -1, size);
                // Centres icon, gap and one line of text vertically.
                float stackTop = r.Position.Y + (r.Size.Y - icon - gap - font.GetHeight(size)) / 2f;
                DrawTextureRect(MenuStyle.Icon(All[i].Key),
                    new Rect2(r.Position.X + (r.Size.X - icon) / 2f, stackTop, icon, icon), false, col);
                // Keeps the label at least 4 * RailPx from the left, and the width limit clips any
                // overrun.
                DrawString(font, new Vector2(r.Position.X + Math.Max(4f * RailPx, (r.Size.X - wide.X) / 2f),
                    stackTop + icon + gap + font.GetAscent(size)),
                    label, HorizontalAlignment.Left, r.Size.X - 8f * RailPx, size, col);
            }
        }

        /// <summary>A key-cap chip at the bar's edge showing the key that switches tabs.</summary>
        private void DrawKey(string key, float edge, bool fromRight)
        {
            // An empty hint draws no cap.
            if (key == "") return;
            var font = MenuStyle.Data;
            // In landscape the text must fit 52 - 22 = 30, from size 13 down to 9.
            int size = MenuStyle.FitSize(key, font, Inner - 22f, 13, 9);
            var w = font.GetStringSize(key, HorizontalAlignment.Left, -1, size).X;
            // The cap is at least 26 wide; otherwise it is the text plus 5 on each side.
            var cw = Math.Max(26f, w + 10f);
            // Centres the 24-high cap vertically in the bar.
            var pos = new Vector2(fromRight ? edge - cw : edge, Size.Y / 2f - 12f);
            var cap = new StyleBoxFlat
            {
                BgColor = MenuStyle.Skin.Light ? MenuStyle.Navy : new Color("e9ecf3"),
                BorderColor = new Color(0, 0, 0, 0.35f),
                BorderWidthBottom = 3,
                AntiAliasing = true,
            };
            cap.SetCornerRadiusAll(6);
            DrawStyleBox(cap, new Rect2(pos, new Vector2(cw, 24)));
            // The baseline 17 into the 24-high cap roughly centres the text.
            DrawString(font, pos + new Vector2((cw - w) / 2f, 17f), key, HorizontalAlignment.Left, -1, size,
                MenuStyle.Skin.Light ? Colors.White : new Color("1b1d24"));
        }
    }
}
