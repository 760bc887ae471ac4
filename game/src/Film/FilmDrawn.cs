/*
 * Draws a film shot's hand-made pieces in two layers. The picture is painted in game pixels into
 * an offscreen viewport, which a sprite scales up by Texel with nearest filtering; the words are
 * drawn at screen resolution on top. A caller invokes Show once per frame with the shot, its
 * elapsed time, the view size and an optional track projector. Show stores that clock, sizes the
 * canvas, then updates the node-backed pieces (card, logo, cutaway framing, push wash) before
 * queueing both redraws. The Paint and PaintWords callbacks then dispatch each piece by its Kind,
 * reading the state Show left in _t, _view, _cells and _cut. Baked textures and loaded sprites are
 * cached, and the cell-size bakes are rebuilt when the view changes.
 */
using System;
using System.Collections.Generic;
using Godot;
namespace TorsaTec.Game.Film
{
    /// The embedded drawn cut in Sketch: no video anywhere. Pictures render into a small pixel-art viewport that is
    /// scaled up with nearest filtering, so everything lands on the game's own pixel grid; words come from the game's
    /// own font. Presentation only.
    public sealed partial class FilmDrawn : Control
    {
        /// Texel size of the picture layer: screen pixels per game pixel.
        const int Texel = 4;
        /// How long things take to travel in, and how high a panel starts, as a share of the field.
        const float Arrive = 0.2f;
        /// The lean of a panel's top edge, in rows per column.
        const float Tilt = 0.08f;
        /// The slope of a panel's cut-off side.
        const float Slant = 0.22f;
        /// What this layer draws.
        public enum Part { All, Picture, Words }
        /// <summary>
        /// Selects which layer this instance draws. All (the enum default) draws both; Picture
        /// suppresses the words and Words suppresses the picture. When picture is off, Show stops
        /// the viewport and the full-screen flash rectangles are skipped.
        /// </summary>
        public Part Draws { get; set; }
        bool DrawsPicture => Draws != Part.Words;
        bool DrawsWords => Draws != Part.Picture;
        /// <summary>
        /// _canvas is the low-resolution render target and _painter draws into it through Paint.
        /// _show displays the canvas texture scaled up, _ui draws words through PaintWords, and
        /// _wash is a full-screen tint that push pieces set.
        /// </summary>
        SubViewport _canvas; Sketch2D _painter; Sprite2D _show; Sketch _ui; ColorRect _wash;
        /// The card and logo sit at screen resolution over the pixel picture.
        Control _cardHolder; CareerCompanionCard _card; Sketch _glint; string _cardWho;
        /// <summary>
        /// The content pack and the career content are loaded lazily, on the first Find call and
        /// the first partner card respectively, and are then reused.
        /// </summary>
        TorsaTec.Sim.ContentPack _pack; TorsaTec.Career.CareerContent _career; Font _font, _plain;
        /// Projects a track position into the picture; without one the photo finish draws no line.
        Func<float, float, float, Vector2?> _project;
        /// The stage the placement shown right now plays on, and the film moment it was looked up for.
        CutawayScene _scene; string _sceneKey; (FilmPiece Piece, float U)? _cut;
        /// <summary>
        /// _dawn and _motes are rebuilt whenever _dawnFor differs from the cell size; _grit is
        /// created once, on the first claws piece.
        /// </summary>
        Texture2D _dawn; SignatureArt.Embers _motes, _grit;
        TitleLogo _logo; Texture2D _backdrop; SignatureArt.Embers _embers;
        /// <summary>
        /// _t is the shot's elapsed time in seconds as passed to Show, _view is the screen size in
        /// pixels, and _cells is the picture size in game pixels.
        /// </summary>
        FilmShot _shot; float _t; Vector2 _view; Vector2I _cells;
        /// <summary>
        /// (-1, -1) never equals a real cell size, so the first use of each bake always builds it.
        /// </summary>
        Vector2I _dawnFor = new(-1, -1), _sceneBaked = new(-1, -1), _backdropFor = new(-1, -1);
        /// <summary>
        /// Shot progress from 0 to 1. The 0.01 s floor keeps a zero duration from dividing by zero;
        /// for example, _t 1.5 over a 3 s shot gives 0.5.
        /// </summary>
        float U => Mathf.Clamp(_t / (float)Math.Max(0.01, _shot.Duration), 0, 1);
        /// <summary>
        /// Doubled sprite frames keyed by cast and frame. _boxes holds each cast's frame-zero used
        /// rectangle inside the doubled image, so every frame is cropped to the same box.
        /// </summary>
        readonly Dictionary<(string, int), Texture2D> _smooth = new();
        readonly Dictionary<string, Rect2I> _boxes = new();
        /// Every glowing eye in a sprite, once each.
        readonly Dictionary<string, Rect2?[]> _eyes = new();
        /// <summary>
        /// Portrait textures and their white silhouettes, keyed by the "species/expression" face
        /// string. Null results are cached as well.
        /// </summary>
        readonly Dictionary<string, Texture2D> _faces = new(), _whiteFaces = new();
        /// <summary>
        /// Front sprites are stored under the plain key and back sprites under "back/" plus the
        /// key, both in this one dictionary.
        /// </summary>
        readonly Dictionary<string, BattleSprite> _sprites = new();
        /// <summary>
        /// _strips holds gradient strips keyed by "hex/height". _streaks holds streak sets keyed by
        /// a hash of colour and cell size, so a resize builds new ones.
        /// </summary>
        readonly Dictionary<string, Texture2D> _strips = new();
        readonly Dictionary<int, SignatureArt.Streaks> _streaks = new();
        /// <summary>
        /// Palette for the close-up hand on the rail drawn by PaintGrip.
        /// </summary>
        static readonly Color Skin = SignatureArt.Rgb(0xF0, 0xC0, 0x98), SkinLit = SignatureArt.Rgb(0xFF, 0xE2, 0xC4),
            SkinShade = SignatureArt.Rgb(0xCE, 0x92, 0x70), SkinDeep = SignatureArt.Rgb(0x9E, 0x62, 0x4C),
            SkinLine = SignatureArt.Rgb(0x3E, 0x1E, 0x1C), Pale = SignatureArt.Rgb(0xFF, 0xEE, 0xDC),
            Sleeve = SignatureArt.Rgb(0x28, 0x38, 0x70), SleeveShade = SignatureArt.Rgb(0x18, 0x20, 0x4A),
            SleeveLit = SignatureArt.Rgb(0x62, 0x80, 0xCC), Cuff = SignatureArt.Rgb(0x46, 0x5E, 0xA8),
            RailLight = SignatureArt.Rgb(0xEC, 0xF0, 0xF6), RailMid = SignatureArt.Rgb(0xA6, 0xAE, 0xBE),
            RailDark = SignatureArt.Rgb(0x60, 0x68, 0x7A), RailLine = SignatureArt.Rgb(0x1E, 0x22, 0x30);

        /// <summary>
        /// Builds the child tree once. Later children draw over earlier ones, so the order is wash,
        /// then picture sprite, then the card and logo holder, then the words on top; the viewport
        /// itself draws nothing directly.
        /// </summary>
        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsPreset(LayoutPreset.FullRect);
            // The viewport starts stopped at 320x180. Show resizes it and switches rendering on
            // only while picture pieces are live, and its nearest default filter keeps the sprites
            // inside it pixel-sharp.
            _canvas = new SubViewport { TransparentBg = true, Disable3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
                CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest, Size = new Vector2I(320, 180) };
            AddChild(_canvas);
            _wash = new ColorRect { MouseFilter = MouseFilterEnum.Ignore, Color = new Color(0, 0, 0, 0) };
            _wash.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(_wash);
            _painter = new Sketch2D { Paint = Paint };
            _canvas.AddChild(_painter);
            // Shows the viewport's texture with its top-left at the origin; Show sets its region
            // and its scale every frame.
            _show = new Sprite2D { Texture = _canvas.GetTexture(), Centered = false, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
            AddChild(_show);
            _cardHolder = new Control { MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_cardHolder);
            _ui = new Sketch { MouseFilter = MouseFilterEnum.Ignore, Paint = PaintWords };
            _ui.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(_ui);
            _font = GD.Load<Font>("res://content/fonts/Kanit-BlackItalic.ttf");     // the game's own display font
            _plain = GD.Load<Font>("res://content/fonts/Kanit-Bold.ttf");
            // Stays hidden until Show receives a shot that has drawn pieces.
            Visible = false;
        }

