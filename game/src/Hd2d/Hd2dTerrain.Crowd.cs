using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Art.Color;
using TorsaTec.Art.People;
using TorsaTec.Sim;
using Rng = TorsaTec.Art.Rng;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
    public float? SeaLevel => Theme.Horizon == "sea" ? _profile.Min(p => p.Y) - 0.8f : null;

    void AddBerryTrees(Node3D into)
    {
        var trees = BerryTrees();
        if (trees.Count == 0) return;
        var picture = BerryTreePicture();
        // All three of shape, voxel body and depth map must be present; if the picture yields no
        // solid shape, no trees are built at all.
        if (!(SolidShape(picture) is (var shape, var squash, _, _))
            || Hd2dVoxel.Of(picture, shape, squash) is not Hd2dVoxel.Body voxel
            || Hd2dVoxel.DepthOf(picture, shape, squash) is not int[,] depth) return;
        float width = picture.GetWidth() * 2f * U, height = picture.GetHeight() * 2f * U;
        float body = 0.5f;

        var canopy = PropMaterial(picture, voxel);  // the canopy
        const GeometryInstance3D.ShadowCastingSetting cast
            = GeometryInstance3D.ShadowCastingSetting.On;
        foreach (var entry in trees)
        {
            var berry = Hd2dVoxel.Of(entry.Berry, Hd2dVoxel.Shape.Puff);
            // A berry with no body or depth map skips only that tree, leaving the rest.
            if (berry is null || Hd2dVoxel.DepthOf(entry.Berry, Hd2dVoxel.Shape.Puff) is not int[,] mapped) continue;
            float ground = LowestUnder(entry.X - body, entry.X + body,
                BerryTreeZ - body, BerryTreeZ + body);
            // The tree is lifted by half its height so its base sits on the lowest ground under
            // its footprint, then sunk by the picture's own share so the trunk does not float on
            // slopes.
            var point = Hd2dCurve.Warp(new Vector3(entry.X, ground + height / 2f - height * Sink(picture), BerryTreeZ),
                out float bend);
            var turned = new Basis(Vector3.Up, bend);
            var spots = new List<Transform3D>
                {new(turned * Basis.Identity.Scaled(new Vector3(width, height, width)), point)};

            // The berries hang from the same pin as the canopy, drawn unlit.
            var pin = new Vector4(point.X, point.Y - height / 2f, point.Z, bend);
            // Each tree gets its own copy so its hang pin does not overwrite the shared canopy
            // material used by other trees.
            var pinned = (ShaderMaterial)canopy.Duplicate(false);
            pinned.SetShaderParameter("hung", true);
            pinned.SetShaderParameter("hung_on", pin);
            // The berries take the canopy's sway so both move together about the same pin.
            var ride = PropMaterial(berry, true, (float)canopy.GetShaderParameter("sway"));
            ride.SetShaderParameter("hung", true);
            ride.SetShaderParameter("hung_on", pin);
            AddBodies(into, voxel, pinned, spots, cast);
            var held = Berries(depth, berry, mapped, point, bend, height);
            AddBodies(into, berry, ride, held, cast);
            // Counts one canopy per tree plus one berry body per berry placed.
            _setTriangles += voxel.Triangles + berry.Triangles * held.Count;
        }
    }

    // A berry at each spot where one can reach out past the canopy, turned by the
    // quarter it faces; a spot with no canopy over it gets none.
    static List<Transform3D> Berries(int[,] canopy, Hd2dVoxel.Body berry, int[,] berryMap,
        Vector3 mid, float bend, float tall)
    {
        var turned = new Basis(Vector3.Up, bend);
        // Berries are scaled at 1.5 model pixels per cell, the same step BerryOut uses for a berry
        // cell, so the reach it returns lines up with the drawn berry.
        var size = new Vector3(berry.Width, berry.Height, berry.Width) * 1.5f * U;
        float center = tall / 2f / U;
        var placed = new List<Transform3D>();
        foreach (var (quarter, across, up) in BerrySpots)
        {
            // A spot with no canopy above or beside it is dropped rather than placed at a default
            // reach.
            if (BerryOut(canopy, berryMap, quarter, across, up) is not float reached) continue;
            // Out past the side the quarter faces, in model px about the canopy's centre.
            var local = quarter switch
            {
                0 => new Vector3(across, up, reached),
                1 => new Vector3(reached, up, across),
                2 => new Vector3(across, up, -reached),
                _ => new Vector3(-reached, up, across),
            };
            // The local point is in model pixels about the canopy's bottom; subtracting half the
            // tree's height in pixels moves it to be about the centre, which is where "mid" sits.
            var offset = new Vector3(local.X, local.Y - center, local.Z) * U;
            // The berry's own turn by the quarter comes after the tree's bend, so the berry faces
            // outward from the side it hangs on.
            var found = turned * new Basis(Vector3.Up, quarter * MathF.PI / 2f)
                * Basis.Identity.Scaled(size);
            placed.Add(new Transform3D(found, mid + turned * offset));
        }
        return placed;
    }

    // How far the berry must reach out past the canopy for one spot: for each of
    // the berry's larger cells, the widest canopy line at its height less the
    // cell's own depth, plus one. None when no canopy line lies over the berry.
    static float? BerryOut(int[,] canopy, int[,] berry, int quarter, float across, float up)
    {
        int lines = canopy.GetLength(0), rows = canopy.GetLength(1);
        int bCols = berry.GetLength(0), bRows = berry.GetLength(1);
        int biggest = 0;
        foreach (int cell in berry) biggest = Math.Max(biggest, cell);
        float? reached = null;
        for (int x = 0; x < bRows; x++)
        for (int y = 0; y < bCols; y++)
        {
            int berryPx = berry[y, x];
            // Only cells at least half as deep as the deepest count, so thin rims of the berry do
            // not push it further out.
            if (berryPx == 0 || 2 * berryPx < biggest) continue;
            // The berry's cell in the window: along the line, up past the window.
            float u0 = (y - bCols / 2f) * 1.5f;
            float u1 = u0 + 1.5f;
            float v0 = up + (bRows / 2f - x) * 1.5f;
            float v1 = v0 - 1.5f;
            // Quarters 0 and 3 run the berry's columns the same way as "across"; quarters 1 and 2
            // run them mirrored, so the cell's span is flipped about "across".
            bool ahead = quarter is 0 or 3;
            float across0 = ahead ? across + u0 : across - u1;
            float across1 = ahead ? across + u1 : across - u0;
            float? inLine = null;
            for (int b = 0; b < rows; b++)
            {
                // Beyond the window's height by the half a cell either side.
                if ((rows - b) * 2f <= v1 || (rows - 1 - b) * 2f >= v0) continue;
                for (int a = 0; a < lines; a++)
                {
                    int cell = canopy[a, b];
                    if (cell == 0) continue;
                    float ca = (a - lines / 2f) * 2f, ch = cell * 2f;
                    // Quarters 0 and 2 look along the canopy's lines, so a line counts when its
                    // two-pixel span overlaps the cell and its depth is how far it sticks out;
                    // quarters 1 and 3 look across the depth, so the line's own position is the
                    // reach.
                    bool toward = quarter is 0 or 2;
                    float across2;
                    if (toward)
                    {
                        if (ca + 2f <= across0 || ca >= across1) continue;
                        across2 = ch;
                    }
                    else
                    {
                        // From the side, a line covers the cell only where the cell's span lies
                        // within the line's depth, which runs from -ch to ch.
                        if (across0 >= ch || across1 <= -ch) continue;
                        across2 = quarter == 1 ? ca + 2f : -ca;
                    }
                    // The widest covering line wins; a later narrower one never pulls the berry
                    // back in.
                    inLine = inLine is float held ? Math.Max(held, across2) : across2;
                }
            }
            if (inLine is float wide)
            {
                float deep = berryPx * 1.5f;             // the berry's, in model pixels
                // Starts from float.MinValue so the first covered cell always sets the reach, and
                // the deepest demand over all cells is kept.
                reached = Math.Max(reached ?? float.MinValue, wide - deep);
            }
        }
        // A null reach stays null after adding one, so a spot with no canopy line over any of the
        // berry's larger cells yields no berry.
        return reached + 1;
    }

    // The scenery spots kept clear of the berry trees: a tall one is held off the
    // tree's footprint as measured off its picture, a small one off a fixed square.
    List<Transform3D> OffBerryTrees(List<Transform3D> spots)
    {
        var trees = BerryTrees();
        if (trees.Count == 0) return spots;
        var picture = BerryTreePicture();
        float scale = 2f * U;   // a picture pixel, two model pixels wide
        // Without a depth map the footprint falls back to a square as wide as the whole picture.
        float halfX = picture.GetWidth() * scale / 2, halfZ = halfX;
        if (SolidShape(picture) is (var shape, var squash, _, _)
            && Hd2dVoxel.DepthOf(picture, shape, squash) is int[,] map)
        {
            int rows = map.GetLength(0), depth = 0;
            foreach (int z in map) depth = Math.Max(depth, z);
            float across = 0f;
            for (int a = 0; a < rows; a++)
            for (int b = 0; b < map.GetLength(1); b++)
                if (3 * map[a, b] >= depth)
                    across = Mathf.Max(across, Mathf.Abs(a + 0.5f - rows / 2f) + 0.5f);
            halfX = across * scale;
            halfZ = depth * scale;
        }
        return spots.FindAll(spot =>
        {
            var at = spot.Origin;
            // Spots beyond the wall are never removed, whatever their distance to a tree.
            if (at.Z > WallZ) return true;   // outside the flank: no body in it
            float size = spot.Basis.X.Length() / 2;
            float reach = spot.Basis.Y.Length();
            foreach (var tree in trees)
            {
                float nearX = Mathf.Abs(at.X - tree.X), nearZ = Mathf.Abs(at.Z - BerryTreeZ);
                float allow = at.Z < BerryTreeZ ? 0.25f : 0.5f;  // front rims crowd in close
                // Tall scenery, over 1.5 units, is tested against the measured footprint; shorter
                // scenery against a fixed 0.8-unit square grown by its own half-width.
                if (reach > 1.5f ? nearX < halfX + allow * size && nearZ < halfZ + allow * size
                    : nearX < 0.8f + size && nearZ < 0.8f + size) return false;
            }
            return true;
        });
    }

    // The crowd's pictures for a seed and state, drawn once and kept, with the
    // generator left where drawing them would leave it.
    List<(Texture2D Picture, float Height)> KeptCrowdPictures(RandomNumberGenerator rng)
    {
        // The key holds the seed and the state, so the same generator position always gets the
        // same pictures, and restoring the saved state keeps later draws identical to a fresh run.
        string key = $"{Crowd}@{rng.Seed}/{rng.State}";
        if (KeptCrowds.TryGetValue(key, out var kept)) { rng.State = kept.resume; return kept.list; }
        var list = CrowdPictures(rng);
        KeptCrowds[key] = (list, rng.State); return list;
    }

    List<(Texture2D Picture, float Height)> CrowdPictures(RandomNumberGenerator rng)
    {
        var pictures = new List<(Texture2D, float)>();
        if (Crowd is "pokemon" or "mixed")
            AddPokemonFans(pictures, rng, Crowd == "mixed" ? 36 : 60);
        if (Crowd is "trainers" or "mixed")
            if (People() is PeopleBook book)
                for (int k = 0; k < (Crowd == "mixed" ? 44 : 60); k++)
                    pictures.Add((DrawTrainer(book, rng), book.Height / 12f));
        // An empty crowd would break the random index in SeatFor, so eight plain spectators always
        // stand in.
        if (pictures.Count == 0)
            for (int k = 0; k < 8; k++) pictures.Add((Spectator(k), 1.6f));
        return pictures;
    }
    static void AddPokemonFans(List<(Texture2D, float)> list, RandomNumberGenerator rng, int count)
    {
        var sprites = GameContent.LoadPack().Species
            .Where(s => s.Shape != "fish").Select(s => s.Sprite).ToList();
        // Tries are capped at six per wanted fan, so sprites without an idle or walk frame, or too
        // small, cannot loop forever; fewer fans than asked may result.
        for (int k = 0, tries = 0; k < count && tries < count * 6 && sprites.Count > 0; tries++)
            if (PokemonFan(sprites[rng.RandiRange(0, sprites.Count - 1)]) is Texture2D fan)
            { list.Add((fan, Mathf.Clamp(fan.GetHeight() / 12f, 1f, SlopeTallest))); k++; }
    }
    static Texture2D PokemonFan(string sprite)
    {
        var anim = SpriteSet.Get(sprite).First("Idle", "Walk");
        if (anim is null) return null;
        var sheet = anim.Texture.GetImage();
        if (sheet.IsCompressed()) sheet.Decompress();
        var cell = sheet.GetRegion(new Rect2I(0, 0, anim.FrameWidth, anim.FrameHeight));
        var used = cell.GetUsedRect();       // the body, the art's empty border cut off
        if (used.Size.X < 4 || used.Size.Y < 4) return null;
        return ImageTexture.CreateFromImage(cell.GetRegion(used));
    }
    static PeopleBook People() => PeopleKit.Book();

    // One frame's size from the picture's strip record, the whole picture when
    // it has none.
    static Vector2I CrowdFrame(Texture2D tex)
        => CrowdStrips.TryGetValue(tex, out var strip)
            ? new(tex.GetWidth() / strip.Frames, tex.GetHeight() / strip.Rows)
            : new(tex.GetWidth(), tex.GetHeight());
    static Texture2D DrawTrainer(PeopleBook book, RandomNumberGenerator rng)
        => DrawPerson(book, PeoplePainter.Pick(book, new Rng(rng.Randi()), "calm", "roar"));
    // Every frame laid along one strip, its frames, moods and rates recorded so
    // the crowd's material can step through the cells.
    static Texture2D DrawPerson(PeopleBook book, Person person)
    {
        var (picture, frames, rows, fps) = PeopleKit.Strip(book, person);
        CrowdStrips[picture] = (frames, rows,
            fps[0], fps.Length > 1 ? fps[1] : 0f);
        return picture;
    }

    // A team's supporters in its colours and in one posture, drawn once and kept.
    static List<(Texture2D Picture, float Height)> Supporters(PeopleBook book, Godot.Color team,
        string posture, int count)
    {
        string key = $"{posture}/{team.ToHtml(false)}/{count}";
        if (KeptSupporters.TryGetValue(key, out var kept)) return kept;
        var rgba = PeopleKit.Rgba(team);
        // The seed depends only on the team colour and the posture, so a team's seated and
        // standing supporters differ but each set stays the same between builds.
        var rng = new Rng((long)team.ToRgba32() + (posture == "standing" ? 7919 : 0));
        float height = book.Postures[posture].Height;
        var people = new List<(Texture2D, float)>();
        for (int k = 0; k < count; k++)
            people.Add((DrawPerson(book, PeoplePainter.Pick(book, rng, rgba, "calm", "roar")
                with { Posture = posture }), height / 12f));
        KeptSupporters[key] = people;
        return people;
    }
    // A seat for one spot of banked crowd: with teams racing, most spots go to
    // the seated supporters of the team whose stretch of bank the spot lies in,
    // the rest to the seeded crowd.
    (Texture2D Picture, float Height) SeatFor(List<(Texture2D, float)> crowd, float x,
        RandomNumberGenerator rng)
    {
        if (Teams.Length > 0 && Crowd is "trainers" or "mixed" && People() is PeopleBook book
            && rng.Randf() < TeamShare)
        {
            // The bank is split into 16-unit stretches cycling through the teams; PosMod keeps
            // negative positions on a valid team.
            var team = Teams[Mathf.PosMod(Mathf.FloorToInt(x / 16f), Teams.Length)];
            var people = Supporters(book, team, "seated", 4);
            return people[rng.RandiRange(0, people.Count - 1)];
        }
        return crowd[rng.RandiRange(0, crowd.Count - 1)];
    }
    void AddRailCrowd()
    {
        // Standing folk along the rail before the stands, thinning away from the
        // centre: photographers close to it, supporters in team colours, and
        // plain folk.
        if (Crowd is not ("trainers" or "mixed") || People() is not PeopleBook body) return;
        float centre = Geometry.TotalX * U;
        // A fixed seed keeps the rail crowd's spacing and choices the same on every build.
        var sets = new RandomNumberGenerator {Seed = 43};  // count and pictures, kept same
        float gain = body.Postures["standing"].Height / 12f;
        var untinted = new List<(Texture2D Picture, float Height)>();
        var kitRng = new Rng(43);
        for (int k = 0; k < 10; k++)
            untinted.Add((DrawPerson(body, PeoplePainter.Pick(body, kitRng, "calm", "roar") with { Posture = "standing" }), gain));
        // The photographers, event staff rather than the stand.
        var staff = body.Folks.FirstOrDefault(f => f.Name == "Photographer");
        var staffed = new List<(Texture2D, float)>();
        if (staff != null)
            for (int k = 0; k < 3; k++)
                staffed.Add((DrawPerson(body, PeoplePainter.Dress(body, staff, new Rng(100 + k),
                    "calm", "roar") with { Posture = "standing" }), gain));
        // The flag stays set only while the rail crowd is placed, so Billboard calls in between
        // are treated as stand pieces.
        _standsPass = true;
        for (float x = centre - RailBefore; x < centre + 7f; x += sets.RandfRange(KerbWidth, 1f))
        {
            float fore = Mathf.Abs(x - centre);
            // Keeps a gap of 0.8 either side of the centre line clear of people.
            if (fore < 0.8f) continue;
            if (!InStands(x - 0.4f, x + 0.4f) || !Clear(x - 0.4f, x + 0.4f)) continue;
            // The chance of keeping a spot falls from one at the centre to 0.45 at RailBefore and
            // beyond.
            if (sets.Randf() > Mathf.Lerp(1f, 0.45f, Mathf.Clamp(fore / RailBefore, 0f, 1f))) continue;
            (Texture2D, float) seat;
            if (fore < 4f && staffed.Count > 0 && sets.Randf() < 0.5f)
                seat = staffed[sets.RandiRange(0, staffed.Count - 1)];
            else if (Teams.Length > 0 && sets.Randf() < 0.65f)
            {
                var supports = Supporters(body, Teams[sets.RandiRange(0, Teams.Length - 1)], "standing", 2);
                seat = supports[sets.RandiRange(0, supports.Count - 1)];
            }
            else seat = untinted[sets.RandiRange(0, untinted.Count - 1)];
            Billboard(seat.Item1, new Vector3(x,
                HeightAt(x, 0f),
                RailCrowdZ + sets.RandfRange(-0.05f, OuterRise)), seat.Item2,
                true, false, true);
        }
        _standsPass = false;
    }
    static Texture2D Spectator(int k)
    {
        var coats = new Godot.Color[] {new("e53e3e"), new("3182ce"), new("f6e05e"), new("38a169"), new("ed64a6"), new("f7fafc"), new("805ad5"), new("ed8936")};
        var skins = new Godot.Color[] {new("f6d5b5"), new("e0ac69"), new("8d5524"), new("ffe0bd")};
        var hairs = new Godot.Color[] {new("2d1b0e"), new("6b4423"), new("1a1a1a"), new("d4a017")};
        int w = 8, h = 12;
        var paint = new Godot.Color[w, h];
        var coat = coats[k % coats.Length];
        for (int y = 6; y < h; y++) for (int x = 1; x < 7; x++)
            paint[x, y] = x < 3 ? coat.Lightened(TabletWallGlow) : coat;
        for (int y = 1; y < 6; y++) for (int x = 2; x < 6; x++)
            paint[x, y] = y < 3 ? hairs[(k / 2) % hairs.Length] : skins[(k * 3) % skins.Length];
        if (k % 3 == 0) { paint[0, 3] = coat; paint[0, 4] = coat; paint[0, 5] = skins[(k*3)%skins.Length]; } // raised hand
        var image = Godot.Image.CreateEmpty(w, h, false, Godot.Image.Format.Rgba8);
        Outline(image, paint, w, h, new Godot.Color("1a202c"));
        return ImageTexture.CreateFromImage(image);
    }
    // Sets the crowd's roar from the time since a winner came in.
    public static void Roar(double sinceWinner)
        => RenderingServer.GlobalShaderParameterSet("hd2d_roar", (float)sinceWinner);
    // Billboards turned to the camera, each stepping through its strip's frames at
    // its mood's rate and, when it roars or by chance, hopping in place, drawn a
    // shade quieter than the racers.
    static ShaderMaterial CrowdMaterial(Texture2D tex)
    {
        // The shader is compiled once and shared; each picture gets its own material for its
        // texture and strip data.
        _crowdShader ??= new Shader {Code = """
            shader_type spatial;
            render_mode cull_disabled, depth_draw_opaque;
            global uniform float hd2d_time;
            global uniform float hd2d_roar;
            uniform sampler2D picture : source_color, filter_nearest_mipmap;
            uniform float rows = 0.0;           // a frame's pixel rows, to hop in whole pixels (0: smoothly)
            uniform vec2 cells = vec2(1.0);     // the picture's frames across and moods down (calm, roar)
            uniform vec2 fps = vec2(0.0);       // each mood's frames a second
            varying vec2 cell;
            void vertex() {
                vec3 at = MODEL_MATRIX[3].xyz;
                float sy = length(MODEL_MATRIX[1].xyz);
                float r = fract(sin(dot(at.xz, vec2(12.9898, 78.233))) * 43758.5453);
                float roar = step(r * 1.5, hd2d_roar);
                float row = min(roar, cells.y - 1.0);
                float rate = row > 0.5 ? fps.y : fps.x;
                cell = vec2(mod(floor(hd2d_time * rate + r * 17.0), cells.x), row);
                float t = rows > 0.0 ? floor(hd2d_time * 12.0) / 12.0 : hd2d_time;
                float hop = step(rate, 0.0) * max(step(0.5, r), roar) * max(0.0, sin(t * (6.0 + r * 5.0) + r * 40.0));
                float lift = hop * hop * 0.22;
                if (rows > 0.0) lift = floor(lift / sy * rows + 0.5) * sy / rows;
                VERTEX.y += lift / sy;
                MODELVIEW_MATRIX = VIEW_MATRIX * mat4(
                    vec4(normalize(cross(vec3(0.0, 1.0, 0.0), MAIN_CAM_INV_VIEW_MATRIX[2].xyz)), 0.0),
                    vec4(0.0, 1.0, 0.0, 0.0),
                    vec4(normalize(cross(MAIN_CAM_INV_VIEW_MATRIX[0].xyz, vec3(0.0, 1.0, 0.0))), 0.0),
                    MODEL_MATRIX[3]);
                MODELVIEW_MATRIX = MODELVIEW_MATRIX * mat4(
                    vec4(length(MODEL_MATRIX[0].xyz), 0.0, 0.0, 0.0),
                    vec4(0.0, sy, 0.0, 0.0),
                    vec4(0.0, 0.0, length(MODEL_MATRIX[2].xyz), 0.0),
                    vec4(0.0, 0.0, 0.0, 1.0));
                MODELVIEW_NORMAL_MATRIX = mat3(MODELVIEW_MATRIX);
            }
            void fragment() {
                vec4 c = texture(picture, (UV + cell) / cells);
                // A shade quieter than the racers (a little darker and greyer), so the field
                // reads first against a full stand.
                float grey = dot(c.rgb, vec3(0.299, 0.587, 0.114));
                ALBEDO = mix(vec3(grey), c.rgb, 0.8) * 0.85;
                ALPHA = c.a;
                ALPHA_SCISSOR_THRESHOLD = 0.5;
                ROUGHNESS = 1.0;
            }
            """};
        var mat = new ShaderMaterial {Shader = _crowdShader};
        mat.SetShaderParameter("picture", tex);
        // Pictures with no strip record keep one cell and zero rates, so they do not animate and
        // fall back to hopping.
        if (CrowdStrips.TryGetValue(tex, out var strip))
        {
            mat.SetShaderParameter("cells", new Vector2(strip.Frames, strip.Rows));
            mat.SetShaderParameter("fps", new Vector2(strip.Item3, strip.Item4));
        }
        // With pixel rendering on, the hop is snapped to whole pixel rows of one frame.
        if (PixelCanvas.On) mat.SetShaderParameter("rows", (float)CrowdFrame(tex).Y);
        return mat;
    }

    // The course's cross-section, far to near: each point's depth, its height over the profile,
    // and whether a drop's sink reaches it (the track and its two walls). CrossBands names the
    // span from each point to the next.
    static readonly (float Z, float DY, bool Live)[] Cross =
    {
        (-30f, 1.5f, false),    // the back of the stands
        (-6f, 1.2f, false),
        (-2.4f, RailHeight, false),
        (BankLimit, RailHeight, false),
        (StandsWallLimit, 0f, true),
        (EdgeZ, 0f, true),      // the track's far edge
        (13f, 0f, true),        // the track's near edge, past the near rail
        (13.3f, 0f, true),
        (13.6f, -0.1f, false),  // the flank, by the lawn
        (16f, -0.2f, false),
        (20f, -3f, false),
        (30f, -4f, false),      // the foot, where the kerb meets the grass
    };
    static readonly Band[] CrossBands =
    {
        Band.Plateau, Band.Apron, Band.Rim, Band.BankFace, Band.WallIn, Band.Track,
        Band.WallOut, Band.Lip, Band.Verge, Band.NearFace, Band.Flank,
    };

    public static float FarZ => Cross[0].Z;          // the back of the stands
    public static float FlankZ => Cross[8].Z;        // the inside, by the lawn
    public static float TrackFarZ => Cross[5].Z;
    public static float TrackNearZ => Cross[6].Z;
    public static float FootZ => Cross[^1].Z;        // the kerb meets the grass here
    // How far down the bank a depth lies, measured from the flank down the hill's
    // near face and the flat before it (clamped at the heights either end).
    public static float NearFall(float depth)
    {
        float z = FlankZ + depth;
        float top = Cross[8].DY;
        // Walks the cross-section from point 8 towards the foot; depths beyond the last point
        // clamp to the foot's height, and a depth before point 9 clamps to the flank's height.
        for (int i = 8; i + 1 < Cross.Length; i++)
            if (z <= Cross[i + 1].Z)
                return top - Mathf.Lerp(Cross[i].DY, Cross[i + 1].DY,
                    Mathf.Clamp((z - Cross[i].Z) / (Cross[i + 1].Z - Cross[i].Z), 0f, 1f));
        return top - Cross[^1].DY;
    }
    DungeonTileset RockOf(int seg) =>
        // The intro film's courses take their walls segment by segment.
        Geometry.Course.Key.StartsWith("intro-film-", StringComparison.Ordinal)
            ? Geometry.Course.Segments[seg].Kind != SegmentKind.Climb
                ? DungeonTileset.Get("MtHorn")
                : Theme.Looks[seg].Walls
            : _rock;
    public override void _Ready() { if (!InSteps) BuildSteps.RunAll(Build()); }

    // Who fills the stands: "trainers", "pokemon" or "mixed".
    public static string Crowd = "mixed";
    // The racing teams' colours, whose supporters take most of the banked seats; none, no supporters.
    public static Color[] Teams = System.Array.Empty<Color>();
    // The pictures drawn once and kept: each strip's frames, rows and rates; the crowds by seed and
    // state; the supporters by posture, team and count.
    static readonly Dictionary<Texture2D, (int Frames, int Rows, float, float)> CrowdStrips = new();
    static readonly Dictionary<string, (List<(Texture2D Picture, float Height)> list, ulong resume)> KeptCrowds = new();
    static readonly Dictionary<string, List<(Texture2D Picture, float Height)>> KeptSupporters = new();

    // Paints a small figure into an image, and rims it in the line colour wherever an empty pixel
    // touches a painted one.
    static void Outline(Godot.Image image, Godot.Color[,] paint, int w, int h, Godot.Color line)
    {
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (paint[x, y].A > 0f) { image.SetPixel(x, y, paint[x, y]); continue; }
                bool touches = false;
                for (int dy = -1; dy <= 1 && !touches; dy++)
                    for (int dx = -1; dx <= 1 && !touches; dx++)
                        touches = x + dx >= 0 && y + dy >= 0 && x + dx < w && y + dy < h && paint[x + dx, y + dy].A > 0f;
                if (touches) image.SetPixel(x, y, line);
            }
    }

    // Where berries may hang on a canopy: the quarter faced, and the spot across and up it in
    // model pixels about the canopy's centre.
    static readonly (int Quarter, float Across, float Up)[] BerrySpots =
    {
        (0, -6f, 2f), (0, 5f, -4f), (1, -3f, 6f), (1, 7f, -2f),
        (2, 4f, 3f), (2, -7f, -5f), (3, 0f, -1f), (3, 6f, 5f),
    };
}
