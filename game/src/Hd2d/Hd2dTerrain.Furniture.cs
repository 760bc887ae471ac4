using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain
{
    /// Puts up the start and finish gates, the segment signs, the distance posts
    /// and the bend chevrons, then builds them into one mesh. Course metres become
    /// a pixel offset by U.
    private void AddFurniture()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var geo = Geometry;
        // A gap is kept only as a pair of floats; any other value clears it, and the pair is
        // turned from course metres into pixel offsets by dividing by U.
        FinishBunting.Clear = FinishGateGap is (float a, float b)
            ? (a / U, b / U)
            : null;
        // The start gate sits just behind the origin at -3, the finish gate at the far end of the
        // run. These two positions must match the ones PlaceNameBoards reserves, or name boards
        // could land on a gate.
        AddGate(-3f, "START", new Color("2b6cb0"));
        AddGate(geo.TotalX * U, "FINISH", FinishRed);
        // Segment signs come before distance posts and chevrons because each piece claims its
        // interval in _taken. Chevrons test against everything claimed so far, so anything added
        // earlier wins the space.
        for (int i = 0; i < geo.Course.Segments.Length; i++)
            AddSegmentSign(i);
        // Plates go every 100 metres, starting at 100 and stopping before the course length. A 250
        // m course gets plates at 100 and 200 only.
        for (int m = 100; m < geo.Course.Length; m += 100)
            AddDistancePost(m);
        for (int i = 0; i < geo.Course.Segments.Length; i++)
        {
            var seg = geo.Course.Segments[i];
            if (!Bends || seg.Bend == 0) continue;
            // Tighter bends get denser chevrons. Bend 1 gives (4-1)*2*24+48 = 192, bend 3 gives
            // 96, and a bend of magnitude 4 or more is floored at 48.
            float spacing = Math.Max(0, 4 - Math.Abs(seg.Bend)) * 2 * 24 + 48;
            // StartX must hold one more entry than there are segments, since i + 1 is read. The
            // +48 keeps a chevron from starting within 48 of the next segment.
            for (float x = geo.StartX[i] + RailBefore; x + 48f < geo.StartX[i + 1]; x += spacing)
                AddChevron(x * U, seg.Bend);
        }
        BuildFurniture();
        GD.Print($"furniture: {_pieceCount} pieces built in {watch.ElapsedMilliseconds} ms");
    }
    /// A bend chevron on a post, put up only where its stretch of the run is free.
    private void AddChevron(float x, int bend)
    {
        // Only the bend's magnitude sets the board width. The sign of the bend is passed on
        // separately and does not change the face.
        var baked = ChevronBoard(Math.Abs(bend), Turns.Board, Turns.Arrow);
        float half = baked.GetWidth() * U / 2f;
        // A chevron is the only piece that is skipped when its space is taken. Free also claims
        // the interval when it succeeds, so no separate Take is needed.
        if (!Free(x - half, x + half)) return;
        NextPiece();
        var at = Spot(x, Turn(x, half, BoardFloor, 0.20833334f, 0.125f));
        float boardTop = BoardFloor + baked.GetHeight() * U;
        // The post stops one board pixel below the board top.
        Post(at, Vector3.Zero, boardTop - 0.083333336f, Turns.Logs ? LogPost : PostGrey);
        AddBoard(baked, Painted(baked, BoardBack), U, 3, at,
            new Vector3(0f, BoardFloor, 0.20833334f));
    }
    /// A distance plate on a post at the given metre mark.
    private void AddDistancePost(int metres)
    {
        // Metres become course units at ten per metre, then pixels via U. The 100 m plate sits at
        // course x 1000.
        float x = metres * 10f * U;
        const float faces = 1.25f;
        var image = DistancePlate(metres);
        float half = image.GetWidth() * U / 2f;
        // Plates always claim their interval, even where it overlaps, so they are never dropped.
        Take(x - half, x + half);
        NextPiece();
        var at = Spot(x, Turn(x, half, faces, 0.20833334f, 0.125f));
        // The post reaches the middle of the plate.
        Post(at, Vector3.Zero, faces + image.GetHeight() * U / 2f, Colors.White);
        AddBoard(image, Painted(image, Navy), U, 3, at,
            new Vector3(0f, faces, 0.20833334f));
    }
    /// A segment's signpost, where the kit puts up none, and its name board on
    /// two posts at the slot placed for it.
    private void AddSegmentSign(int i)
    {
        var geo = Geometry;
        float postX = (geo.StartX[i] + 30f) * U;
        // A signpost cut from the sign tile is added only when the kit did not put one up here.
        // Its interval is claimed either way, through Take or by the kit.
        if (!KitSignpost(postX))
        {
            var signpost = Signpost();
            if (signpost != null)
            {
                // The signpost is scaled at 0.083333336 per tile pixel rather than by U.
                // PlaceNameBoards uses the same figure for postHalf, and the two must agree.
                float half = signpost.GetWidth() * 0.083333336f / 2f;
                const float front = 0.125f;
                Take(postX - half, postX + half);
                NextPiece();
                // A depth of twice the front is passed, so Turn treats the sign as reaching as far
                // behind the post line as in front of it.
                var post = Spot(postX, Turn(postX, half, 0f, front, 2f * front));
                AddBoard(signpost, Painted(signpost, Wood), 0.083333336f, 3, post,
                    new Vector3(0f, 0f, front));
            }
        }
        // The board position was fixed by PlaceNameBoards against its own reservation list, not
        // against _taken. Take records it here so later chevrons avoid it.
        var (boardX, board) = NameBoardAt(geo, i);
        float boardWidth = board.GetWidth() * U;
        // The centre of the board, where its spot and the turn are worked out.
        float missToBoard = boardX + boardWidth / 2f;
        Take(boardX, boardX + boardWidth);
        NextPiece();
        var at = Spot(missToBoard, Turn(missToBoard, boardWidth / 2f,
            1.8f, 0.20833334f, 0.125f));
        float boardTop = 1.8f + board.GetHeight() * U;
        foreach (float side in new[] { -1f, 1f })
            Post(at, new Vector3(side * (boardWidth / 2f - 0.25f), 0f, 0f),
                boardTop - 0.083333336f, Colors.White);
        AddBoard(board, Painted(board, Navy), U, 3, at,
            new Vector3(0f, 1.8f, 0.20833334f));
    }

    // Where each segment's name board stands along the run, and its face,
    // placed once per geometry.
    private static (float X, Image Board) NameBoardAt(TrackGeometry g, int i)
        => NameBoardPlaces.GetValue(g, PlaceNameBoards)[i];

    /// <summary>
    /// Runs once per geometry, and every piece's interval is reproduced here in the same order
    /// AddFurniture claims them. If a spacing or position in AddFurniture changes without the
    /// matching change here, boards will overlap other furniture.
    /// </summary>
    private static (float X, Image Board)[] PlaceNameBoards(TrackGeometry g)
    {
        int count = g.Course.Segments.Length;
        float postHalf = (Signpost()?.GetWidth() ?? 0) * 0.083333336f / 2f;
        var kept = new List<(float A, float B)>();
        bool Clear(float a, float b)
        {
            foreach (var (ta, tb) in kept)
                if (b > ta - 0.25f && a < tb + 0.25f) return false;
            return true;
        }
        foreach (float x in new[] { -3f, g.TotalX * U })
            kept.Add((x - TabletWallGlow, x + TabletWallGlow));
        for (int m = 100; m < g.Course.Length; m += 100)
        {
            float plate = m * 10f * U;
            float half = DistancePlate(m).GetWidth() * U / 2f;
            kept.Add((plate - half, plate + half));
        }
        for (int i = 0; i < count; i++)
        {
            float start = g.StartX[i];
            float post = (start + 30f) * U;
            kept.Add((post - postHalf, post + postHalf));
            var kind = g.Course.Segments[i].Kind;
            // Water and hurdle stretches are kept free so a board never stands over those
            // obstacles.
            if (kind == SegmentKind.Swim)
                kept.Add(((start + 120f) * U, (start + 280f) * U));
            if (kind == SegmentKind.Hazard)
                kept.Add(((start + 40f) * U,
                          (start + 40f + 96f) * U));
        }
        var spots = new (float X, Image Board)[count];
        for (int i = 0; i < count; i++)
        {
            var (name, length) = TrackRenderer.SignText(g.Course, i);
            string words = name + "\n" + length;
            // Faces are cached by their two text lines, so segments with the same wording share
            // one Image. This also lets Painted and the atlas reuse it.
            if (!NameBoards.TryGetValue(words, out var board))
                NameBoards[words] = board = NameBoard(new[] { name, length });
            float boardWidth = board.GetWidth() * U;
            float postX = (g.StartX[i] + 30f) * U;
            float toFoot = postX - postHalf - KerbTurning - boardWidth;
            float toTail = postX + postHalf + KerbTurning;
            float boardX = toFoot;
            // The first segment prefers the side after its post, since before it there is the
            // start gate. Later segments go after the post only when the side before is blocked
            // and the side after is clear.
            if (i == 0 ? Clear(toTail, toTail + boardWidth)
                : !Clear(toFoot, toFoot + boardWidth) && Clear(toTail, toTail + boardWidth))
                boardX = toTail;
            else
            {
                // Otherwise the board slides back from its first spot in 0.25 steps, at most
                // SolidReach. If nothing fits, it stays at toFoot even when overlapping.
                for (float x = toFoot; x > toFoot - SolidReach; x -= 0.25f)
                    if (Clear(x, x + boardWidth))
                    {
                        boardX = x;
                        break;
                    }
            }
            // Each placed board is reserved, so later segments' boards avoid it.
            kept.Add((boardX, boardX + boardWidth));
            spots[i] = (boardX, board);
        }
        return spots;
    }

    /// The box, in fold pixels, that a segment's name board covers above the
    /// given edge.
    public static Rect2 NameBoardBox(TrackGeometry g, int i, float edgeY)
    {
        var (boardX, board) = NameBoardAt(g, i);
        // The box is in fold pixels. The top is the board height plus a fixed 43.199997 above the
        // edge, which is the 1.8 floor expressed at the board scale.
        float top = edgeY - 43.199997f - board.GetHeight();
        // X is divided back by U to get pixels.
        return new(boardX / U, top, board.GetWidth(), board.GetHeight());
    }

    /// A start or finish gate: its banner on a post, unless the kit builds the
    /// finish gate itself.
    private void AddGate(float x, string word, Color colour)
    {
        var image = Banner(word, colour);
        // If the kit builds the finish gate, nothing here is claimed or drawn for it.
        if (word == "FINISH" && KitFinishGate(x, image, colour)) return;
        float half = image.GetWidth() * U / 2f, bottom = 7f - image.GetHeight() * U / 2f;
        // A gate claims only KerbTurning on each side, not its banner's width.
        Take(x - KerbTurning, x + KerbTurning);
        // Gates get piece -1, so they get no bounding box or fade slot in BuildFurniture.
        _piece = -1;
        var at = Spot(x, Turn(x, half, bottom, 0.25f, 0.125f));
        Post(at, Vector3.Zero, bottom + image.GetHeight() * U / 2f, new Color("e2e8f0"), 6);
        AddBoard(image, Painted(image, colour.Darkened(0.35f)), U, 3, at,
            new Vector3(0f, bottom, 0.25f));
    }

    // Each piece claims its interval along the run. A piece is put up only where
    // its interval keeps clear of the ones already claimed.
    private bool Free(float a, float b)
    {
        foreach (var (ta, tb) in _taken)
            if (b > ta - TabletWallGlow && a < tb + TabletWallGlow) return false;
        _taken.Add((a, b));
        return true;
    }

    /// <summary>
    /// Claims without checking, for pieces that must stand whatever is near.
    /// </summary>
    private void Take(float a, float b) => _taken.Add((a, b));

    /// <summary>
    /// Checks like Free but claims nothing.
    /// </summary>
    private bool Clear(float a, float b)
    {
        foreach (var (ta, tb) in _taken)
            if (b > ta - TabletWallGlow && a < tb + TabletWallGlow) return false;
        return true;
    }

    /// Starts the next piece of furniture.
    private void NextPiece()
        => _piece = _pieceCount++;

    /// A piece's place: its spot on the ground at the post line, warped onto the
    /// fold and turned by the given angle.
    private Transform3D Spot(float x, float turn)
    {
        var place = Hd2dCurve.Warp(new Vector3(x, HeightAt(x, PostZ), PostZ), out float angle);
        return new Transform3D(new Basis(Vector3.Up, angle + turn), place);
    }

    /// The angle, stepping down from 30 degrees a degree at a time, at which a piece
    /// of the given half width, front and depth stays between the stands or bank
    /// limit and the rail or lane limit; where none fits it is not turned.
    private float Turn(float x, float half, float bottom, float front, float depth)
    {
        float other = InStands(x - half, x + half)
            ? (bottom < RailHeight ? StandsWallLimit : StandsRowLimit) : BankLimit;
        // The clamp keeps SegmentAt in range for pieces at or beyond either end, such as the start
        // gate at -3.
        int segment = Geometry.SegmentAt(Mathf.Clamp(x / U, 0f, Geometry.TotalX - 1f));
        float rail = bottom < RailHeight && Theme.Looks[segment].Rails ? RailLimit : LaneLimit;
        for (float alpha = Mathf.DegToRad(30f); alpha > 0f; alpha -= Mathf.DegToRad(1f))
        {
            float sin = Mathf.Sin(alpha), cos = Mathf.Cos(alpha);
            // Rejects an angle when the back corner crosses the stands or bank limit, or when the
            // front corner crosses the rail or lane limit.
            if (PostZ + (front - depth) * cos - half * sin < other
                || PostZ + front * cos + half * sin > rail) continue;
            return alpha;
        }
        return 0f;
    }

    /// A feature's post: from the track deck up to its top.
    private void Post(Transform3D at, Vector3 foot, float top, Color colour, int size = 4)
    {
        if (KitPost(at, foot, top, colour, size)) return;
        var at2 = Hd2dCurve.Unwarp(at * foot);
        // The post is dropped below the deck by KerbTurning so no gap shows at its foot.
        float down = HeightAt(at2.X, PostZ) - at.Origin.Y - KerbTurning;
        float side = size * U;
        _blocks.Add(new PostBox(at,
            new Vector3(foot.X, (down + top) / 2f, foot.Z),
            new Vector3(side, top - down, side),
            colour, _piece));
    }

    /// A flat board with a front and a back face, placed at an offset from a spot.
    private void AddBoard(Image front, Image back, float texel, int depth, Transform3D at, Vector3 offset)
    {
        _boards.Add(new Board(front, back, texel, depth, at * new Transform3D(Basis.Identity, offset), _piece));
    }

    /// A chevron face for a bend: a board bordered in the arrow colour with one
    /// arrow for each step of the bend, cached.
    private static Image ChevronBoard(int bend, Color board, Color arrow)
    {
        if (ChevronFaces.TryGetValue((bend, board, arrow), out var cached)) return cached;
        // Each arrow step adds 14 pixels. Bend 2 gives 22+28 = 50 wide.
        int width = 22 + bend * 14;
        int height = 24;
        var px = new byte[4 * width * height];
        var boardInk = Stored(board);
        var arrowInk = Stored(arrow);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Put(px, width, x, y,
                    x < 2 || y < 2
                    || x >= width - 2 || y >= height - 2
                        ? arrowInk : boardInk);
        for (int position = 0; position < bend; position++)
            for (int y = 5; y <= 18; y++)
            {
                // A V shape: the offset peaks at 6 around rows 11 and 12 and falls to 0.5
                // truncated to 0 at rows 5 and 18, so each arrow points right.
                int tail = 9 + position * 14
                           + (int)(6f - Math.Abs(y - 11.5f));
                for (int x = 0; x < 3; x++)
                    if (tail + x < width - 2)
                        Put(px, width, tail + x, y, arrowInk);
            }
        return ChevronFaces[(bend, board, arrow)] = Picture(width, height, px);
    }

    /// A distance plate's face: the metres in a 3x5 digit font at double size,
    /// white on navy inside a gold rim, cached.
    private static Image DistancePlate(int metres)
    {
        if (Plates.TryGetValue(metres, out var plate)) return plate;
        string text = metres.ToString();
        // Each digit is 4 columns (3 plus a gap) at double size, plus a 3-pixel margin each side.
        // 400 gives 3*8+6 = 30.
        int width = text.Length * 4 * 2 + 6;
        const int height = 16;
        var px = new byte[4 * width * height];
        var rim = Stored(Gold);
        var fill = Stored(Navy);
        var digit = Stored(Colors.White);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Put(px, width, x, y, x == 0 || y == 0 || x == width - 1 || y == height - 1 ? rim : fill);
        for (int d = 0; d < text.Length; d++)
        {
            // Only digit characters are expected; metres is never negative here.
            string glyph = Digits[text[d] - '0'];
            for (int gy = 0; gy < 5; gy++)
                for (int gx = 0; gx < 3; gx++)
                    if (glyph[gy * 3 + gx] == '1')
                        for (int sy = 0; sy < 2; sy++)
                            for (int sx = 0; sx < 2; sx++)
                                Put(px, width,
                                    3 + d * 4 * 2
                                    + gx * 2 + sx,
                                    3 + gy * 2 + sy, digit);
        }
        return Plates[metres] = Picture(width, height, px);
    }

    /// A name board's face: its lines of lettering on a navy board rimmed in gold.
    private static Image NameBoard(params string[] lines)
    {
        var letters = Lettering(lines, 1);
        int width = letters.GetWidth() + 12;
        // The extra height is 2 less than the width margin, matching the 6 and 5 stamp offsets.
        int height = letters.GetHeight() + 12 - 2;
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        image.Fill(Navy);
        Rim(image, 1, 2, Gold);
        Stamp(image, letters, 6, 5);
        return image;
    }

    /// A gate banner, its word in double-size lettering, cached.
    private static Image Banner(string word, Color colour)
    {
        if (Banners.TryGetValue(word, out var image)) return image;
        var word_ = Lettering(new[] { word }, 2);
        int width = word_.GetWidth() + 20;
        int height = word_.GetHeight() + 20
                     - 4;
        image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        image.Fill(colour);
        Rim(image, 3, 2, Colors.White.Lerp(colour, TabletWallGlow));
        Stamp(image, word_, 10,
            8);
        return Banners[word] = image;
    }

    /// A few pixels in along each side of an image.
    private static void Rim(Image img, int inset, int thick, Color colour)
    {
        int w = img.GetWidth(), h = img.GetHeight();
        for (int t = 0; t < thick; t++)
        {
            int i = inset + t;
            img.FillRect(new Rect2I(i, i, w - 2 * i, 1), colour);
            img.FillRect(new Rect2I(i, h - 1 - i, w - 2 * i, 1), colour);
            img.FillRect(new Rect2I(i, i, 1, h - 2 * i), colour);
            img.FillRect(new Rect2I(w - 1 - i, i, 1, h - 2 * i), colour);
        }
    }

    /// One picture pasted onto another at a pixel, the opaque part.
    private static void Stamp(Image onto, Image pic, int x, int y)
    {
        int ow = onto.GetWidth(), oh = onto.GetHeight();
        int pw = pic.GetWidth(), ph = pic.GetHeight();
        byte[] a = onto.GetData(), b = pic.GetData();
        for (int py = 0; py < ph; py++)
            for (int px = 0; px < pw; px++)
            {
                int si = 4 * (py * pw + px);
                // Pixels with alpha under 128 are left as the board shows through, and anything
                // past the right or bottom edge is cut off.
                if (b[si + 3] < 128 || x + px >= ow || y + py >= oh) continue;
                Buffer.BlockCopy(b, si, a, 4 * ((y + py) * ow + x + px), 4);
            }
        onto.SetData(ow, oh, false, Image.Format.Rgba8, a);
    }

    /// A board's back: the front's opaque silhouette in one paint, cached.
    private static Image Painted(Image front, Color paint)
    {
        // Keyed by the Image instance, so the cache only hits for the same cached face.
        if (Backs.TryGetValue((front, paint), out var back)) return back;
        int width = front.GetWidth(), height = front.GetHeight();
        var any = front.GetData();
        var px = new byte[any.Length];
        var stored = Stored(paint);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (any[4 * (y * width + x) + 3] >= 128)
                    Put(px, width, x, y, stored);
        return Backs[(front, paint)] = Picture(width, height, px);
    }

    /// The bytes a colour is stored as in an RGBA8 image, found by setting a
    /// pixel rather than by guessing the conversion.
    private static (byte, byte, byte, byte) Stored(Color c)
    {
        if (StoredColours.TryGetValue(c, out var stored)) return stored;
        var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
        image.SetPixel(0, 0, c);
        byte[] px = image.GetData();
        return StoredColours[c] = (px[0], px[1], px[2], px[3]);
    }

    /// Sets a pixel to a colour already stored.
    private static void Put(byte[] px, int w, int x, int y, (byte R, byte G, byte B, byte A) c)
    {
        int o = 4 * (y * w + x);
        (px[o], px[o + 1], px[o + 2], px[o + 3]) = c;
    }

    /// An RGBA8 image from raw pixels.
    private static Image Picture(int w, int h, byte[] px)
        => Image.CreateFromData(w, h, false, Image.Format.Rgba8, px);

    /// Every pixel of a face, converted first if the import hands it another
    /// format.
    private static byte[] Rgba(Image img)
    {
        if (img.GetFormat() == Image.Format.Rgba8) return img.GetData();
        var copy = (Image)img.Duplicate(false);
        copy.Convert(Image.Format.Rgba8);
        return copy.GetData();
    }

    /// The signpost cut out of the sign tile: its reddish opaque pixels, cropped
    /// to their bounds, looked up once.
    private static Image? Signpost()
    {
        if (_signpostLooked) return _signpost;
        _signpostLooked = true;
        var image = GameContent.Texture("tiles/objects/Sign.png")?.GetImage();
        if (image == null) return null;
        if (image.IsCompressed()) image.Decompress();
        image.Convert(Image.Format.Rgba8);
        int width = image.GetWidth(), height = image.GetHeight();
        int left = width, top = height, right = -1, bottom = -1;
        var keep = new bool[width, height];
        byte[] px = image.GetData();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int o = 4 * (y * width + x);
                // Keeps opaque pixels whose red exceeds blue by more than a quarter. An image with
                // none gives null, and because the lookup is marked done, it is never retried.
                keep[x, y] = px[o + 3] >= 128 && px[o] / 255f - px[o + 2] / 255f > 0.25f;
                if (!keep[x, y]) continue;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        if (right < 0) return null;
        int cutWidth = right - left + 1, cutHeight = bottom - top + 1;
        var cut = new byte[4 * cutWidth * cutHeight];
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
                if (keep[x, y])
                    Buffer.BlockCopy(px, 4 * (y * width + x), cut, 4 * ((y - top) * cutWidth + x - left), 4);
        return _signpost = Picture(cutWidth, cutHeight, cut);
    }

    /// Lines of white pixel lettering, each centred, drawn unsmoothed from the
    /// pixel font at size 16 and scaled up by whole pixels.
    private static Image Lettering(string[] lines, int scale)
    {
        var font = GD.Load<FontFile>("res://content/fonts/DotGothic16-Regular.ttf");
        if (_letters == null)
            _letters = new FontFile
            {
                Data = font.Data,
                Antialiasing = TextServer.FontAntialiasing.None,
                Hinting = TextServer.Hinting.None,
                SubpixelPositioning = TextServer.SubpixelPositioning.Disabled,
                GenerateMipmaps = false,
            };
        // Fallbacks are copied from the loaded font on every call, since the lettering copy is
        // only made once.
        if (!_letters.Fallbacks.SequenceEqual(font.Fallbacks))
            _letters.Fallbacks = font.Fallbacks;
        var server = TextServerManager.GetPrimaryInterface();
        var shaped = new List<(Rid Text, float Width)>();
        float widest = 0f, ascent = 0f, descent = 0f;
        foreach (string line in lines)
        {
            var text = server.CreateShapedText(TextServer.Direction.Auto, TextServer.Orientation.Horizontal);
            server.ShapedTextAddString(text, line, _letters.GetRids(), 16, null, "", default);
            float width = (float)server.ShapedTextGetWidth(text);
            shaped.Add((text, width));
            widest = Mathf.Max(widest, width);
            ascent = Mathf.Max(ascent, (float)server.ShapedTextGetAscent(text));
            descent = Mathf.Max(descent, (float)server.ShapedTextGetDescent(text));
        }
        // Lines are packed 2 pixels tighter than ascent plus descent.
        int lineHeight = Mathf.CeilToInt(ascent + descent) - 2;
        int w = Mathf.CeilToInt(widest);
        int h = lineHeight * lines.Length;
        var ink = new bool[w, h];
        var pages = new Dictionary<(Rid, long), (byte[] Px, int Width)>();
        var size = new Vector2I(16, 0);
        for (int l = 0; l < shaped.Count; l++)
        {
            var (text, width) = shaped[l];
            // The floor keeps each centred line on whole pixels.
            float pen = Mathf.Floor((widest - width) / 2f);
            foreach (var glyph in server.ShapedTextGetGlyphs(text))
            {
                Rid fontRid = glyph["font_rid"].AsRid();
                long index = glyph["index"].AsInt64();
                Vector2 offset = glyph["offset"].AsVector2();
                // Index 0 and invalid fonts have no picture but still advance the pen.
                if (fontRid.IsValid && index != 0)
                {
                    server.FontRenderGlyph(fontRid, size, index);
                    long texture = server.FontGetGlyphTextureIdx(fontRid, size, index);
                    Rect2 uv = server.FontGetGlyphUVRect(fontRid, size, index);
                    Vector2 glyphOffset = server.FontGetGlyphOffset(fontRid, size, index);
                    if (texture >= 0 && uv.Size.X > 0f)
                    {
                        if (!pages.TryGetValue((fontRid, texture), out var page))
                        {
                            var pageImage = server.FontGetTextureImage(fontRid, size, texture);
                            if (pageImage.IsCompressed()) pageImage.Decompress();
                            pages[(fontRid, texture)] = page = (Rgba(pageImage), pageImage.GetWidth());
                        }
                        int left = Mathf.RoundToInt(pen + offset.X + glyphOffset.X);
                        int top = Mathf.RoundToInt(l * lineHeight + ascent - 1f + offset.Y + glyphOffset.Y);
                        for (int gy = 0; gy < (int)uv.Size.Y; gy++)
                            for (int gx = 0; gx < (int)uv.Size.X; gx++)
                            {
                                int x = left + gx, y = top + gy;
                                if (x >= 0 && y >= 0 && x < w && y < h
                                    && page.Px[4 * (((int)uv.Position.Y + gy) * page.Width + (int)uv.Position.X + gx) + 3] >= 128)
                                    ink[x, y] = true;
                            }
                    }
                }
                // Advance is multiplied by repeat, since one glyph entry may stand for several.
                pen += (float)glyph["advance"].AsDouble() * glyph["repeat"].AsInt32();
            }
            server.FreeRid(text);
        }
        int scaledWidth = w * scale;
        var px = new byte[4 * scaledWidth * h * scale];
        var white = Stored(Colors.White);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (ink[x, y])
                    for (int dy = 0; dy < scale; dy++)
                        for (int dx = 0; dx < scale; dx++)
                            Put(px, scaledWidth, x * scale + dx, y * scale + dy, white);
        return Picture(scaledWidth, h * scale, px);
    }

    /// Packs the posts' colours and the boards' faces into one atlas, emits every
    /// post and board into one mesh, keeps each piece's bounding box and the fade
    /// texture, and adds the mesh to the scene.
    private void BuildFurniture()
    {
        // With nothing to build, no mesh, boxes or fade texture are made.
        if (_boards.Count == 0 && _blocks.Count == 0) return;
        var images = new List<Image>();
        var swatches = new Dictionary<Color, int>();
        foreach (var block in _blocks)
            if (!swatches.ContainsKey(block.Colour))
            {
                // Post colours get 4x4 swatches, and UVs point one pixel in from the centre offset
                // of 2. This keeps sampling off the swatch edges.
                var swatch = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
                swatch.Fill(block.Colour);
                swatches[block.Colour] = images.Count;
                images.Add(swatch);
            }
        var faces = new Dictionary<Image, int>();
        int Slot(Image img)
        {
            if (faces.TryGetValue(img, out int slot)) return slot;
            images.Add(img);
            return faces[img] = images.Count - 1;
        }
        var boardSlots = new List<(int Front, int Back)>();
        foreach (var board in _boards)
            boardSlots.Add((Slot(board.Front), Slot(board.Back)));
        var (atlas, rects) = Pack(images);
        var atlasSize = new Vector2(atlas.GetWidth(), atlas.GetHeight());
        // Mipmaps are generated before the atlas goes into the material.
        atlas.GenerateMipmaps(false);
        var mesh = new Faces();
        foreach (var block in _blocks)
            EmitBlock(mesh, block, ((Vector2)rects[swatches[block.Colour]].Position + Vector2.One * 2f) / atlasSize);
        for (int n = 0; n < _boards.Count; n++)
            EmitBoard(mesh, _boards[n], rects[boardSlots[n].Front].Position, rects[boardSlots[n].Back].Position, atlasSize);
        _pieceBoxes = new Aabb[_pieceCount];
        var boxed = new bool[_pieceCount];
        void Box(int piece, Transform3D place, Vector3 centre, Vector3 extent)
        {
            if (piece < 0) return;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = place * (centre + new Vector3(
                    (corner & 1) == 0 ? -1 : 1,
                    (corner & 2) == 0 ? -1 : 1,
                    (corner & 4) == 0 ? -1 : 1) * extent / 2f);
                // The first corner starts the box and later corners and parts grow it, so a piece
                // built from a post and a board gets one box covering both.
                _pieceBoxes[piece] = boxed[piece] ? _pieceBoxes[piece].Expand(point) : new Aabb(point, Vector3.Zero);
                boxed[piece] = true;
            }
        }
        foreach (var block in _blocks)
            Box(block.Piece, block.Place, block.Centre, block.Size);
        foreach (var board in _boards)
        {
            var extent = new Vector3(board.Front.GetWidth(), board.Front.GetHeight(), board.Depth) * board.Texel;
            // Boards extend upward from their spot and back along negative Z by their depth.
            Box(board.Piece, board.Place, new Vector3(0f, extent.Y / 2f, -extent.Z / 2f), extent);
        }
        _fades = new float[_pieceCount];
        // One R8 pixel per piece, with width at least 1 so the image is valid with no pieces.
        _fadeImage = Image.CreateEmpty(Math.Max(1, _pieceCount), 1, false, Image.Format.R8);
        _fadeTexture = ImageTexture.CreateFromImage(_fadeImage);
        _furniture = new MeshInstance3D
        {
            Mesh = mesh.Mesh(WeatheredFurnitureMaterial(atlas, rects, _fadeTexture)),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
        };
        AddChild(_furniture);
        AddKitFurniture();
        // Lists are cleared after building, so a second call builds nothing new.
        _boards.Clear();
        _blocks.Clear();
    }

    // The furniture's paints.
    private static readonly Color Navy = new("1c2c5c");
    private static readonly Color Gold = new("e8b830");
    private static readonly Color Wood = new("8a5a35");
    private static readonly Color PostGrey = new("a0a8b0");
    private static readonly Color LogPost = new("6b4a2b");
    private static readonly Color FinishRed = new("c53030");
    private static readonly Color BoardBack = new("2d3748");

    // The faces made once and shared, by what they show.
    private static readonly Dictionary<int, Image> Plates = new();
    private static readonly Dictionary<string, Image> Banners = new();
    private static readonly Dictionary<(Image, Color), Image> Backs = new();
    private static readonly Dictionary<(int, Color, Color), Image> ChevronFaces = new();
    private static readonly Dictionary<string, Image> NameBoards = new();
    private static readonly Dictionary<Color, (byte, byte, byte, byte)> StoredColours = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TrackGeometry, (float X, Image Board)[]> NameBoardPlaces = new();

    // The distance plates' 3x5 digits, row by row, 1 for a lit pixel.
    private static readonly string[] Digits =
    {
        "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111",
    };

    // The finish gate's span along the run, its banner's width about the line, which the bunting
    // and the stands leave clear.
    private (float, float)? FinishGateGap
    {
        get
        {
            float x = Geometry.TotalX * U, half = Banner("FINISH", FinishRed).GetWidth() * U / 2f;
            return (x - half, x + half);
        }
    }

    // The kit's own furniture, where the kit dresses the course: each piece goes into one kit mesh
    // in course coordinates, and its box is kept. Each says whether the kit built the piece.
    private bool KitPost(Transform3D at, Vector3 foot, float top, Color colour, int size)
    {
        if (!KitFurniture) return false;
        var spot = Hd2dCurve.Unwarp(at * foot);
        float ground = HeightAt(spot.X, spot.Z), side = size * U;
        TorsaTec.Art.Props.Furniture.Post(_kitFurniture, Turns.Logs ? "wood" : "paint", spot.X, spot.Z, ground - KerbTurning, at.Origin.Y + top, side);
        _kitBoxes.Add((0, new Aabb(new Vector3(spot.X - side, ground, spot.Z - side), new Vector3(2f * side, at.Origin.Y + top - ground, 2f * side))));
        return true;
    }

    private bool KitSignpost(float x)
    {
        if (!KitFurniture) return false;
        const float width = 1.4f, height = 1.6f;
        if (!Free(x - width / 2f, x + width / 2f)) return true;
        var sign = new TorsaTec.Art.Geometry.ArtMesh();
        TorsaTec.Art.Props.Furniture.Signpost(sign, width, height, 0.2f);
        float ground = HeightAt(x, PostZ);
        _kitFurniture.Merge(sign, new System.Numerics.Vector3(x, ground, PostZ));
        _kitBoxes.Add((1, new Aabb(new Vector3(x - width / 2f, ground, PostZ - 0.2f), new Vector3(width, height, 0.4f))));
        return true;
    }

    private bool KitFinishGate(float x, Image banner, Color colour)
    {
        if (!KitFurniture || !TorsaTec.Art.Kit.FinishGates.Has(Geometry.Course.Venue)) return false;
        var gate = new TorsaTec.Art.Geometry.ArtMesh();
        if (TorsaTec.Art.Kit.FinishGates.Build(gate, Geometry.Course.Venue, TrackNearZ - TrackFarZ, banner.GetWidth() * U, banner.GetHeight() * U) is null) return false;
        float mid = (TrackFarZ + TrackNearZ) / 2f;
        _kitFurniture.Merge(gate, new System.Numerics.Vector3(x, HeightAt(x, mid), mid), Mathf.Pi / 2f);
        Take(x - KerbTurning, x + KerbTurning);
        return true;
    }

    // The kit mesh, once every piece is in, as one node.
    private void AddKitFurniture()
    {
        if (_kitFurniture.Triangles == 0) return;
        var node = new MeshInstance3D
        {
            Mesh = TorsaTec.Game.Art.ArtMeshes.ToArrayMesh(_kitFurniture, TorsaTec.Game.Art.ArtMaterials.For),
            Name = "KitFurniture",
        };
        node.AddToGroup("hd2d_level");
        AddChild(node);
    }

    // A post's box into the furniture mesh: six faces placed by its transform, every vertex on
    // its colour's swatch, the piece's index riding in UV2 for its fade.
    private static void EmitBlock(Faces mesh, PostBox block, Vector2 uv)
    {
        var half = block.Size / 2f;
        var piece = new Vector2(block.Piece, 0f);
        foreach (var n in new[] { Vector3.Right, Vector3.Left, Vector3.Up, Vector3.Down, Vector3.Back, Vector3.Forward })
        {
            // Two axes across the face, so its four corners go round it.
            var a = n.X != 0 ? Vector3.Up : Vector3.Right;
            var b = n.Cross(a);
            Vector3 Corner(float s, float t) => block.Place * (block.Centre + (n + a * s + b * t) * half);
            var normal = (block.Place.Basis * n).Normalized();
            var (c0, c1, c2, c3) = (Corner(-1, -1), Corner(1, -1), Corner(1, 1), Corner(-1, 1));
            foreach (var v in new[] { c0, c1, c2, c0, c2, c3 }) mesh.Add(v, normal, uv, piece);
        }
    }

    // A board into the furniture mesh: its front picture facing the track, its back picture
    // mirrored behind it, its depth in texels between, standing up from its spot; the piece's
    // index rides in UV2.
    private static void EmitBoard(Faces mesh, Board board, Vector2 front, Vector2 back, Vector2 atlasSize)
    {
        int w = board.Front.GetWidth(), h = board.Front.GetHeight();
        float hw = w * board.Texel / 2f, tall = h * board.Texel, deep = board.Depth * board.Texel;
        var piece = new Vector2(board.Piece, 0f);
        void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3, Vector3 n)
        {
            var normal = (board.Place.Basis * n).Normalized();
            var (a, b, c, d) = (board.Place * p0, board.Place * p1, board.Place * p2, board.Place * p3);
            mesh.Add(a, normal, u0 / atlasSize, piece); mesh.Add(b, normal, u1 / atlasSize, piece); mesh.Add(c, normal, u2 / atlasSize, piece);
            mesh.Add(a, normal, u0 / atlasSize, piece); mesh.Add(c, normal, u2 / atlasSize, piece); mesh.Add(d, normal, u3 / atlasSize, piece);
        }
        // Front, at z 0: left edge at the picture's left, bottom at its bottom row.
        Quad(new(-hw, 0, 0), new(hw, 0, 0), new(hw, tall, 0), new(-hw, tall, 0),
            front + new Vector2(0, h), front + new Vector2(w, h), front + new Vector2(w, 0), front, Vector3.Back);
        // Back, mirrored so it reads the right way round from behind.
        Quad(new(hw, 0, -deep), new(-hw, 0, -deep), new(-hw, tall, -deep), new(hw, tall, -deep),
            back + new Vector2(0, h), back + new Vector2(w, h), back + new Vector2(w, 0), back, Vector3.Forward);
        // The edges, in the back's paint at its middle.
        var edge = back + new Vector2(w / 2f, h / 2f);
        Quad(new(-hw, tall, 0), new(hw, tall, 0), new(hw, tall, -deep), new(-hw, tall, -deep), edge, edge, edge, edge, Vector3.Up);
        Quad(new(-hw, 0, -deep), new(-hw, 0, 0), new(-hw, tall, 0), new(-hw, tall, -deep), edge, edge, edge, edge, Vector3.Left);
        Quad(new(hw, 0, 0), new(hw, 0, -deep), new(hw, tall, -deep), new(hw, tall, 0), edge, edge, edge, edge, Vector3.Right);
    }
}