        /// Shows the current film moment's drawn pieces; with none the layer hides and stops rendering.
        public void Show(FilmShot s, double dt, Vector2 view, Func<float, float, float, Vector2?> project = null)
        {
            // A null shot, or one whose Drawn list is empty or null, counts as nothing to draw.
            _shot = s?.Drawn is { Count: > 0 } ? s : null;
            Visible = _shot != null;
            if (_shot == null)
            {
                _canvas.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
                if (_card != null) _card.Visible = false;
                if (_logo != null) _logo.Visible = false;
                return;
            }
            // dt is stored directly as the shot clock, so every timing below compares it with
            // piece times such as At and Turn.
            _t = (float)dt; _view = view;
            _project = project;
            Position = Vector2.Zero; Size = view; _wash.Size = view;
            // One cell per Texel screen pixels, rounded up so the picture covers the whole view.
            // For example, 1280x720 gives 320x180 and 1366x768 gives 342x192.
            var cells = new Vector2I(Mathf.CeilToInt(view.X / Texel), Mathf.CeilToInt(view.Y / Texel));
            // The canvas keeps four spare cells on each axis beyond what the region shows.
            // Resizing only on change avoids reallocating the render target every frame.
            var canvas = cells + new Vector2I(4, 4);     // the edge extends; tips do not poke past it
            if (_canvas.Size != canvas) _canvas.Size = canvas;
            _cells = cells;
            // With only words drawn, the picture, wash and card are hidden and the viewport stops
            // rendering, but the words layer is still redrawn.
            _show.Visible = _wash.Visible = _cardHolder.Visible = DrawsPicture;
            if (!DrawsPicture) { _canvas.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled; _ui.QueueRedraw(); return; }
            _canvas.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            // The region and scale are reset every frame because a live cutaway overwrites them
            // below. When no cutaway runs, the view falls back to the full cell grid at Texel.
            _show.RegionEnabled = true; _show.RegionRect = new Rect2(Vector2.Zero, cells);
            _show.Scale = new Vector2(Texel, Texel);        // pixel art on the screen grid
            bool sawCard = false, sawLogo = false;
            // The wash and the live cutaway are cleared every frame, so they only hold while a
            // piece keeps setting them; when several pieces set them, the later one in the list
            // wins.
            _wash.Color = new Color(0, 0, 0, 0); _cut = null;
            // Only pieces that drive nodes or shared state are handled here; everything painted in
            // cells is left to Paint, which runs after this has set _cut and the region.
            foreach (var p in _shot.Drawn) switch (p.Kind)
            {
                case "partner": Partner(p); sawCard = true; break;
                case "logo": Logo(p); sawLogo = true; break;
                case "cutaway": Cutaway(p); break;
                case "push":
                    // The push wash fades in over 0.12 s to alpha 0.62, with the Slant constant
                    // (0.22) used as its red. For example, 0.06 s after At its alpha is 0.31.
                    if (_t >= p.At) _wash.Color = new Color(Slant, 0.04f, 0.02f, 0.62f * Mathf.Min(1, (_t - p.At) / 0.12f));
                    break;
            }
            // The card and logo nodes persist between shots, so they are hidden whenever no piece
            // of their kind is present this frame.
            if (!sawCard && _card != null) _card.Visible = false;
            if (!sawLogo && _logo != null) _logo.Visible = false;
            // Both redraws are queued only after all state for this frame is set, so the paint
            // callbacks see the current clock and cutaway.
            _painter.QueueRedraw(); _ui.QueueRedraw();
        }

