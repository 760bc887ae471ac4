/*
 * Builds the course's kit scenery: banking walls under raised stretches of track, far land laid on
 * the terrain grid, back country that can lift that grid, offshore islands, and copse trees
 * gathered into one shared mesh. KitFarLand must run first, because it stores the converted grid
 * in _kitFarGrid. AddKitBack and AddKitIslands read that grid and do nothing while it is null.
 * KitCopseTree only adds trees to _kitCopses; AddKitCopses turns them into a node, so it belongs
 * after all placements. Each kit mesh becomes its own MeshInstance3D child, and the far pieces
 * cast no shadows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game.Hd2d;

// The course's ground and scenery: the kit's far land, back country and
// islands, and the banking walls along raised stretches.
public sealed partial class Hd2dTerrain : Node3D
{
    /// <summary>
    /// Rise threshold for BankedStretches: a point counts as banked once Hd2dCurve.RiseTop reaches
    /// 0.12.
    /// </summary>
    private const float WallFrom = 0.12f;
    /// <summary>
    /// How far a banking wall's foot is lowered when the stretch's look set is "bridge" or "pier".
    /// </summary>
    private const float UnderDeck = 3.4f;
    /// <summary>
    /// The terrain grid as System.Numerics vectors, set by KitFarLand. While it is null, AddKitBack
    /// and AddKitIslands return without building anything.
    /// </summary>
    private System.Numerics.Vector3[,] _kitFarGrid;
    /// <summary>
    /// The x span (x0, x1) the back country covers, set at the end of AddKitBack; null until that
    /// runs.
    /// </summary>
    private (float X, float To)? _kitBack;
    /// <summary>
    /// How far the back country reaches past the far grid's last x, and how far the islands reach
    /// past both ends of the grid.
    /// </summary>
    private const float KitBackReach = 400f;
    public const float KitHazeEnd = 1400f;
    public const float KitHazeCurve = 0.6f;
    public const float KitSight = 1050f;
    /// <summary>
    /// Created on the first KitCopseTree call and shared by every later call; AddKitCopses adds it
    /// to the scene as one mesh.
    /// </summary>
    private TorsaTec.Art.Geometry.ArtMesh _kitCopses;
    private TorsaTec.Art.Dressing.FarTrees _kitTrees;
    private float _floraScale;
    private const float GateBanner = 5f;
    private const float GateRoom = 0.6f;
    private const float HillCell = 16f;
    private Dictionary<int, List<Hill>> _hills;
    public static bool Baking;
    private const float WoodsZ = -2f;
    private MeshInstance3D _ground;
    private ulong _bendFrom;
    private const float SlopeTallest = 2.8f;
    private const float FarReach = 160f;
    private const float EndReach = 600f;
    private const float FootprintApart = 300f;
    private Dictionary<(int, int), List<(float, Vector2)>> _footprint;
    private const float BerryTreeAt = 200f;
    private const float BerryTreeScale = 2f;
    private const float BerryScale = 1.5f;
    private const float BerryTreeBack = 1.5f;
    private List<BerryTree> _berryTrees;
    private const float TeamBlock = 16f;
    private const float TeamShare = 0.85f;
    private const float CrowdPixel = 0.083333336f;
    private const float RailBefore = 24f;
    private const float RailAfter = 7f;
    private const float RailCrowdZ = -0.74f;
    private static Shader _crowdShader;
    /// <summary>
    /// Scale between course distance and world x: BankedStretches multiplies course values by U and
    /// divides world x by U to go back.
    /// </summary>
    public const float U = 0.041666668f;
    public const float LaneZ = 1f;
    private const float ValleyDip = 6f;
    private const float LakeDrop = 0.35f;
    private const float LakeCover = 0.8f;
    public TrackGeometry Geometry;
    public TrackTheme Theme;
    private float _profileMean;
    private DungeonTileset _rock;
    public bool InSteps;
    private List<Action> _whenBuilt;
    public const float FieldsReach = 1100f;
    private const float FarBack = 245f;
    private MeshInstance3D _mist;
    private static Shader _weatheredFurnitureShader;
    private const int GateWide = 192;
    internal const int GateTall = 163;
    private const int GateArchHalf = 28;
    private const int GateArchTall = 106;
    private const int GateWindowIn = 14;
    private const int GateWindowWide = 26;
    private const int GateWindowTall = 22;
    private const int GateWindowDown = 18;
    private const int GateEave = 10;
    private const int GateFasciaDown = 4;
    private const int GateFasciaUp = 18;
    private const int GateDeep = 96;
    private const int GateGlassIn = 2;
    private const int GateLineCol = 0;
    private const int GateWallCol = 1;
    private const int GateRevealCol = 2;
    private const int GateSillCol = 3;
    private const int GateFasciaCol = 4;
    private const int GateDeckCol = 5;
    private const int GateCopingCol = 6;
    private const int GateStrip = 7;
    private const int GateTop = 181;
    private List<float> _gates;
    private const int HallBay = 192;
    private const int HallPier = 20;
    private const int HallSkirt = 10;
    internal const int HallArcade = 288;
    private const int HallTall = 312;
    private const int HallRecess = 6;
    private const int HallLightIn = 4;
    private const int HallThick = 48;
    private const int HallStrip = 7;
    private const float HallGlow = 0.45f;
    private List<Hall> _halls;
    private Node3D _headOn;
    private const float NearRailLane = 12.5f;
    private const int FlagFrames = 12;
    private const int RampLong = 96;
    private const int BoardTexels = 6;
    private const float RampBack = -0.25f;
    private const float RampFront = 11.25f;
    private const int ChevronsBack = 240;
    private const int ChevronGap = 28;
    private const int ChevronLong = 24;
    private const int ChevronHalf = 45;
    private const int ChevronArm = 9;
    private List<(int I, int First, int TileEnd, int N)> _jumps;
    private const float KerbWidth = 0.75f;
    private const float KerbRise = 0.22f;
    private const float KerbLip = 0.06f;
    private const float KerbStripe = 1f;
    private const float KerbRunIn = 3f;
    private const float KerbTaper = 1f;
    private const float KerbTurning = 0.3f;
    private const float OuterWidth = 0.625f;
    private const float OuterRise = 0.05f;
    private static bool _globals;
    private static Shader _sceneryShader;
    private HashSet<Texture2D> _bushes;
    private static Shader _tileShader;
    private static Shader _groundShader;
    private const int PondFrom = 20;
    private const int PondStep = 22;
    private const int PondGap = 7;
    private const int PondPadWide = 24;
    private const int PondPadRim = 2;
    private const int PondPadKinds = 6;
    private const float PondSway = 0.06f;
    private const int PondSink = 2;
    private const int PondUnderPlate = 29;
    private List<PondReed> _pondReeds;
    private List<(float, float, int)> _pondPads;
    private List<(float Left, float Right, int Under)> _pondKept;
    private const float WidestNameBoard = 14f;
    private const float SolidReach = 20f;
    private const float SolidBlock = 12f;
    private const float FullTo = 25f;
    private static Shader _propShader;
    private static Shader _leavesShader;
    private static Shader _farShader;
    private bool _setsBuilt;
    private double _solidMs;
    private const int RuinShaft = 26;
    private const int RuinPlinth = 34;
    private const int RuinCapital = 42;
    private const int RuinWhole = 150;
    private const int RuinDrumLong = 26;
    private const int RuinDrumWide = 18;
    private const int RuinSlabThick = 12;
    private List<RuinPiece> _ruins;
    private static Godot.Texture2D _tuft;
    private static Godot.Texture2D _vine;
    private const float SlopeStones = 0.08f;
    private const float LadderLean = 8f;
    private const float LadderOver = 0.5f;
    private const int LadderWide = 32;
    private const int Rail = 4;
    private const int RungTall = 4;
    private const int RungEvery = 16;
    private List<(float, float, float, float)> _ladders;
    private int _setTriangles;
    private MeshInstance3D _furniture;
    private int _pieceCount;
    private Image _fadeImage;
    private ImageTexture _fadeTexture;
    private const float PostZ = -0.77f;
    private const float BoardFloor = 1.1f;
    private const float NameFloor = 1.8f;
    private const int BoardDepth = 3;
    private const int PostSize = 4;
    private const float BankLimit = -1.16f;
    private const float StandsWallLimit = -0.87f;
    private const float StandsRowLimit = -2.4f;
    private const float RailLimit = -0.66f;
    private const float LaneLimit = -0.3f;
    private const float RailHeight = 1.06f;
    private const float SignpostTexel = 0.083333336f;
    private const byte SolidAlpha = 128;
    private static Image _signpost;
    private static bool _signpostLooked;
    private static FontFile _letters;
    private const int LetterSize = 16;
    private const int AtlasPad = 4;
    private const int Tread = 12;
    private const int Nose = 2;
    private const int Crease = 2;
    private const int PostTall = 17;
    private const int BeamThick = 4;
    private const int PostWide = 4;
    private const int Section = 24;
    private const float StepBright = 1.25f;
    private const float TreadShade = 1f;
    private const float NoseShade = 1.25f;
    private const float CreaseShade = 0.6f;
    private const float RiserShade = 0.68f;
    private const float EndShade = 0.8f;
    private List<(int, int[], List<int>)> _stairs;
    private const int TabletLeft2d = 40;
    private const int TabletRight = 136;
    private const int TabletTexel = 2;
    private const int TabletTall = 48;
    private const int TabletDeep = 20;
    private const int TabletCut = 2;
    private const int TabletSink = 2;
    private const int TabletFloorIn = 4;
    private const int TabletGlyphY = 19;
    private const float TabletGlow = 0.45f;
    private const float TabletWallGlow = 0.2f;
    private List<(int, float, float)> _tablets;
    private const float TentTexels = 80f;
    private const float TentApex = 45.5f;
    private const float TentStakeR = 38f;
    private const float TentStakeHalf = 2f;
    private const float TentStakeFoot = -2f;
    private const float TentStakeTop = 12f;
    private const float TentProngFoot = 46f;
    private const float TentProngTip = 72f;
    private const float TentProngHalf = 3.5f;
    private const float TentSideHalf = 3f;
    private static Hd2dVoxel.Body _tentBody;
    private ShaderMaterial _tentMaterial;
    private const float TownFront = -1.5f;
    private const int Overhang = 6;
    private const int EaveEnd = 10;
    private const int RidgeIn = 14;
    private const float RoofRun = 1f;
    private const int FenceBay = 18;
    private const int FencePost = 6;
    private const int FenceTall = 26;
    private const int FenceSink = 2;
    private List<TownPiece> _town;
    private static Godot.Texture2D _hedge;
    private const float EdgeZ = -0.55f;
    private List<(float, float)> _stands;
    private bool _standsPass;
    private const float StandRoofTop = 8.2f;
    private const int Tiers = 4;
    private const float StandFront = -0.9f;
    private const float TierDepth = 2.2f;
    private const float TierRise = 1f;
    private const float WallTop = 1f;
    private const float Seat = 1.4f;
    private const float RoofFront = -6.4f;
    private const float PillarEvery = 8f;
    private const int VentWide = 40;
    private const int VentHole = 14;
    private const int SteamPuffs = 7;
    private List<(Vector3, float)> _vents;
    private Node3D _wildRoot;
    private TorsaTec.Art.Dressing.OpenGround _open;
    private const float FlockNear = 9f;
    private const float DuckNear = 4.5f;
    private const float DuckWide = 1.8f;
    private const float DuckClear = 1.5f;
    private const float DuckTime = 0.35f;
    private const float WildNear = -3.2f;
    private const float WildFar = -12f;
    private const float WildApart = 1.5f;
    private const float WildRoom = 0.45f;
    private const float SwimNear = 2.5f;
    private const float SwimFar = 6.5f;
    private const float CrownLow = 3.2f;
    private const float CrownHigh = 7.5f;
    private const float HighNear = 40f;
    private const float HighFar = 58f;
    private const float HighBehind = 6f;
    private const float HighLow = 3.2f;
    private const float HighUp = 4.8f;
    private const float HighClear = 1.5f;
    private const float HighFloor = 0.5f;
    private const float HighOver = 0.06f;
    private const float HighAhead = 9f;
    private const float HighClimb = 4f;
    private const float HighBody = 6.5f;
    private const float HighSpeed = 15f;
    private const float HighFor = 7f;
    private const float HighReach = 40f;
    private static StandardMaterial3D _shadowMaterial;
    private static StandardMaterial3D _silkMaterial;
    private static Dictionary<string, string> _cameos;

    // How far the banking wall stands out from the track's edge.
    private static float WallOut => 1.05f;

    // A wall under each stretch where the track rises above the ground.
    private void AddBanking()
    {
        // Without a bent curve or with the kit's furniture off, no walls are built at all.
        if (!Hd2dCurve.Bent || !KitFurniture)
        {
            return;
        }
        var track = Geometry;
        var far = TrackFarZ;
        var near = TrackNearZ;
        // One separate wall node per banked stretch.
        foreach (var (from, to, segment) in BankedStretches())
        {
            var look = Theme.Looks[segment];
            // The course key's prefix is checked before the look's set, so a "cycling-road" course
            // gets the Road style even when its set is "interior".
            var style = track.Course.Key.StartsWith("cycling-road") ? TorsaTec.Art.Props.Banking.Style.Road
                : track.Course.Key.StartsWith("power-plant") || look.Set == "interior" ? TorsaTec.Art.Props.Banking.Style.Metal
                : TorsaTec.Art.Props.Banking.Style.Concrete;
            var deck = look.Set is "bridge" or "pier";
            // The bank's sign at the stretch's midpoint picks the side. A positive value puts the
            // wall WallOut beyond the near edge; otherwise it stands WallOut inside the far edge.
            var nearSide = Hd2dCurve.BankAt((from + to) / 2f) > 0f;
            var top = nearSide ? near : far;
            var face = nearSide ? near + WallOut : far - WallOut;
            var mesh = new TorsaTec.Art.Geometry.ArtMesh();
            // The first height function gives the wall's foot: the ground height at the face,
            // lowered by UnderDeck under decks. The second gives its top: the ground 0.01 from the
            // edge, on the side away from the face, plus the curve's rise at x.
            TorsaTec.Art.Props.Banking.Wall(mesh, style, from, to, face, top,
                x => HeightAt(x, face) - (deck ? UnderDeck : 0f),
                x => HeightAt(x, nearSide ? near - 0.01f : far + 0.01f) + Hd2dCurve.RiseTop(x));
            var node = new MeshInstance3D
            {
                Mesh = TorsaTec.Game.Art.ArtMeshes.ToArrayMesh(mesh, TorsaTec.Game.Art.ArtMaterials.For),
                Name = "KitBankWall",
            };
            // Each wall node joins the "hd2d_level" group, as other level nodes do.
            node.AddToGroup("hd2d_level");
            AddChild(node);
        }
    }

    // The stretches (from, to, segment) where the track's rise reaches the wall's threshold.
    private List<(float From, float To, int Segment)> BankedStretches()
    {
        var track = Geometry;
        var stretches = new List<(float From, float To, int Segment)>();
        // NaN marks "not inside a stretch". IsNaN is used for the test because NaN never equals
        // itself.
        var start = float.NaN;
        // The scan runs in world units from -2000 to TotalX + 3000 course units, so stretches
        // before the start and past the end are found too.
        var end = (track.TotalX + 3000f) * U;
        // The half-unit step sets how precisely stretch ends are placed: each end lands on the
        // first sample past the threshold crossing.
        for (var x = -2000f * U; x <= end; x += 0.5f)
        {
            var banked = Hd2dCurve.RiseTop(x) >= WallFrom;
            if (banked && float.IsNaN(start))
            {
                start = x;
            }
            else if (!banked && !float.IsNaN(start))
            {
                // A stretch is recorded only when the rise drops back below WallFrom. Its segment
                // is looked up at the midpoint, turned back into course units and clamped to [0,
                // TotalX]. For example, rising at x = 10 and falling at x = 14.5 gives (10, 14.5,
                // segment at 12.25 / U).
                stretches.Add((start, x, track.SegmentAt(Mathf.Clamp((start + x) / 2f / U, 0f, track.TotalX))));
                start = float.NaN;
            }
        }
        return stretches;
    }

    public double ArtClock { get; private set; }

    // The kit's far ground, built on the terrain's own grid.
    private bool KitFarLand(Vector3[,] pos)
    {
        // No far look for this course and horizon means the kit builds no far land, and false
        // tells the caller so.
        var s = Art.ArtCourse.FarLook(Geometry.Course, Theme.Horizon);
        if (s is null)
        {
            return false;
        }
        // Layered ground raises the look's cliff slope to at least SwimNear (2.5). The `with` copy
        // leaves the shared look unchanged.
        if (Layered)
        {
            s = s with { CliffSlope = Mathf.Max(s.CliffSlope, SwimNear) };
        }

        // Start time, used only for the timing printed at the end.
        var pole = (Time.GetTicksMsec());
        var n = pos.GetLength(0);
        var m = pos.GetLength(1);
        // Converts the Godot grid into System.Numerics vectors, the type the kit's FarLand works
        // in. The copy is kept so the back country and islands can build on the same grid later.
        var flat = new System.Numerics.Vector3[n, m];
        for (var i = 0; i < n; i++)
        {
            for (var j = 0; j < m; j++)
            {
                flat[i, j] = new System.Numerics.Vector3(pos[i, j].X, pos[i, j].Y, pos[i, j].Z);
            }
        }
        _kitFarGrid = flat;
        // Passes the grid, look, country dressing, the NearRiver test and the valleys' river paths
        // from KitRivers to the kit's far land builder.
        var d = TorsaTec.Art.Dressing.FarLand.Build(flat, s, KitCountry(s), 5, new Func<float, float, bool>(NearRiver), 1, KitRivers());
        // Ground and Back meshes come back keyed by index; the index goes into each node name so
        // the names stay distinct.
        foreach (var (i, mesh) in d.Ground)
        {
            AddKitFar(mesh, $"ArtFarLand{i}");
        }

        foreach (var (i, mesh) in d.Back)
        {
            AddKitFar(mesh, $"ArtFarWoods{i}");
        }

        Godot.GD.Print($"art kit: far land in {Time.GetTicksMsec() - pole} ms, {d.GroundTriangles} ground and {d.Back.Values.Sum((TorsaTec.Art.Geometry.ArtMesh m) => m.Triangles)} trees and rocks");
        return true;
    }

    // The back country behind the far land, lifting the terrain grid where it rises.
    private void AddKitBack(List<float> xs, List<float> zs, Vector3[,] ground)
    {
        // Depends on KitFarLand having stored _kitFarGrid earlier.
        var grid = _kitFarGrid;
        var look = grid is null ? null : Art.ArtCourse.FarLook(Geometry.Course, Theme.Horizon);
        if (look is null)
        {
            return;
        }
        var pole = Time.GetTicksMsec();
        var nx = xs.Count;
        var nz = zs.Count;
        var ox = grid[0, 0].X;
        var ex = grid[grid.GetLength(0) - 1, 0].X;
        // The back country starts 6 × ceil(66.666664) = 402 units before the far grid's first x.
        // It ends KitBackReach past the grid's last x.
        var x0 = ox - 6f * Mathf.Ceil(66.666664f);
        var x1 = ex + KitBackReach;
        // Base height passed to the builder: the mean of the profile's second values plus 3.5.
        var low = _profile.Average(p => p.Item2) + 3.5f;
        // The builder gets two samplers. The first reads the kit's far land at depth b behind
        // FarZ. The second reads the terrain grid at any (x, z).
        var d = TorsaTec.Art.Dressing.FarLand.Back(
            (x, b) => TorsaTec.Art.Dressing.FarLand.LandAt(grid, x, FarZ - b),
            (x, z) =>
            {
                // BinarySearch returns the complement of the insertion index when x is not found,
                // so ~px - 1 is the cell's lower index. Clamping to [0, n - 2] keeps i + 1 valid.
                // With xs = {0, 10, 20} and x = 13, px = ~2, i = 1 and u = 0.3. Points outside the
                // grid clamp to the edge cell, and u or v clamps to 0 or 1.
                var i = Mathf.Clamp(xs.BinarySearch(x) is var px && px < 0 ? ~px - 1 : px, 0, nx - 2);
                var k = Mathf.Clamp(zs.BinarySearch(z) is var pz && pz < 0 ? ~pz - 1 : pz, 0, nz - 2);
                var u = Mathf.Clamp((x - xs[i]) / (xs[i + 1] - xs[i]), 0f, 1f);
                var v = Mathf.Clamp((z - zs[k]) / (zs[k + 1] - zs[k]), 0f, 1f);
                var p00 = ground[i, k].Y;
                var p10 = ground[i + 1, k].Y;
                var p01 = ground[i, k + 1].Y;
                var p11 = ground[i + 1, k + 1].Y;
                // Each cell is split along its diagonal into two triangles, and the height is
                // interpolated on the triangle that holds the point. With u = 0.3 and v = 0.1, u ≥
                // v, so the height is p00 + 0.3·(p10 − p00) + 0.1·(p11 − p10).
                return u >= v ? p00 + u * (p10 - p00) + v * (p11 - p10) : p00 + v * (p01 - p00) + u * (p11 - p01);
            },
            x0, x1, FarZ, low, look,
            KitCountry(look), KitRelief(), 5, 1, out var rise);
        foreach (var (i, mesh) in d.Ground)
        {
            AddKitFar(mesh, $"ArtBackLand{i}");
        }

        foreach (var (i, mesh) in d.Deep)
        {
            AddKitFar(mesh, $"ArtBackDeep{i}");
        }

        foreach (var (i, mesh) in d.Back)
        {
            AddKitFar(mesh, $"ArtBackWoods{i}");
        }

        // Records the span the back country covers.
        _kitBack = (x0, x1);
        // Grid points inside the span and between FarBack and 1000 units behind FarZ are raised to
        // the back country's rise. Max means the terrain is only ever lifted, never lowered.
        for (var i = 0; i < nx; i++)
            for (var k = 0; k < nz; k++)
                if (xs[i] > x0 && xs[i] < x1 && zs[k] < FarZ - FarBack && zs[k] > FarZ - 1000f)
                    ground[i, k].Y = Mathf.Max(ground[i, k].Y, rise(xs[i], zs[k]));

        Godot.GD.Print($"art kit: back country in {Time.GetTicksMsec() - pole} ms, {d.GroundTriangles} ground and {d.Back.Values.Sum((TorsaTec.Art.Geometry.ArtMesh m) => m.Triangles)} trees and houses");
    }

    // The islands offshore, across the far grid's span and past it either side.
    private void AddKitIslands(float sea)
    {
        // Like AddKitBack, this needs the grid stored by KitFarLand.
        var grid = _kitFarGrid;
        var look = grid is null ? null : Art.ArtCourse.FarLook(Geometry.Course, Theme.Horizon);
        if (look is null)
        {
            return;
        }
        var x0 = grid[0, 0].X - KitBackReach;
        var x1 = grid[grid.GetLength(0) - 1, 0].X + KitBackReach;
        // Maps the look's region to an art set name; any other region falls back to "course".
        var region = look.Region switch
        {
            "johto" => "course_johto",
            "hoenn" => "course_hoenn",
            "sinnoh" => "course_sinnoh",
            _ => "course",
        };
        // The sea height comes from the caller.
        var d = TorsaTec.Art.Dressing.FarLand.Islands(x0, x1, FarZ, sea, look, region, KitCountry(look), 5);
        foreach (var (i, mesh) in d.Ground)
        {
            AddKitFar(mesh, $"ArtIslands{i}");
        }

        foreach (var (i, mesh) in d.Back)
        {
            AddKitFar(mesh, $"ArtIslandWoods{i}");
        }

        Godot.GD.Print($"art kit: islands, {d.GroundTriangles} ground and {d.Back.Values.Sum((TorsaTec.Art.Geometry.ArtMesh m) => m.Triangles)} trees and rocks");
    }

    /// <summary>
    /// Relief settings by horizon; any horizon not listed gets the kit's default relief.
    /// </summary>
    private TorsaTec.Art.Dressing.FarRelief KitRelief() => Theme.Horizon switch
    {
        "peaks" => new TorsaTec.Art.Dressing.FarRelief { Hills = 16f, Range = 130f, Jagged = 0.6f, Snow = 70f, Hamlets = 0.3f },
        "snowfield" => new TorsaTec.Art.Dressing.FarRelief { Hills = 10f, Range = 80f, Jagged = 0.4f, Snow = 0f, Hamlets = 0.5f },
        "dunes" => new TorsaTec.Art.Dressing.FarRelief { Hills = 8f, Range = 22f, Jagged = 0f, Hamlets = 0f },
        "volcano" => new TorsaTec.Art.Dressing.FarRelief { Hills = 10f, Range = 70f, Jagged = 0.5f, Hamlets = 0f },
        _ => new TorsaTec.Art.Dressing.FarRelief(),
    };

    // Each valley's river path, checked against where the course's streams start.
    private System.Numerics.Vector2[][] KitRivers()
    {
        // Stream crossings, one expected per valley, in the same order.
        var at = KitStreams();
        var paths = new System.Numerics.Vector2[_valleys.Count][];
        for (var v = 0; v < _valleys.Count; v++)
        {
            // 121 points per valley at z = 0, 2, …, 240, each x taken from RiverX at that depth.
            paths[v] = Enumerable.Range(0, 121).Select(i => new System.Numerics.Vector2(RiverX(v, i * 2f), i * 2f)).ToArray();
            // A warning is issued when a valley has no stream or its path starts more than 0.01
            // from the stream. The path is returned either way.
            if (v >= at.Count || Mathf.Abs(at[v] - paths[v][0].X) > 0.01f)
            {
                Godot.GD.PushWarning($"art kit: river {v} crosses the course's land at {(v < at.Count ? at[v] : float.NaN)}, but AddRivers starts it at {paths[v][0].X}");
            }
        }
        return paths;
    }

    // Where a stream crosses the course under each long descent.
    public List<float> KitStreams()
    {
        var track = Geometry;
        var streams = new List<float>();
        for (var i = 0; i < track.Course.Segments.Length; i++)
        {
            // Only Fly segments whose StartY grows by more than BerryTreeAt (200) across the
            // segment count. Indexing StartX and StartY at i + 1 means those arrays hold one more
            // entry than there are segments.
            if (track.Course.Segments[i].Kind != TorsaTec.Sim.SegmentKind.Fly || track.StartY[i + 1] - track.StartY[i] <= BerryTreeAt)
            {
                continue;
            }
            // The foot sits 4 world units past the segment's start.
            var foot = track.StartX[i] * U + 4f;
            // The back is 0.3 of the way from the segment's start x toward its end x (KerbTurning
            // is 0.3).
            var back = track.StartX[i + 1] * U * KerbTurning + track.StartX[i] * U * 0.7f;
            // The crossing is 40% of the way from foot to back, shifted by 0.18 of that gap times
            // the sine of the stream's index. For a segment from world x 100 to 200: foot = 104,
            // back = 130, and the first stream (sin 0 = 0) lands at 114.4.
            streams.Add(Mathf.Lerp(foot, back, 0.4f) + (back - foot) * 0.18f * Mathf.Sin((float)streams.Count));
        }
        return streams;
    }

    // The far country's dressing by the course's horizon.
    private TorsaTec.Art.Dressing.FarCountry KitCountry(TorsaTec.Art.Dressing.MeadowStyle style)
    {
        var horizon = Theme.Horizon;
        // Land counts as green on a "hills" horizon or whenever GreenLand is set.
        var green = horizon == "hills" || GreenLand;
        var lone = Flora().Item4;
        // Woods density is set by horizon, with 2 for any horizon not listed. Pines are full on
        // peaks, snowfield and sea, and otherwise 1 minus the look's BlossomsBelow. Only a sea
        // horizon gets a shore, placed 0.3 below the lowest profile height.
        return new TorsaTec.Art.Dressing.FarCountry
        {
            Woods = horizon == "hills" ? 0.44f : horizon == "peaks" ? 0.56f : horizon == "snowfield" ? 0.6f : 2f,
            Lone = lone,
            Pines = horizon == "peaks" || horizon == "snowfield" || horizon == "sea" ? 1f : 1f - style.BlossomsBelow,
            Size = 5.5f * style.TreeSize,
            Bushes = green ? 0.14f : 0f,
            Rocks = green ? 0.04f : 0.12f - lone,
            Shore = horizon == "sea" ? _profile.Min(p => p.Item2) - 0.8f + 0.5f : (float?)null,
            LavaRivers = horizon == "volcano",
        };
    }

    private void AddKitFar(TorsaTec.Art.Geometry.ArtMesh mesh, string name)
    {
        var node = new MeshInstance3D
        {
            Mesh = TorsaTec.Game.Art.ArtMeshes.ToArrayMesh(mesh, TorsaTec.Game.Art.ArtMaterials.For),
            Name = name,
        };
        // Far pieces cast no shadows.
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(node);
    }

    // A copse tree from the kit where it has one, else a billboard.
    private void CopseTree(Texture2D tex, Vector3 at, float size)
    {
        // Falls back to a billboard whenever the kit did not place a tree.
        if (!KitCopseTree(at, size))
        {
            Billboard(tex, at, size, false, false, false);
        }
    }

    // Whether the ground is layered into landforms, whose cliffs then stand steeper.
    private bool Layered => Land.Any;

    // Whether the kit builds the course's furniture: with the kit's dressing on.
    private static bool KitFurniture => Art.ArtCourse.On;

    // A copse tree from the kit's far trees, where the kit dresses the course; the trees go into
    // one mesh added once the copses are all placed. Says whether the kit placed one.
    private bool KitCopseTree(Vector3 at, float size)
    {
        // Returns false when the kit's furniture is off or the course has no far look. In that
        // case no tree is added to _kitCopses.
        if (!KitFurniture || Art.ArtCourse.FarLook(Geometry.Course, Theme.Horizon) is not { } look) return false;
        // The tree set and copse mesh are created on first use and shared by every later call.
        _kitTrees ??= new TorsaTec.Art.Dressing.FarTrees(look, 7);
        _kitCopses ??= new TorsaTec.Art.Geometry.ArtMesh();
        // A seed taken from the position, so the same spot always picks the same tree. For
        // example, x = 1 and z = 2 give k = 7 + 26 = 33.
        int k = Mathf.FloorToInt(at.X * 7f + at.Z * 13f);
        // Conifers on "peaks" and "snowfield" horizons, broadleaf trees everywhere else.
        var tree = Theme.Horizon is "peaks" or "snowfield" ? _kitTrees.Conifer(k, TorsaTec.Art.Dressing.FarTrees.Near) : _kitTrees.Broadleaf(k, TorsaTec.Art.Dressing.FarTrees.Near);
        // Size is divided by 5.5, the same base KitCountry multiplies tree size by. The seed also
        // feeds the k × 0.7 argument.
        _kitCopses.Merge(tree, new System.Numerics.Vector3(at.X, at.Y, at.Z), k * 0.7f, size / 5.5f);
        return true;
    }

    private void AddKitCopses()
    {
        // Call once, after every copse has been placed; nothing is added when no kit tree was
        // placed.
        if (_kitCopses is null || _kitCopses.Triangles == 0) return;
        AddKitFar(_kitCopses, "ArtCopses");
    }
}