        /// <summary>
        /// Runs inside the viewport in cell units. Pieces paint in list order, so later pieces land
        /// over earlier ones.
        /// </summary>
        void Paint(Sketch2D c)
        {
            if (_shot?.Drawn == null) return;
            foreach (var p in _shot.Drawn) switch (p.Kind)
            {
                case "cutin": PaintCutIn(c, p); break;
                case "push": PaintPush(c, p); break;
                case "partner": PaintPartner(c, p); break;
                case "faceoff": PaintFaceOff(c, p); break;
                case "embers": PaintEmbers(c, p); break;
                case "window": PaintWindow(c, p); break;
                case "claws": PaintClaws(c, p); break;
                case "grip": PaintGrip(c, p); break;
                case "shoulder": PaintShoulder(c, p); break;
                case "row": PaintRow(c, p); break;
                case "cutaway":
                    // The stage or the close plays only for the piece the current moment was looked up for.
                    if (_cut is { } live && ReferenceEquals(live.Piece, p) && _scene != null)
                        if (p.Part == "close") _scene.PaintClose(c, live.U); else _scene.PaintStage(c, live.U);
                    break;
            }
        }
        /// A dawn window: the sun rising behind the frame, the cast looking out, a glint in its eye once the light is up.
        void PaintWindow(Sketch2D c, FilmPiece p)
        {
            // The dawn gradient and its motes are baked at the current cell size and rebuilt only
            // when that size changes.
            int w = _cells.X, h = _cells.Y;
            if (_dawnFor != _cells)
            {
                var b = new SignatureArt.Bake(w, h);
                b.Gradient(0, h, SignatureArt.Rgb(0x2C, 0x2A, 0x60), SignatureArt.Rgb(0x62, 0x42, 0x84), SignatureArt.Rgb(0xBC, 0x62, 0x84),
                    SignatureArt.Rgb(0xF2, 0x96, 0x70), SignatureArt.Rgb(0xFF, 0xCC, 0x8A));
                _dawn = b.Texture(); _dawnFor = _cells;
                _motes = new SignatureArt.Embers(36, new Rect2(w * 0.38f, h * 0.2f, w * 0.6f, h * 0.7f), 41, 2, 7,
                    SignatureArt.Rgb(0xFF, 0xE6, 0xB4), SignatureArt.Rgb(0xFF, 0xD6, 0x96), SignatureArt.Rgb(0xFF, 0xF4, 0xD6));
            }
            float u = U;
            c.DrawTexture(_dawn, Vector2.Zero);
            var pen = new PixelPen(c);
            // The sun climbs 16 cells over the shot. It sits at 90% of the height at u = 0 and 16
            // cells higher at u = 1.
            var sun = new Vector2(Mathf.Round(w * 0.7f), Mathf.Round(h * 0.9f - u * 16));
            // The discs go from the largest to the smallest so each brighter, smaller disc paints
            // over the last one.
            pen.Disc(sun, 44, SignatureArt.Rgb(0xFA, 0xB2, 0x7C));
            pen.Disc(sun, 34, SignatureArt.Rgb(0xFF, 0xC6, 0x88));
            pen.Disc(sun, 25, SignatureArt.Rgb(0xFF, 0xE2, 0xA4));
            pen.Disc(sun, 18, SignatureArt.Rgb(0xFF, 0xF4, 0xCE));
            var frame = SignatureArt.Rgb(0x2E, 0x1A, 0x1E);
            // The window frame: a 14-cell left post with a lit edge, a 7-cell mullion at 24% of
            // the width, and a 14-cell sill along the bottom.
            c.DrawRect(new Rect2(0, 0, 14, h), frame);
            c.DrawRect(new Rect2(14, 0, 2, h), SignatureArt.Rgb(0x60, 0x34, 0x30));
            c.DrawRect(new Rect2(Mathf.Round(w * 0.24f), 0, 7, h), frame);
            c.DrawRect(new Rect2(Mathf.Round(w * 0.24f) + 7, 0, 1, h), SignatureArt.Rgb(0x96, 0x52, 0x40));
            c.DrawRect(new Rect2(0, h - 14, w, 14), frame);
            c.DrawRect(new Rect2(0, h - 14, w, 2), SignatureArt.Rgb(0xD6, 0x84, 0x5C));
            // With no cast given, the piece falls back to the "charmander" key.
            string who = p.Who.Length != 0 ? p.Who[0] : "charmander";
            // The back sheet is preferred when the pack has one. Only that back sprite is drawn
            // flipped, which is why the eye box below is mirrored only in that case.
            bool back = Back(who) != null;
            var sprite = back ? Back(who) : Sprite(who);
            if (sprite == null) return;
            int f = SignatureArt.Step(_t, 10);
            // Placed left of the mullion, the sprite drifts 6 cells further left over the shot.
            var at = new Vector2(Mathf.Round(w * 0.42f - 88 - u * 6), Mathf.Round(h * 0.38f - 36));
            // The sprite is drawn at 4x: two warm passes offset by a quarter pixel first, then the
            // body in a cool tint over them.
            c.DrawSetTransform(at, 0, new Vector2(4, 4));
            sprite.Draw(c, f, new Vector2(0.25f, 0), SignatureArt.Rgb(0xFF, 0xC4, 0x7C), true, flip: back);
            sprite.Draw(c, f, new Vector2(0.25f, -0.25f), SignatureArt.Rgb(0xFF, 0xE4, 0xAA), true, flip: back);
            sprite.Draw(c, f, Vector2.Zero, new Color(0.84f, 0.76f, 0.8f), flip: back);
            c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            // The eye glint ramps in from u = 0.42 to u = 0.54; at u = 0.48 it is 0.5.
            float glow = Mathf.Clamp((u - 0.42f) / 0.12f, 0, 1);
            if (glow > 0 && Eye((back ? "back/" : "") + who, sprite, f) is { } eye)
            {
                // Because a back sprite is drawn flipped, the found box is mirrored across the
                // sprite's width so the spark lands on the drawn eye.
                var box = back ? new Rect2(sprite.Size.X - 1 - eye.End.X, eye.Position.Y, eye.Size) : eye;
                // The spark sits at the eye box's top-right corner, scaled by 4 to match the
                // sprite's transform, plus one cell.
                var spark = at + new Vector2(box.End.X - 1, box.Position.Y + 1) * 4 + new Vector2(1, 1);
                // The spark pulses between about 2 and 5 cells. At full glow, sin = 1 gives 5, and
                // sin = -1 gives 2 + 3 × 0.6 = 3.8, which rounds to 4.
                int size = (int)Mathf.Round(2 + 3 * glow * (0.8f + 0.2f * Mathf.Sin(_t * 9)));
                pen.Sparkle(spark, size, new Color(1, 1, 1, glow), SignatureArt.Rgb(0xFF, 0xF0, 0xC8));
            }
            _motes.Draw(c, _t, Vector2.Zero, 3);
        }
        /// Where a sprite's eye sits in a frame, found by its eye colours once per sprite; null when it has none.
        Rect2? Eye(string who, BattleSprite sprite, int frame)
        {
            // Boxes are found once per key, where back sprites use the "back/" key so the two
            // sheets do not share results. The frame index wraps with PosMod, an empty result
            // gives null, and single entries may themselves be null.
            if (!_eyes.TryGetValue(who, out var boxes))
                _eyes[who] = boxes = sprite.Find(new HashSet<uint> { 0x083A8Cu, 0x198CB5u, 0x31ADEFu }, new Rect2I(0, 0, sprite.Size.X, sprite.Size.Y), true);
            return boxes.Length != 0 ? boxes[Mathf.PosMod(frame, boxes.Length)] : null;
        }
        /// The cast digging in: its smoothed sprite over a shadow, dust puffing out at its feet and grit flying.
        void PaintClaws(Sketch2D c, FilmPiece p)
        {
            // Every size here is in cells; the sprite is drawn from the doubled texture at a
            // further 4x.
            int w = _cells.X, h = _cells.Y;
            string who = p.Who.Length != 0 ? p.Who[0] : "charmander";
            var sprite = Sprite(who); if (sprite == null) return;
            // The grit is created on the first call, sized to the cells at that moment, and kept.
            _grit ??= new SignatureArt.Embers(60, new Rect2(w * 0.2f, h * 0.5f, w * 0.6f, h * 0.5f), 17, 60, 120,
                SignatureArt.Rgb(0x78, 0x50, 0x34), SignatureArt.Rgb(0x5C, 0x3C, 0x28), SignatureArt.Rgb(0xD6, 0xAC, 0x7C));
            var (tex, box) = Smooth(who, sprite, SignatureArt.Step(_t, 12));
            // The source rectangle widens the frame-zero box by 2 on each side, 2 above and 1
            // below, so the rounded edges made by Smooth are not clipped.
            var src = new Rect2(box.Position.X - 2, box.Position.Y - 2, box.Size.X + 4, box.Size.Y + 3);
            // A one-cell jolt on every third step of SignatureArt.Step(_t, 16).
            int shake = SignatureArt.Step(_t, 16) % 3 == 0 ? 1 : 0;
            float ground = h - 12;
            // Centred across the width with its base resting on the ground row 12 cells above the
            // bottom.
            var at = new Vector2(Mathf.Round(w / 2f - src.Size.X * 4 / 2f), Mathf.Round(ground - src.Size.Y * 4) + shake);
            var pen = new PixelPen(c);
            pen.Oval(new Vector2(w / 2f, ground + 1), new Vector2(src.Size.X * 4 * 0.42f, 5), new Color(0.24f, 0.15f, 0.1f, 0.45f));
            c.DrawTextureRectRegion(tex, new Rect2(at, src.Size * 4), src);
            // Seven dust puffs, each cycling through a 0..1 life at 2.4 cycles per second, offset
            // 0.31 apart. Their positions are spread by the golden-ratio fraction across 12%–88%
            // of the sprite width; i = 1 gives 0.12 + 0.76 × 0.618 ≈ 0.59, so it drifts right.
            for (int i = 0; i < 7; i++)
            {
                float life = Mathf.PosMod(_t * 2.4f + i * 0.31f, 1);
                float across = 0.12f + 0.76f * (i * 0.618f % 1);
                float x = at.X + src.Size.X * 4 * across;
                float side = across < 0.5f ? -1 : 1;
                var puff = new Vector2(x + side * life * 22, ground - 1 - life * 12);
                // Squared fade, so a puff at half life keeps a quarter of its alpha.
                float fade = (1 - life) * (1 - life);
                pen.Disc(puff, 4 + 11 * life, new Color(0.93f, 0.84f, 0.68f, 0.85f * fade));
                pen.Disc(puff + new Vector2(side * 2, 2), 2 + 6 * life, new Color(1, 0.95f, 0.84f, fade));
            }
            _grit.Draw(c, _t, Vector2.Zero, -30);
        }
        /// One sprite frame doubled by the Scale2x rule so its diagonals round off, with frame zero's used box.
        (Texture2D, Rect2) Smooth(string who, BattleSprite sprite, int frame)
        {
            // The frame wraps into the sprite's frame count, so callers may pass a raw,
            // ever-growing step.
            frame = Mathf.PosMod(frame, sprite.Count);
            if (!_smooth.TryGetValue((who, frame), out var tex))
            {
                int sw = sprite.Size.X, sh = sprite.Size.Y;
                var src = new Color[sw, sh];
                // Reads outside the frame return transparent, so edge pixels compare against clear
                // neighbours.
                Color At(int x, int y) => x >= 0 && y >= 0 && x < sw && y < sh ? src[x, y] : new Color(0, 0, 0, 0);
                for (int y = 0; y < sh; y++)
                    for (int x = 0; x < sw; x++)
                        src[x, y] = sprite.ColorAt(frame, x, y) ?? new Color(0, 0, 0, 0);
                var image = Image.CreateEmpty(sw * 2, sh * 2, false, Image.Format.Rgba8);
                for (int y = 0; y < sh; y++)
                    for (int x = 0; x < sw; x++)
                    {
                        Color e = src[x, y], up = At(x, y - 1), right = At(x + 1, y), left = At(x - 1, y), down = At(x, y + 1);
                        // The Scale2x rule: each of the four output pixels copies a neighbour when
                        // the two neighbours next to that corner match and the opposite ones
                        // differ, and otherwise copies the centre. For example, if up and left are
                        // both red while down and right are not, the top-left output turns red and
                        // the step rounds off.
                        image.SetPixel(2 * x, 2 * y, left == up && left != down && up != right ? up : e);
                        image.SetPixel(2 * x + 1, 2 * y, up == right && up != left && right != down ? right : e);
                        image.SetPixel(2 * x, 2 * y + 1, down == left && down != right && left != up ? left : e);
                        image.SetPixel(2 * x + 1, 2 * y + 1, right == down && right != up && down != left ? down : e);
                    }
                // Only frame zero records the used box, so every frame of a cast is cropped and
                // placed with the same rectangle and does not jump.
                if (frame == 0) _boxes[who] = image.GetUsedRect();
                _smooth[(who, frame)] = tex = ImageTexture.CreateFromImage(image);
            }
            // If the first call for a cast was a later frame, this recursion bakes frame zero too,
            // so the box lookup below cannot miss.
            if (!_boxes.ContainsKey(who)) Smooth(who, sprite, 0);
            return (tex, (Rect2)_boxes[who]);
        }
        /// A hand on the rail, close up: sleeve, cuff and four fingers that tighten and pale once the grip turns.
        void PaintGrip(Sketch2D c, FilmPiece p)
        {
            int w = _cells.X, h = _cells.Y;
            // The grip tightens over 0.16 s after the piece's Turn time.
            float grip = SignatureArt.EaseOut((_t - p.Turn) / 0.16f);
            // After Turn, the hand jitters one cell on alternate steps at 24 steps per second.
            int shake = _t > p.Turn && SignatureArt.Step(_t, 24) % 2 == 1 ? 1 : 0;
            float top = Mathf.Round(h * 0.62f) - 102;
            var at = new Vector2(Mathf.Round(w * 0.53f) - 114 + shake, top);
            // The rail is drawn at 3x from the left edge; w / 3 + 2 units span the whole width
            // with a few cells to spare.
            c.DrawSetTransform(new Vector2(0, top), 0, new Vector2(3, 3));
            float rail = w / 3f + 2;
            c.DrawRect(new Rect2(-1, 30, rail, 9), RailLine);
            c.DrawRect(new Rect2(-1, 31, rail, 1), RailLight);
            c.DrawRect(new Rect2(-1, 32, rail, 2), RailMid);
            c.DrawRect(new Rect2(-1, 34, rail, 3), RailDark);
            c.DrawRect(new Rect2(-1, 39, rail, 1), new Color(0, 0, 0, 0.25f));
            // The hand uses its own 3x transform. The shapes below paint back to front: sleeve,
            // cuff, back of the hand, thumb, then fingers.
            c.DrawSetTransform(at, 0, new Vector2(3, 3));
            var pen = new PixelPen(c);
            Shape(pen, new[] { new Vector2(24, 18), new Vector2(50, 17), new Vector2(22, -50), new Vector2(-14, -50) }, Sleeve, SkinLine);
            pen.Polygon(new[] { new Vector2(38, 17), new Vector2(50, 17), new Vector2(22, -50), new Vector2(8, -50) }, SleeveShade);
            pen.Polygon(new[] { new Vector2(24, 17), new Vector2(26.5f, 17), new Vector2(-10, -50), new Vector2(-13, -50) }, SleeveLit);
            Shape(pen, new[] { new Vector2(22, 12), new Vector2(51, 11), new Vector2(52, 18), new Vector2(22, 19) }, Cuff, SkinLine);
            pen.Polygon(new[] { new Vector2(38, 11.5f), new Vector2(51, 11), new Vector2(52, 18), new Vector2(38, 18.5f) }, SignatureArt.Rgb(0x30, 0x42, 0x80));
            // Knuckles rise one unit once the grip passes halfway.
            int lift = grip > 0.5f ? 1 : 0;
            Shape(pen, new[] { new Vector2(22, 18), new Vector2(52, 17), new Vector2(57, 23), new Vector2(57, 29), new Vector2(19, 29), new Vector2(19, 23) }, SkinShade, SkinLine);
            pen.Polygon(new[] { new Vector2(20, 23), new Vector2(56, 23), new Vector2(57, 29), new Vector2(19, 29) }, Skin);
            Shape(pen, new[] { new Vector2(13, 26), new Vector2(21, 25), new Vector2(23, 38), new Vector2(19, 41), new Vector2(14, 39), new Vector2(12, 32) }, SkinShade, SkinLine);
            pen.Polygon(new[] { new Vector2(13, 26), new Vector2(21, 25), new Vector2(21, 27), new Vector2(13, 28) }, SkinLit);
            // Four fingers 9.25 units apart. The last finger is 2 units shorter, and the grip
            // draws every tip up by 2.
            for (int i = 0; i < 4; i++)
            {
                float x = 20 + i * 9.25f;
                float tip = 42 - (i == 3 ? 2 : 0) - grip * 2;
                Shape(pen, new[] { new Vector2(x, 25 - lift), new Vector2(x + 9, 25 - lift), new Vector2(x + 9, tip - 3), new Vector2(x + 7, tip), new Vector2(x + 2, tip), new Vector2(x, tip - 3) }, Skin, SkinLine);
                pen.Polygon(new[] { new Vector2(x + 1, 33), new Vector2(x + 8, 33), new Vector2(x + 8, tip - 3), new Vector2(x + 6.5f, tip - 1), new Vector2(x + 2.5f, tip - 1), new Vector2(x + 1, tip - 3) }, SkinShade);
                pen.Polygon(new[] { new Vector2(x + 7, 27 - lift), new Vector2(x + 8, 27 - lift), new Vector2(x + 8, tip - 3), new Vector2(x + 7, tip - 2) }, SkinDeep);
                c.DrawRect(new Rect2(x + 2, 34, 5, 1), SkinDeep);
                // The knuckle highlights turn pale once the grip passes halfway.
                pen.Oval(new Vector2(x + 4.5f, 26.5f - lift), new Vector2(3, 1.6f), grip > 0.5f ? Pale : SkinLit);
            }
            c.DrawRect(new Rect2(23, 17, 28, 1), Pale);
            c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        /// A filled polygon with its outline drawn just outside it, pushed out from the centre.
        static void Shape(PixelPen pen, Vector2[] points, Color fill, Color edge)
        {
            // Each vertex moves 1.2 units outward from the vertex average. The grown polygon is
            // filled in the edge colour and the original fill goes over it, leaving a rim of about
            // that width.
            var grown = new Vector2[points.Length];
            var centre = Vector2.Zero;
            foreach (var v in points) centre += v;
            centre /= points.Length;
            for (int i = 0; i < points.Length; i++) grown[i] = points[i] + (points[i] - centre).Normalized() * 1.2f;
            pen.Polygon(grown, edge);
            pen.Polygon(points, fill);
        }
        /// <summary>
        /// Eased arrival that starts at the piece's At plus delay and takes span seconds, Arrive
        /// (0.2 s) by default.
        /// </summary>
        float In(FilmPiece p, float delay = 0, float span = Arrive) => SignatureArt.EaseOut((_t - p.At - delay) / span);
        Panel PanelFor(FilmPiece p)
        {
            // A panel is on the left unless Side is exactly "right". It starts 0.75 of the width
            // off toward its own side and slides to rest as In reaches 1.
            float w = _cells.X, h = _cells.Y; bool left = p.Side != "right";
            float travel = (left ? -1 : 1) * w * 0.75f * (1 - In(p));
            // At 320x180 cells a left panel gives T0 = 36, Height = 122 and an inner edge 182.4
            // cells in from its travel offset.
            return new Panel(left, travel, h * Arrive, Mathf.Round(h * 0.68f), left ? w * 0.57f : w * 0.5f);
        }
        /// One panel as a gradient strip: the light faces the viewer, the way the game's bases are lit.
        Texture2D Strip(string hex, int height)
        {
            // A one-pixel-wide, four-stop gradient, lightest at the top and darkest at the bottom,
            // cached per colour and height.
            string key = hex + "/" + height;
            if (_strips.TryGetValue(key, out var tex)) return tex;
            var color = new Color(hex);
            var b = new SignatureArt.Bake(1, height);
            b.Gradient(0, height, color.Lightened(0.3f), color, color.Darkened(0.28f), color.Darkened(0.55f));
            return _strips[key] = b.Texture();
        }
        /// A skew panel racing in from its side with the cast's portrait on it.
        void PaintCutIn(Sketch2D c, FilmPiece p)
        {
            // Nothing is drawn before the piece's start time.
            if (_t < p.At) return;
            var a = new Color(p.Color[0]); var dark = a.Darkened(0.7f);
            var pan = PanelFor(p);
            int height = (int)pan.Height;
            var strip = Strip(p.Color[0], height + 1);
            // Column by column: each column's clipped rows take the strip sampled from the
            // column's unclipped top, so the gradient follows the tilted band. A two-row light lip
            // goes on top and a three-row dark edge on the bottom.
            for (int x = 0; x < _cells.X; x++)
            {
                var (top, bottom) = pan.Rows(x);
                if (bottom <= top) continue;
                int phase = (int)Mathf.Round(pan.Top(x));   // the gradient runs over the real column, not the torn one
                c.DrawTextureRectRegion(strip, new Rect2(x, top, 1, bottom - top), new Rect2(0, top - phase, 1, bottom - top));
                c.DrawRect(new Rect2(x, top, 1, Math.Min(2, bottom - top)), a.Lightened(0.65f));
                c.DrawRect(new Rect2(x, bottom - 3, 1, 3), dark);
            }
            // Streaks are clipped per row to the panel's horizontal span, sampled at the row's
            // centre.
            StreaksFor(p.Color[0], a).Draw(c, _t, Vector2.Zero, -1, y => pan.Span(y + 0.5f));
            // The portrait sits at 27% or 74% of the width, rides the panel's travel, and lags a
            // further 24 cells that ease away over 0.16 s starting 0.05 s after At.
            float centre = (pan.Left ? 0.27f : 0.74f) * _cells.X + pan.Ox + (pan.Left ? -24 : 24) * (1 - In(p, 0.05f, 0.16f));
            var face = Face(p.Face.Length > 0 ? p.Face[0] : "");
            // The 80-cell portrait is centred on the band's middle at that column, raised 4 cells.
            var at = new Vector2(Mathf.Round(centre - 40), Mathf.Round(pan.Top(centre) + height / 2f - 40 - 4));
            Frame(c, at, face, a, dark);
            // A named reaction over the portrait's edge, looping on the emote system's own cadence.
            if (p.Emote != null && PmdFx.Frames(p.Emote) > 0)
            {
                // The emote loops 1.4 times per second and starts 0.15 s after the piece.
                float u = Mathf.PosMod((_t - p.At - 0.15f) * 1.4f, 1);
                if (_t - p.At > 0.15f) PmdFx.Draw(c, p.Emote, PmdFx.FrameAt(p.Emote, u), at + new Vector2(96, 18));
            }
            // A dark wash over the panel, rising over the given span.
            if (p.Dim is { Length: 3 } dim && _t >= dim[0])
            {
                // Dim holds start, end and peak alpha. For example, {1, 2, 0.6} at _t = 1.5 gives
                // 0.3, and the 0.01 floor guards an end equal to the start.
                float fade = dim[2] * Mathf.Clamp((_t - dim[0]) / Mathf.Max(0.01f, dim[1] - dim[0]), 0, 1);
                for (int x = 0; x < _cells.X; x++)
                {
                    var (top, bottom) = pan.Rows(x);
                    if (bottom <= top) continue;
                    c.DrawRect(new Rect2(x, top, 1, bottom - top), new Color(0.05f, 0.02f, 0.06f, fade));
                }
            }
        }
        /// <summary>
        /// An 88-cell dark border, an 86-cell pale mat and the 80-cell face. Without a face only
        /// the frame is drawn; the tint defaults to white.
        /// </summary>
        static void Frame(CanvasItem c, Vector2 at, Texture2D face, Color color, Color dark, Color? over = null)
        {
            c.DrawRect(new Rect2(at - new Vector2(4, 4), new Vector2(88, 88)), dark);
            c.DrawRect(new Rect2(at - new Vector2(3, 3), new Vector2(86, 86)), color.Lightened(0.82f));
            if (face != null) c.DrawTextureRect(face, new Rect2(at, new Vector2(80, 80)), false, over ?? Colors.White);
        }
        /// The cut's clipped runs, in the game's energy colours, shared by the sweep and the slant behind a face-off.
        SignatureArt.Streaks StreaksFor(string hex, Color color)
        {
            // Keyed by colour and cell size, so a resize builds a fresh set that fits the new
            // grid.
            int key = System.HashCode.Combine(hex, _cells);
            if (_streaks.TryGetValue(key, out var s)) return s;
            var g = new Rect2(0, 0, _cells.X, _cells.Y);
            // A string hash of the hex gives each colour its own seed, masked to 16 bits.
            int seed = 7; foreach (char ch in hex) seed = seed * 31 + ch;
            // About 70 streaks per 256 cells of width; at 320 cells that is 87.
            return _streaks[key] = new SignatureArt.Streaks(70 * _cells.X / 256, g, seed & 0xffff, 520, new[]
            {
                color.Lightened(0.6f), color.Lightened(0.45f), Colors.White
            }, height: 8, span: 44);
        }
        /// <summary>
        /// Radial streaks from a centre. Directions, lengths and phases come from a fixed seed, and
        /// each streak's distance is clear plus (phase + speed × time) wrapped by the cell
        /// diagonal, so it runs outward and restarts near the centre.
        /// </summary>
        void Burst(CanvasItem c, Vector2 centre, int count, float speed, int seed, Color color, float clear)
        {
            var random = new System.Random(seed);      // same streaks every frame, so only their distance moves
            float diag = _cells.Length();
            for (int i = 0; i < count; i++)
            {
                float a = (float)random.NextDouble() * Mathf.Tau;
                float len = 14 + (float)random.NextDouble() * 40;
                // A random phase, so the streaks start spread through their journey rather than on one radius.
                float phase = (float)random.NextDouble() * diag;
                // Each streak's speed varies from 0.7 to 1.3 times the given speed; at 260 that is
                // 182 to 338 cells per second.
                float near = speed * (0.7f + 0.6f * (float)random.NextDouble());
                float from = clear + Mathf.PosMod(phase + near * _t, diag);
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var at = (centre + dir * from).Round(); var to = (centre + dir * (from + len)).Round();
                c.DrawLine(at, to, color);
            }
        }
        /// The push: the picture rushing out from the middle in the piece's colour, under the red wash.
        void PaintPush(Sketch2D c, FilmPiece p)
        {
            // Ramps in over 0.12 s. The burst grows to 40 streaks and the colour streaks to full
            // density as k reaches 1.
            if (_t < p.At) return;
            var a = new Color(p.Color[0]);
            float k = Mathf.Min(1, (_t - p.At) / 0.12f);
            Burst(c, _cells / 2, (int)(40 * k), 260f, 17, a.Lightened(0.5f) with { A = k }, 24f);
            StreaksFor(p.Color[0], a).Draw(c, _t, Vector2.Zero, (int)(70 * _cells.X / 256 * k));
        }
        /// <summary>
        /// Nothing is drawn before the piece's start time.
        /// </summary>
        void PaintPartner(Sketch2D c, FilmPiece p)
        {
            if (_t < p.At) return;
            // The card centre is in screen pixels, so it is divided by Texel into cells. The
            // 52-cell clear radius keeps the burst off the card itself.
            var centre = CardCentre(p) / Texel; float appear = Mathf.Min(1, (_t - p.At) / 0.25f);
            Burst(c, centre, 36, 260, 13, new Color(1, 1, 1, 0.75f * appear), clear: 52);
        }
        /// <summary>
        /// Nothing is drawn before the piece's start time.
        /// </summary>
        void PaintFaceOff(Sketch2D c, FilmPiece p)
        {
            if (_t < p.At) return;
            // kin is the halves' arrival over 0.24 s; past is the shot's overall progress.
            int w = _cells.X, h = _cells.Y; float kin = In(p, 0, 0.24f), past = Mathf.Clamp((float)(_t / Math.Max(0.01, _shot.Duration)), 0, 1);
            // Both halves slide in from their own side until they meet on one slanted seam.
            float lo = -w * (1 - kin), ro = w * (1 - kin);
            // This local Slant hides the class constant inside this method. The seam runs from 55%
            // of the width at the top to 45% at the bottom.
            float Slant(float y) => w * (0.55f - 0.1f * y / h);      // the seam, leaning down the page
            for (int side = 0; side < 2; side++)
            {
                // The second half uses the second colour when one is given and otherwise reuses
                // the first.
                string hex = p.Color[Math.Min(side, p.Color.Length - 1)];
                var col = new Color(hex); var strip = Strip(hex, h + 1);
                float ox = side == 0 ? lo : ro;
                for (int x = 0; x < w; x++)
                {
                    // The row where the seam crosses column x, shifted by this half's offset. The
                    // left half fills rows above it and the right half fills rows below. For
                    // example, at w = 320, h = 180, offset 0 and x = 160: (176 − 160) / 32 × 180 =
                    // 90.
                    int cut = (int)Mathf.Clamp(Mathf.Round((0.55f * w - (x - ox)) / (0.1f * w) * h), 0, h);
                    var (from, to) = side == 0 ? (0, cut) : (cut, h);
                    if (to > from) c.DrawTextureRectRegion(strip, new Rect2(x, from, 1, to - from), new Rect2(0, from, 1, to - from));
                }
                var streaks = StreaksFor(hex, col);
                // The left half's streaks are drawn mirrored about the screen's width so they run
                // leftward, and their clip span is converted into the mirrored coordinates.
                if (side == 0) { c.DrawSetTransform(new Vector2(w, 0), 0, new Vector2(-1, 1)); streaks.Draw(c, _t, Vector2.Zero, -1, y => (w - (Slant(y) + lo), w - (lo - 10))); c.DrawSetTransform(Vector2.Zero, 0, Vector2.One); }
                else streaks.Draw(c, _t, Vector2.Zero, -1, y => (Slant(y) + ro, w + 10 + ro));
            }
            // The white-hot seam: one line once the halves meet, one edge per half while they travel.
            for (int y = 0; y < h; y++)
            {
                float l = Mathf.Round(Slant(y) + lo), r = Mathf.Round(Slant(y) + ro);
                if (kin >= 1) c.DrawRect(new Rect2(l - 2, y, 4, 1), Colors.White);
                else { c.DrawRect(new Rect2(l - 1, y, 2, 1), Colors.White); c.DrawRect(new Rect2(r - 1, y, 2, 1), Colors.White); }
            }
            // At most two fighters are drawn, one per named cast.
            for (int side = 0; side < 2 && side < p.Who.Length; side++)
            {
                var s = Sprite(p.Who[side]); if (s == null) continue;
                // The fighters arrive 0.08 s after the halves, over 0.22 s. After that they ease 7
                // cells outward across the whole shot.
                float setIn = In(p, 0.08f, 0.22f);
                float centre = (side == 0 ? 0.25f : 0.76f) * w + (side == 0 ? -1 : 1) * (w * 0.5f * (1 - setIn) - 7 * past);
                // Feet stand at 84% of the height. The second fighter is flipped and its frame is
                // offset by 31 so the two do not animate in step.
                var at = new Vector2(Mathf.Round(centre - s.Size.X / 2f), Mathf.Round(h * 0.84f - s.Size.Y));
                s.Draw(c, SignatureArt.Step(_t) + side * 31, at, Colors.White, flip: side == 1);
            }
        }
        /// The screen-resolution words over the picture, in design units scaled to the view's height.
        void PaintWords(Sketch c)
        {
            // Design units are at 720 lines; for example, a 1080-high view gives s = 1.5.
            if (_shot?.Drawn == null) return;
            float s = _view.Y / 720f;
            foreach (var p in _shot.Drawn)
            {
                if (_t < p.At) continue;
                // The tag chip sits 50 cells below the panel's middle, converted to screen pixels
                // by Texel, and shrinks in 0.12 s after the panel starts.
                if (p.Kind == "cutin" && p.Tag != null && DrawsWords)
                {
                    var pan = PanelFor(p);
                    float centre = (p.Side == "right" ? 0.74f : 0.27f) * _cells.X + pan.Ox;
                    var at = new Vector2(centre * Texel, (pan.Top(centre) + pan.Height / 2f + 50) * Texel);
                    Chip(c, FilmTimeline.Word(p.Tag), at, 40 * s, new Color("#1b2140"), new Color("#ffd640"), In(p, 0.12f));
                }
                else if (p.Kind == "faceoff") FaceOffWords(c, p, s);
                else if (p.Kind == "photo") Photo(c, p, s);
                else if (p.Kind == "logo") LogoWords(c, p, s);
                else if (p.Kind == "credit" && DrawsWords) CreditWords(c, p, s);
            }
        }
        /// A word on a slanted chip, shrinking into place as k runs from 0 to 1.
        void Chip(CanvasItem c, string word, Vector2 at, float size, Color back, Color ink, float k)
        {
            // Nothing is drawn at k <= 0.
            if (k <= 0) return;
            int px = (int)size;
            var text = _font.GetStringSize(word, HorizontalAlignment.Left, -1, px);
            float wide = text.X + size * 1.1f, tall = size * 1.25f, lean = tall * 0.3f;
            // The chip starts at 1.6x and shrinks to 1x about its centre; it reaches full opacity
            // at k = 0.5.
            float grow = Mathf.Lerp(1.6f, 1, k);
            c.DrawSetTransform(at, 0, new Vector2(grow, grow));
            var fade = new Color(1, 1, 1, Mathf.Min(1, k * 2));
            // A parallelogram whose top edge is shifted right and bottom edge left, each by 30% of
            // its height.
            c.DrawColoredPolygon(new[] { new Vector2(-wide / 2 + lean, -tall / 2), new Vector2(wide / 2 + lean, -tall / 2), new Vector2(wide / 2 - lean, tall / 2), new Vector2(-wide / 2 - lean, tall / 2) }, back * fade);
            var pos = new Vector2(-text.X / 2, _font.GetAscent(px) * 0.82f - tall / 2 + size * 0.12f);
            c.DrawString(_font, pos, word, HorizontalAlignment.Left, -1, px, ink * fade);
            c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        /// The rivals' names sliding in at the foot, the tag chip, and the big word slamming down with a flash.
        void FaceOffWords(CanvasItem c, FilmPiece p, float s)
        {
            var v = _view;
            var ink = new Color(0.08f, 0.04f, 0.1f);
            // Names start 40% of the width outside their side and slide in to 6% from the left or
            // end 94% across, 0.18 s after the piece starts.
            for (int side = 0; side < 2 && side < p.Who.Length && DrawsWords; side++)
            {
                var species = Find(p.Who[side]); if (species == null) continue;
                string name = GameText.Name(species).ToUpperInvariant();
                int size = (int)(58 * s);
                float w = _font.GetStringSize(name, HorizontalAlignment.Left, -1, size).X;
                float k = In(p, 0.18f);
                float x = side == 0 ? v.X * 0.06f : v.X * 0.94f - w;
                var at = new Vector2(x + (side == 0 ? -1 : 1) * v.X * 0.4f * (1 - k), v.Y * 0.93f);
                c.DrawStringOutline(_font, at, name, HorizontalAlignment.Left, -1, size, (int)(10 * s), ink);
                c.DrawString(_font, at, name, HorizontalAlignment.Left, -1, size, Colors.White);
            }
            if (p.Tag != null && DrawsWords)
                Chip(c, FilmTimeline.Word(p.Tag), new Vector2(v.X * 0.83f, v.Y * 0.11f), 34 * s, new Color("#f2c200"), ink, In(p, 0.3f, 0.18f));
            // The big word lands 0.26 s in. It shrinks from 2.4x to 1x over 0.12 s, then bulges
            // once by up to 4% between 0.38 s and 0.68 s, tilted by −0.06 rad about a point near
            // the screen's centre.
            if (p.Word != null && _t >= p.At + 0.26f)
            {
                float k = SignatureArt.EaseOut((_t - p.At - 0.26f) / 0.12f);
                int size = (int)(150 * s);
                string word = FilmTimeline.Word(p.Word);
                var text = _font.GetStringSize(word, HorizontalAlignment.Left, -1, size);
                float grow = Mathf.Lerp(2.4f, 1, k) * (1 + 0.04f * Mathf.Sin(Mathf.Min(1, (_t - p.At - 0.38f) / 0.3f) * Mathf.Pi));
                c.DrawSetTransform(new Vector2(v.X * 0.5f, v.Y * 0.47f), -0.06f, new Vector2(grow, grow));
                var at = new Vector2(-text.X / 2, _font.GetAscent(size) * 0.4f);
                // With words off the text is blanked rather than skipped, so the timing and the
                // flash below still run.
                if (!DrawsWords) word = "";
                // An offset outline first as a drop shadow, then the outline and the fill in
                // place.
                c.DrawStringOutline(_font, at + new Vector2(6, 8) * s, word, HorizontalAlignment.Left, -1, size, (int)(16 * s), ink);
                c.DrawStringOutline(_font, at, word, HorizontalAlignment.Left, -1, size, (int)(16 * s), ink);
                c.DrawString(_font, at, word, HorizontalAlignment.Left, -1, size, new Color("#ffd640"));
                c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                // A white flash from 0.55 alpha fading out over 0.14 s after the word lands.
                float flash = 1 - (_t - p.At - 0.26f) / 0.14f;
                if (flash > 0 && DrawsPicture) c.DrawRect(new Rect2(Vector2.Zero, v), new Color(1, 1, 1, 0.55f * flash));
            }
        }
        /// <summary>
        /// Here only Side "left" goes left and any other value goes right, unlike the panels, which
        /// go left unless Side is "right".
        /// </summary>
        Vector2 CardCentre(FilmPiece p) => new(_view.X * (p.Side == "left" ? 0.27f : 0.73f), _view.Y * 0.5f);
        /// The companion card flipping in from its side, bobbing, with a glint running across it once it lands.
        void Partner(FilmPiece p)
        {
            string who = p.Who.Length != 0 ? p.Who[0] : "";
            // The card and its glint overlay are created once, on first use, and reused for every
            // later partner piece.
            if (_card == null)
            {
                _card = new CareerCompanionCard { Clickable = false, ClipContents = true };
                _cardHolder.AddChild(_card);
                _card.MouseFilter = MouseFilterEnum.Ignore;
                _glint = new Sketch { MouseFilter = MouseFilterEnum.Ignore };
                _card.AddChild(_glint);
            }
            // The card's info is rebuilt only when the cast key changes; an unknown species leaves
            // the card empty and therefore hidden.
            if (_cardWho != who)
            {
                _cardWho = who;
                _career ??= CareerFiles.LoadContent();
                var species = Find(who);
                _card.Info = species != null ? CompanionCardInfo.For(_career, species, p.Bond) : null;
            }
            float k = _view.Y / 720f;
            // A 240x340 design card enlarged 1.3x and scaled to the view; at 720 lines that is
            // 312x442.
            var size = new Vector2(240, 340) * 1.3f * k;
            _card.Size = size; _card.PivotOffset = size / 2; _glint.Size = size;
            float age = _t - p.At;
            _card.Visible = age >= 0 && _card.Info != null;
            if (!_card.Visible) return;
            float turn = Mathf.Clamp(age / 0.3f, 0, 1);
            // A horizontal flip over 0.3 s, with a 12% overshoot in the middle; at turn = 0.5 it
            // is 0.707 × 1.12 ≈ 0.79, and it ends at exactly 1.
            float flip = turn < 1 ? Mathf.Sin(turn * Mathf.Pi * 0.5f) * (1 + 0.12f * Mathf.Sin(turn * Mathf.Pi)) : 1;
            float side = p.Side == "left" ? -1 : 1;
            float bob = Mathf.Sin(age * 2.2f) * 3 * k;
            var centre = CardCentre(p) + new Vector2(side * _view.X * 0.35f * (1 - SignatureArt.EaseOut(turn)), bob);
            _card.Position = centre - size / 2;
            // Width never reaches zero, so the control keeps a valid scale.
            _card.Scale = new Vector2(Mathf.Max(0.02f, flip), 1);
            // The card swings from 14° toward its own side to 4° the other way as it lands.
            _card.Rotation = Mathf.DegToRad(Mathf.Lerp(side * 14, side * -4, SignatureArt.EaseOut(turn)));
            // The glint sweeps from 0.34 s to 0.74 s. The closure captures this frame's values and
            // is replaced on every Show.
            float glint = (age - 0.34f) / 0.4f;
            _glint.Paint = g =>
            {
                if (glint <= 0 || glint >= 1) return;
                float tall = size.Y, band = size.X * 0.32f;
                float x = Mathf.Lerp(-band - tall * 0.4f, size.X + band, glint);
                g.DrawColoredPolygon(new[] { new Vector2(x + tall * 0.4f, 0), new Vector2(x + tall * 0.4f + band, 0), new Vector2(x + band, tall), new Vector2(x, tall) }, new Color(1, 1, 1, 0.35f));
            };
            _glint.QueueRedraw();
        }
        /// Looks up the stage a cutaway plays on and points the picture at it while the piece's clock runs.
        void Cutaway(FilmPiece p)
        {
            var clock = p.Clock;
            // Clock holds start, end, first and last scene progress; the piece is live only for
            // start <= _t < end.
            if (clock is not { Length: 4 } || _t < clock[0] || _t >= clock[1] || p.Skill == null || p.Who.Length == 0) return;
            string key = p.Skill + "/" + p.Who[0];
            // The scene is looked up again only when the skill or the cast changes, and its bake
            // marker is reset so the new scene is baked.
            if (_sceneKey != key)
            {
                _sceneKey = key;
                var species = Find(p.Who[0]);
                _scene = species != null ? CutawayScene.ForFilm(p.Skill, species) : null;
                _sceneBaked = new Vector2I(-1, -1);
            }
            if (_scene == null) return;
            // Re-baked only when the cell size changes.
            if (_sceneBaked != _cells) { _scene.Bake(_cells); _sceneBaked = _cells; }
            // Maps the clock onto the scene's own progress; for example, clock {2, 4, 0, 1} at _t
            // = 3 gives u = 0.5.
            float u = Mathf.Lerp(clock[2], clock[3], (_t - clock[0]) / Mathf.Max(0.01f, clock[1] - clock[0]));
            _cut = (p, u);
            // A close shot takes the scene's own view and texel size, overriding the Texel scale
            // that Show set.
            if (p.Part == "close")
            {
                int texel = _scene.CloseTexel;
                _show.RegionRect = new Rect2((Vector2)_scene.CloseView(u), new Vector2(Mathf.Ceil(_view.X / texel), Mathf.Ceil(_view.Y / texel)));
                _show.Scale = new Vector2(texel, texel);
                return;
            }
            // Zoom is at least 4. The region spans the view divided by the zoom, so 1280x720 at
            // zoom 8 shows 160x90 cells.
            int zoom = Math.Max(4, p.Zoom);
            var size = new Vector2(Mathf.Ceil(_view.X / zoom), Mathf.Ceil(_view.Y / zoom));
            // Without a two-value focus, the layout's centre is used.
            var focus = p.Focus is { Length: 2 } f ? new Vector2(f[0], f[1]) : (Vector2)CutawayScene.Layout / 2;
            var room = (Vector2)_canvas.Size;
            var at = ((Vector2)CutawayScene.LayoutAt(_cells) + focus - size / 2).Round();
            // Clamped so the window stays inside the canvas.
            at = new Vector2(Mathf.Clamp(at.X, 0, room.X - size.X), Mathf.Clamp(at.Y, 0, room.Y - size.Y));
            _show.RegionRect = new Rect2(at + (Vector2)_scene.StageView(u), size);
            _show.Scale = new Vector2(zoom, zoom);
        }
        /// A photo finish: the finish line through the projected track, a caption dropping in, and the camera flash.
        void Photo(CanvasItem c, FilmPiece p, float s)
        {
            // The line goes through the projections of (line[0], line[1]) and (line[0], line[2]).
            // Nothing is drawn without a projector or when either point fails to project.
            if (DrawsPicture && p.Line is { Length: 3 } line && _project?.Invoke(line[0], line[1], 0) is { } start && _project(line[0], line[2], 0) is { } end)
            {
                // Points within one pixel of each other fall back to a vertical line.
                var dir = (end - start).LengthSquared() > 1 ? (end - start).Normalized() : Vector2.Down;
                // Extended by the view's diagonal both ways, so the line always crosses the whole
                // screen.
                float reach = _view.Length();
                c.DrawLine(start - dir * reach, start + dir * reach, new Color(0, 0, 0, 0.5f), 7 * s);
                c.DrawLine(start - dir * reach, start + dir * reach, new Color(0.92f, 0.12f, 0.16f), 3 * s);
            }
            if (p.Word != null && DrawsWords)
            {
                int size = (int)(46 * s);
                string word = FilmTimeline.Word(p.Word);
                float w = _font.GetStringSize(word, HorizontalAlignment.Left, -1, size).X;
                // The caption drops 40 design pixels into place over 0.18 s, starting 0.1 s after
                // the piece.
                float k = SignatureArt.EaseOut((_t - p.At - 0.1f) / 0.18f);
                var at = new Vector2((_view.X - w) / 2, 112 * s - (1 - k) * 40 * s);
                c.DrawRect(new Rect2(at + new Vector2(-20, -size + 2) * new Vector2(s, 1), new Vector2(w + 40 * s, size + 16 * s)), new Color(0.08f, 0.07f, 0.06f, 0.85f * k));
                c.DrawString(_font, at, word, HorizontalAlignment.Left, -1, size, new Color(1, 0.97f, 0.9f, k));
            }
            // A camera flash from 0.85 alpha fading over 0.25 s.
            float flash = 1 - (_t - p.At) / 0.25f;
            if (flash > 0 && _t >= p.At && DrawsPicture) c.DrawRect(new Rect2(Vector2.Zero, _view), new Color(1, 1, 1, 0.85f * flash));
        }
        /// A dusk backdrop with embers rising over it, dimmed away when the piece asks.
        void PaintEmbers(Sketch2D c, FilmPiece p)
        {
            // Nothing is drawn before the piece's start time.
            if (_t < p.At) return;
            if (_backdropFor != _cells)
            {
                int x = _cells.X, y = _cells.Y;
                var b = new SignatureArt.Bake(x, y);
                b.Gradient(0, y, SignatureArt.Rgb(0x0E, 0x0D, 0x1C), SignatureArt.Rgb(0x16, 0x0F, 0x20),
                    SignatureArt.Rgb(0x28, 0x12, 0x1E), SignatureArt.Rgb(0x5C, 0x20, 0x18), SignatureArt.Rgb(0xA8, 0x48, 0x1E));
                // Below the 70% horizon, cells outside an ellipse centred on the bottom middle are
                // checkerboarded in a darker tone. Cells in the middle near the bottom fall inside
                // it and stay clear.
                int horizon = (int)(y * 0.7f);
                for (int row = horizon; row < y; row++)
                    for (int cx = 0; cx < x; cx++)
                    {
                        float nx = (cx - x / 2f) / (x * 0.55f); float ny = (y - row) / (y * 0.3f);
                        if (nx * nx + ny * ny * 0.3f > 1f && ((cx + row) & 1) == 0) b.Put(cx, row, SignatureArt.Rgb(0x46, 0x1A, 0x18));
                    }
                _backdrop = b.Texture(); _backdropFor = _cells;
                _embers = new SignatureArt.Embers(90, new Rect2(0, 0, x, y), 31, 8, 30, SignatureArt.Yellow, SignatureArt.Orange, SignatureArt.Orange, Colors.White);
            }
            float fade = 1f; var d = p.Dim;
            // Dim runs the whole layer down to 1 − peak over its span, and at full dimming it
            // stops drawing.
            if (d is { Length: 3 }) fade = 1f - d[2] * Mathf.Clamp((_t - d[0]) / Mathf.Max(0.01f, d[1] - d[0]), 0, 1);
            if (fade <= 0) return;
            // A negative At puts the embers ahead by that much, so they are already in flight when
            // the shot opens.
            const float speed = 4f; float age = _t + (p.At < 0 ? -p.At : 0);
            var tint = new Color(1, 1, 1, fade);
            c.DrawTexture(_backdrop, Vector2.Zero, tint);
            _embers.Draw(c, age, Vector2.Zero, speed);
        }
        /// Present the title logo over the cut: it lands with a small bounce, then glides to its corner over Span
        /// while the tagline fades in.
        void Logo(FilmPiece p)
        {
            // The logo node is created once, under the card holder, and kept.
            if (_logo == null)
            {
                _logo = new TitleLogo { Anchored = false };
                _cardHolder.AddChild(_logo);
            }
            float k = _view.Y / 720f;
            _logo.Visible = _t >= p.At;
            if (!_logo.Visible) return;
            var native = new Vector2(640, 288);
            _logo.PivotOffset = Vector2.Zero;
            // A logo whose At is negative is treated as already landed, with no grow or bounce.
            float arrive = p.At >= 0 ? SignatureArt.EaseOut((_t - p.At) / 0.16f) : 1f;
            // It lands from 1.8x to 1x over 0.16 s, then bounces once by up to 3.5% over the next
            // 0.25 s.
            float size = Mathf.Lerp(1.8f, 1, arrive) * (p.At >= 0 ? 1 + 0.035f * Mathf.Sin(Mathf.Clamp((_t - p.At - 0.16f) / 0.25f, 0, 1) * Mathf.Pi) : 1);
            var c = (_view - native * k) / 2 - new Vector2(0, 30 * k);   // the tagline hangs off its own foot
            var end = new Vector2(64 * k, _view.Y - 330 * k);
            // Over Span it eases from centred (raised 30 design pixels) to its corner 64 pixels in
            // and 330 up from the bottom; without a Span it stays centred.
            float go = p.Span is { Length: 2 } m ? (float)SignatureArt.EaseBoth((_t - m[0]) / Mathf.Max(0.01f, m[1] - m[0])) : 0;
            var at = c.Lerp(end, go);
            _logo.Scale = Vector2.One * k * size;
            // Offsets the position so scaling grows the logo about its middle rather than its
            // top-left.
            _logo.Position = at + native * k / 2 - native * k * size / 2;   // grown about its middle
            // The tagline chip fades in over 0.3 s, starting 0.1 s before the glide ends.
            if (_logo.TaglineChip is Control chip) chip.Modulate = new Color(1, 1, 1, p.Span is { Length: 2 } s ? Mathf.Clamp((_t - s[1] + 0.1f) / 0.3f, 0, 1) : 0);
        }
        /// Bottom-aligned end credits fading in as the shot crosses its point: a Word of "a\nb\nc".
        void CreditWords(CanvasItem c, FilmPiece p, float s)
        {
            // Does nothing without a Word.
            if (p.Word == null) return;
            // Fades in over 0.5 s up to 0.85 alpha.
            float a = SignatureArt.EaseOut((_t - p.At) / 0.5f) * 0.85f;
            var lines = FilmTimeline.Word(p.Word).Split('\n');
            int size = (int)(15 * s); float step = size * 1.4f;
            // The first line is set so the last line's baseline sits 22 design pixels above the
            // bottom; three lines at s = 1 start at 720 − 22 − 42 = 656.
            float y = _view.Y - 22 * s - step * (lines.Length - 1);
            foreach (var line in lines)
            {
                float w = _plain.GetStringSize(line, HorizontalAlignment.Center, -1, size).X;
                var at = new Vector2(Mathf.Round((_view.X - w) / 2), Mathf.Round(y));
                c.DrawString(_plain, at + new Vector2(0, 2 * s), line, HorizontalAlignment.Center, -1, size, new Color(0, 0, 0, 0.55f * a));
                c.DrawString(_plain, at, line, HorizontalAlignment.Center, -1, size, new Color(1f, 0.97f, 0.92f, a));
                y += step;
            }
        }
        /// A white flash as the logo lands, then its tagline word rising in under it and vanishing before the logo moves.
        void LogoWords(CanvasItem c, FilmPiece p, float s)
        {
            // A white flash from 0.7 alpha lasting the Slant constant's 0.22 s, only for a logo
            // that lands during the shot.
            if (DrawsPicture && p.At >= 0 && _t >= p.At && _t < p.At + Slant)
                c.DrawRect(new Rect2(0, 0, _view.X, _view.Y), new Color(1, 1, 1, 0.7f * (1 - (_t - p.At) / Slant)));
            if (p.Word == null || _t < p.Turn || !DrawsWords) return;
            float a = SignatureArt.EaseOut((_t - p.Turn) / 0.5f);
            // The word fades out over 0.3 s from the start of the logo's glide.
            if (p.Span is { Length: 2 } m) a *= 1 - Mathf.Clamp((_t - m[0]) / 0.3f, 0, 1);   // vanishes before the logo goes
            if (a <= 0) return;
            int size = (int)(30 * s); var word = FilmTimeline.Word(p.Word);
            float w = _plain.GetStringSize(word, HorizontalAlignment.Center, -1, size).X;
            // This matches Logo's centred top at the 720-line scale; the word sits 278 design
            // pixels below it and rises 12 into place.
            float native = (_view.Y - 288 * s) / 2 - 30 * s;   // where the logo's own top sits
            var at = new Vector2((_view.X - w) / 2, native + 278 * s + (1 - a) * 12 * s);
            c.DrawString(_plain, at + new Vector2(0, 3 * s), word, HorizontalAlignment.Center, -1, size, new Color(0, 0, 0, 0.5f * a));
            c.DrawString(_plain, at, word, HorizontalAlignment.Center, -1, size, new Color(1f, 0.96f, 0.9f, a));
        }
        TorsaTec.Sim.Species Find(string key)
        {
            // The pack is loaded on the first lookup and kept for every later one.
            _pack ??= GameContent.LoadPack();
            return _pack.FindSpecies(key);
        }
        /// Animated idle sprite of a cast member, sheets loaded once. Null when the pack does not know them.
        BattleSprite Sprite(string key)
        {
            // Misses are cached as null too, so an unknown key is looked up only once.
            if (_sprites.TryGetValue(key, out var hit)) return hit;
            var s = Find(key);
            return _sprites[key] = s == null ? null : BattleSprite.Load(s.Id);
        }
        /// The cast seen from behind, from the back sheets, loaded once. Null when the pack does not know them.
        BattleSprite Back(string key)
        {
            // Shares the sprite cache under a "back/" prefix, which keeps it apart from the front
            // sheet of the same cast.
            if (_sprites.TryGetValue("back/" + key, out var hit)) return hit;
            var s = Find(key);
            return _sprites["back/" + key] = s == null ? null : BattleSprite.LoadFrom("res://content/film/battle/back", s.Id);
        }
        /// The cast's own portrait, because the pixel sprite has no eyes worth reading as a character up close.
        Texture2D Face(string face)
        {
            if (_faces.TryGetValue(face, out var hit)) return hit;
            // The face key is "species" or "species/expression", with "Normal" as the default
            // expression.
            var bits = face.Split('/'); string species = bits[0], expression = bits.Length > 1 ? bits[1] : "Normal";
            // Some of these are still being painted; what is on disk right now is better than the placeholder.
            foreach (var path in new[] { $"res://content/film/portraits/{species}/{expression}.png",
                $"res://content/pokemon/battle/portraits/{species}/{expression}.png",
                $"res://content/pokemon/portraits/{species}.png" })
                if (ResourceLoader.Exists(path)) return _faces[face] = GD.Load<Texture2D>(path);
            // The first existing path wins; when none exists, null is cached and the frame is
            // drawn empty.
            return _faces[face] = null;
        }
        /// A portrait's plain white silhouette, made once.
        Texture2D White(string face) => _whiteFaces.TryGetValue(face, out var hit)
            ? hit
            : _whiteFaces[face] = SignatureArt.White(Face(face));
        /// One battler from behind up close, with its rival facing it further back once the piece turns.
        void PaintShoulder(Sketch2D c, FilmPiece p)
        {
            if (_t < p.At || p.Who.Length == 0) return;
            // Colours come from the piece by index, with a fallback for each missing entry: 0 is
            // the outline, 1 the body, 2 the rival's fill and 3 its charge.
            Color Hex(int i, string fallback) => new(p.Color.Length > i ? p.Color[i] : fallback);
            int w = _cells.X, h = _cells.Y; float u = U, age = _t - p.At; bool left = p.Side != "right";
            var edge = Hex(0, "#ffd890"); var halo = Hex(1, "#6a5c78");
            // The near battler's height as a share of the screen, 1 by default.
            float back = p.Size is { Length: > 0 } s0 ? s0[0] : 1f;
            // The rails first; the two battlers still go over them.
            if (p.Focus is { Length: >= 3 } focus) Glints(c, focus[0] * w, focus[1] * h, focus[2] * h);
            // The rival behind: its own sprite with a pulsing charge outline, filling in from black as it arrives.
            if (p.Who.Length > 1 && _t >= p.Turn && Sprite(p.Who[1]) is { } rival)
            {
                float rs = p.Size is { Length: > 1 } sz ? sz[1] : 0.8f;
                // An integer scale of at least 1, fitting the box height to rs of the screen. For
                // example, h = 180, rs = 0.8 and a 40-row box give 144 / 40 = 3.6, which rounds to
                // 4.
                var rell = Facing(rival, left); int rk = Math.Max(1, Mathf.RoundToInt((h * rs) / rell.Size.Y));
                // After Turn, the rival drops 14 cells into place over the Slant constant's 0.22
                // s.
                float rin = SignatureArt.EaseOut((_t - p.Turn) / Slant);
                float rcentre = (left ? 0.66f : 0.34f) * w + (left ? 1 : -1) * 4 * u;   // both walk toward the centre
                var rat = new Vector2(Mathf.Round(rcentre - (rell.Position.X + rell.Size.X / 2f) * rk),
                    Mathf.Round(h * 0.06f - rell.Position.Y * rk + (1 - rin) * 14));
                int rf = SignatureArt.Step(_t);
                var kick = Hex(2, "#ffffff"); var speed = Hex(3, "#8a5ad0");
                float pulse = 0.55f + 0.25f * Mathf.Sin(_t * 7);   // the rival's charge
                c.DrawSetTransform(rat, 0, new Vector2(rk, rk));
                // Outline offsets are divided by the scale so they stay 1–2 cells wide at any
                // size.
                foreach (var o in new[] { new Vector2(-2, 0), new Vector2(2, 0), new Vector2(0, -2), new Vector2(0, 2), new Vector2(-1, -1), new Vector2(1, -1) })
                    rival.Draw(c, rf, o / rk, new Color(speed, pulse * rin), true, flip: left);
                // The rival fills in from black to its fill colour as it arrives.
                var rfill = SignatureArt.Mix(new Color(0, 0, 0, rin), kick, rin);
                rival.Draw(c, rf, Vector2.Zero, rfill, flip: left);
                // Three more passes, each 10% darker, with the crop argument set at 76%, 86% and
                // 96% down the box.
                for (int o = 1; o <= 3; o++)
                    rival.Draw(c, rf, Vector2.Zero, rfill.Darkened(0.1f * o), crop: (int)(rell.Position.Y + rell.Size.Y * (0.66f + 0.1f * o)), flip: left);
                c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
            var sprite = Back(p.Who[0]); if (sprite == null) return;
            // The near battler is scaled by whole cells so its pixels stay square.
            var rect = Facing(sprite, left); int k = Math.Max(1, Mathf.RoundToInt((h * back) / rect.Size.Y));
            int f = SignatureArt.Step(_t), beat = SignatureArt.Step(age, 1.6f) % 2;
            // While a rival is present after Turn, the near battler shakes sideways by Shake
            // cells, alternating at 20 steps per second.
            int nudge = p.Shake > 0 && p.Who.Length > 1 && _t >= p.Turn ? (SignatureArt.Step(_t, 20) % 2 == 0 ? 1 : -1) * (int)p.Shake : 0;
            float centre = (left ? 0.27f : 0.73f) * w + (left ? 1 : -1) * 6 * u;
            // Only the top 80% of the box fits on screen, so the battler is cut off by the bottom
            // edge; beat bobs it one cell.
            var at = new Vector2(Mathf.Round(centre - (rect.Position.X + rect.Size.X / 2f) * k) + nudge, Mathf.Round(h - rect.Position.Y * k - rect.Size.Y * k * 0.8f) + beat);
            c.DrawSetTransform(at, 0, new Vector2(k, k));
            float D = left ? 1 : -1;
            // A rim in the outline colour, offset toward the side it faces, drawn before the body.
            foreach (var o in new[] { new Vector2(D, 0), new Vector2(D, -1), new Vector2(0, -1) })
                sprite.Draw(c, f, o / k, edge, true, flip: left);
            sprite.Draw(c, f, Vector2.Zero, halo, flip: left);
            c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        /// The cast's backs in a row across the frame, over the rail glints.
        void PaintRow(Sketch2D c, FilmPiece p)
        {
            // Nothing is drawn before the piece's start time.
            if (_t < p.At) return;
            int w = _cells.X, h = _cells.Y; float u = U;
            var edge = new Color(p.Color.Length > 0 ? p.Color[0] : "#ffd890");
            var halo = new Color(p.Color.Length > 1 ? p.Color[1] : "#6a5c78");
            if (p.Focus is { Length: >= 3 } focus) Glints(c, focus[0] * w, focus[1] * h, focus[2] * h);
            for (int i = 0; i < p.Who.Length; i++)
            {
                var sprite = Back(p.Who[i]); if (sprite == null) continue;
                var rect = Facing(sprite, true);
                // Sizes are per cast, with the last given size reused for the rest and 0.5 by
                // default.
                float size = p.Size is { Length: > 0 } s0 ? s0[Math.Min(i, s0.Length - 1)] : 0.5f;
                // Without Across, the casts are spaced evenly; three casts stand at 1/6, 1/2 and
                // 5/6 of the width.
                float across = p.Across is { } a && a.Length > i ? a[i] : (i + 0.5f) / p.Who.Length;
                int k = Math.Max(1, Mathf.RoundToInt((h * size) / rect.Size.Y));
                int beat = SignatureArt.Step(_t + i * 0.37f, 1.6f) % 2;
                // Each drifts a little to the right as the shot runs.
                var at = new Vector2(Mathf.Round(across * w + 5 * u - (rect.Position.X + rect.Size.X / 2f) * k),
                    Mathf.Round(h - rect.Position.Y * k - rect.Size.Y * k * 0.8f) + beat);
                // Frame offsets of 17 and a beat offset of 0.37 s per cast keep the row from
                // moving in unison.
                int f = SignatureArt.Step(_t) + i * 17;
                c.DrawSetTransform(at, 0, new Vector2(k, k));
                foreach (var o in new[] { new Vector2(1, 0), new Vector2(1, -1), new Vector2(0, -1) })
                    sprite.Draw(c, f, o / k, edge, true, flip: true);
                sprite.Draw(c, f, Vector2.Zero, halo, flip: true);
                c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
        }
        /// Flickering rail-glint bars in a strip that widens toward the bottom, picked from a warm palette.
        void Glints(Sketch2D c, float x, float top, float bottom)
        {
            // Flickering bars are drawn in rows that spread further apart and widen toward the
            // bottom.
            var bars = new[] { SignatureArt.Rgb(0xFF, 0xF8, 0xE0), SignatureArt.Rgb(0xFF, 0xE2, 0xA8), SignatureArt.Rgb(0xFF, 0xCC, 0x92) };
            var band = SignatureArt.Rgb(0xFF, 0xC4, 0x96);
            int beat = SignatureArt.Step(_t, 8);
            int ri = 0;
            for (float y = top + 1; y < bottom; ri++)
            {
                float far = (y - top) / Math.Max(1, bottom - top);
                // Half-width grows from 3 cells at the top to nearly 55 at the bottom.
                float half = 3 + far * 52;
                // A faint continuous run under the bars.
                c.DrawRect(new Rect2(Mathf.Round(x - half * 0.8f), Mathf.Round(y), Mathf.Round(half * 1.6f), 1), new Color(band, 0.16f * (1 - far * 0.5f)));
                // Two bars per row at the top, rising to at most six near the bottom, because far
                // stays below 1.
                int count = 2 + (int)(far * 5);
                for (int i = 0; i < count; i++)
                {
                    float on = SpeedFx.Hash(ri * 31 + i, beat + i * 3);
                    // Bars whose hash falls under 0.35 are skipped; beat changes the hash eight
                    // times a second, which makes them flicker.
                    if (on < 0.35f) continue;
                    float off = (SpeedFx.Hash(ri * 17 + i * 5, 7) * 2 - 1) * half;
                    int width = 2 + (int)(far * 8 * SpeedFx.Hash(ri, i + 11));
                    var color = bars[(ri + i) % bars.Length];
                    c.DrawRect(new Rect2(Mathf.Round(x + off - width / 2f), Mathf.Round(y), width, 1), new Color(color, 0.6f + 0.4f * on));
                }
                // Row spacing grows with depth, so the rows thin out toward the bottom.
                y += 1 + (y - top) * 0.025f;
            }
        }
        /// The sprite's used box at frame zero, mirrored across the sheet when asSheet.
        static Rect2 Facing(BattleSprite sprite, bool asSheet) => asSheet
            ? new Rect2(sprite.Size.X - sprite.Bounds(0).End.X, sprite.Bounds(0).Position.Y, sprite.Bounds(0).Size)
            : sprite.Bounds(0);

        /// A cut-in panel: a band whose top leans by Tilt, cut off on its inner side by a Slant edge.
        readonly record struct Panel(bool Left, float Ox, float T0, float Height, float Side)
        {
            /// <summary>
            /// The top edge rises to the right by Tilt rows per column, measured from the panel's
            /// travel offset.
            /// </summary>
            public float Top(float x) => T0 - Tilt * (x - Ox);
            /// <summary>
            /// The column of the cut-off side at row y: it leans Slant columns per row, starting at
            /// the inner edge where it meets the top.
            /// </summary>
            public float SideAt(float y) => Side + Ox - Slant * (y - Top(Side + Ox));
            /// <summary>
            /// The inverse of SideAt, giving the row at which column x meets the cut-off side.
            /// </summary>
            public float SideRow(float x) => Top(Side + Ox) + (Side + Ox - x) / Slant;
            /// <summary>
            /// A column's filled rows. For a left panel the cut-off side caps the bottom; for a
            /// right panel it raises the top. For example, at 320x180 with no travel, column 160
            /// spans rows 23 to 123, and column 182 is about empty.
            /// </summary>
            public (int, int) Rows(float x)
            {
                float top = Top(x), bottom = top + Height;
                if (Left) bottom = Mathf.Min(bottom, SideRow(x)); else top = Mathf.Max(top, SideRow(x));
                return ((int)Mathf.Round(top), (int)Mathf.Round(bottom));
            }
            public (float, float) Span(float y)
            {
                // The two columns where row y meets the top edge and the bottom edge; between them
                // the row is inside the band.
                float a = Ox + (T0 - y) / Tilt, b = Ox + (T0 + Height - y) / Tilt;
                float from = Mathf.Min(a, b), to = Mathf.Max(a, b);
                // The open end is capped at −40 for a left panel and at 10000 for a right panel,
                // and the cut-off side closes the other end.
                return Left ? (Mathf.Max(from, -40), Mathf.Min(to, SideAt(y))) : (Mathf.Max(from, SideAt(y)), Mathf.Min(to, 10000));
            }
        }
    }
}
