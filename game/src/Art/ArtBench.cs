/*
 * Builds an offscreen 3D preview of art props and shows it full-window. _Ready parses user
 * command-line options, registers global shader parameters and puts a world node with sky and sun
 * into a SubViewport. It then dispatches on the lineup name to one builder, and many branches also
 * set the camera distance and look height or switch fog off. Each lineup builder merges its props
 * into one ArtMesh and adds a separate ground mesh that casts no shadow; some also stand racer
 * sprites through Racer. The camera is placed after the lineup so Place uses its values, and when
 * a shot directory is set, Shoot steps Place through a sweep, saves PNG frames and quits.
 */
using System;
using System.Threading.Tasks;
using TorsaTec.Art;
using TorsaTec.Art.Geometry;
using Godot;
using Kit = TorsaTec.Art.Kit;
using Props = TorsaTec.Art.Props;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace TorsaTec.Game.Art;

public partial class ArtBench : Node
{
    /// <summary>
    /// Offscreen render target for the whole world; its texture is shown on screen and is also what
    /// Shoot reads back and saves.
    /// </summary>
    private SubViewport _view;
    /// <summary>
    /// Created only after the lineup is built; Place is the only code that moves it.
    /// </summary>
    private Camera3D _cam;
    /// <summary>
    /// Output directory from --shot; while it stays null no capture runs and the scene is only
    /// displayed.
    /// </summary>
    private string _shot;
    /// <summary>
    /// Number of frames in the sweep; the --frames parsing clamps it to at least 1, so Shoot always
    /// divides by a positive count.
    /// </summary>
    private int _frames = 1;
    /// <summary>
    /// The empty default matches no lineup branch, so the scene falls through to BuildLineup.
    /// </summary>
    private string _lineup = "";
    /// <summary>
    /// Camera orbit radius and look-at height used by Place; lineup branches overwrite them before
    /// the camera is placed.
    /// </summary>
    private float _dist = 21f;
    private float _lookY = 2.3f;

    public override void _Ready()
    {
        // Default render size, replaced only when --res supplies both width and height.
        var res = new Vector2I(640, 300);
        // Godot returns only the user arguments here, the ones placed after the engine's
        // separator, so engine flags never reach this switch.
        var args = OS.GetCmdlineUserArgs();
        // Each option consumes its value by pre-incrementing i, so the loop steps over values
        // instead of reading them as options. An option without enough values after it is ignored,
        // and unknown arguments are skipped.
        for (int i = 0; i < args.Length; i++) switch (args[i])
        {
            case "--shot":   if (i + 1 < args.Length) _shot = args[++i]; break;
            // Math.Max keeps the count at 1 or more: "--frames 0" or "--frames -3" both give 1.
            case "--frames": if (i + 1 < args.Length) _frames = Math.Max(1, args[++i].ToInt()); break;
            // Reads two values in order, width then height, e.g. "--res 1280 600" gives 1280×600;
            // the width goes through rw first so the two reads stay in that order.
            case "--res":    if (i + 2 < args.Length) { int rw = args[++i].ToInt(); res = new Vector2I(rw, args[++i].ToInt()); } break;
            case "--lineup": if (i + 1 < args.Length) _lineup = args[++i]; break;
        }

        // Defines the hd2d_* global shader uniforms with neutral values (zero time, zero weather
        // vector, zero shadows, placeholder cloud texture) so shaders that read them find them in
        // this standalone scene.
        RenderingServer.GlobalShaderParameterAdd("hd2d_time", RenderingServer.GlobalShaderParameterType.Float, 0f);
        RenderingServer.GlobalShaderParameterAdd("hd2d_weather", RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        RenderingServer.GlobalShaderParameterAdd("hd2d_shadows", RenderingServer.GlobalShaderParameterType.Float, 0f);
        RenderingServer.GlobalShaderParameterAdd("hd2d_clouds", RenderingServer.GlobalShaderParameterType.Sampler2D, new PlaceholderTexture2D());

        // The viewport redraws every frame, so both the on-screen TextureRect and the frames saved
        // by Shoot see the current camera.
        _view = new SubViewport
        {
            Size = res,
            Msaa3D = Viewport.Msaa.Disabled,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always
        };
        // The viewport must be in the tree before the world is built, because BuildSky aims the
        // sun with a global-space call.
        AddChild(_view);

        // One root for the scene; lineup branches scan its direct children to find the
        // WorldEnvironment that BuildSky adds.
        var world = new Node3D();
        _view.AddChild(world);
        // Must run before the lineup dispatch: the fog-disabling loops below only work because the
        // WorldEnvironment is already a child of world.
        BuildSky(world);
        // One branch per lineup name; any name not listed, including the empty default, builds
        // BuildLineup with the default camera of 21 units and look height 2.3.
        if (_lineup == "johto") BuildJohto(world);
        else if (_lineup == "oaks") BuildOaks(world);
        else if (_lineup == "johto-town") BuildJohtoTown(world);
        else if (_lineup == "hoenn") BuildHoenn(world);
        else if (_lineup == "sinnoh") BuildSinnoh(world);
        else if (_lineup == "sinnoh-towers")
        {
            // Wide lineups pull the camera back and lift the look point to frame taller or longer
            // rows.
            BuildSinnohTowers(world);
            _dist = 52f; _lookY = 5f;
            // Turns off the depth fog from BuildSky, which starts at 30 units and would otherwise
            // begin well in front of a camera 52 units away.
            foreach (var c in world.GetChildren())
                if (c is WorldEnvironment we) we.Environment.FogEnabled = false;
        }
        else if (_lineup == "kanto-town") { BuildKantoTown(world); _dist = 56f; _lookY = 3.5f;
            // Same fog switch as the other wide lineups; at 56 units the whole row would sit
            // inside the fog band.
            foreach (var c in world.GetChildren()) if (c is WorldEnvironment we) we.Environment.FogEnabled = false; }
        else if (_lineup == "kanto-gym") { BuildKantoGym(world); _dist = 30f; _lookY = 2.6f; }
        else if (_lineup == "kanto-works") { BuildKantoWorks(world); _dist = 40f; _lookY = 3f; }
        else if (_lineup == "wilds") { BuildWilds(world); _dist = 25f; _lookY = 1f; }
        else if (_lineup is "decor-town" or "decor-country" or "decor-beach" or "decor-regions")
        { _dist = BuildDecor(world, _lineup); _lookY = 1.3f; }
        else if (_lineup == "nature") { BuildNature(world); _dist = 24f; _lookY = 1.2f; }
        else if (_lineup == "sinnoh-town") { BuildSinnohTown(world); _dist = 40f; _lookY = 3f; }
        else if (_lineup == "hoenn-town") { BuildHoennTown(world); _dist = 34f; _lookY = 3f; }
        else if (_lineup == "kanto-towers") { BuildKantoTowers(world); _dist = 96f; _lookY = 13f;
            // Camera at 96 units and look height 13 is the widest framing in the dispatch; fog is
            // off for the same reason as the other distant views.
            foreach (var c in world.GetChildren()) if (c is WorldEnvironment we) we.Environment.FogEnabled = false; }
        else if (_lineup is "kanto-gates" or "kanto-gates-2")
        {
            // The two names share one builder and differ only in the first venue index: 0 shows
            // venues 0 to 4, 5 shows venues 5 to 9.
            BuildKantoGates(world, _lineup == "kanto-gates" ? 0 : 5);
            _dist = 40f; _lookY = 3.5f;
            // Disables fog for the gate row, as for the other lineups with a distant camera.
            foreach (var c in world.GetChildren()) if (c is WorldEnvironment we) we.Environment.FogEnabled = false;
        }
        else if (_lineup == "hoenn-towers") { BuildHoennTowers(world); _dist = 58f; _lookY = 9f;
            // Fog off for the 58-unit camera used by this lineup.
            foreach (var c in world.GetChildren()) if (c is WorldEnvironment we) we.Environment.FogEnabled = false; }
        else if (_lineup == "fortree") { BuildFortree(world); _dist = 46f; _lookY = 8f;
            // Fog off for the 46-unit camera used by this lineup.
            foreach (var c in world.GetChildren()) if (c is WorldEnvironment we) we.Environment.FogEnabled = false; }
        else if (_lineup == "ecruteak") { BuildEcruteak(world); _dist = 54f; _lookY = 10f;
            // Fog off for the 54-unit camera used by this lineup.
            foreach (var c in world.GetChildren()) if (c is WorldEnvironment we) we.Environment.FogEnabled = false; }
        else if (_lineup == "towers") { BuildTowers(world); _dist = 62f; _lookY = 11f;
            // Fog off for the 62-unit camera used by this lineup.
            foreach (var c in world.GetChildren()) if (c is WorldEnvironment we) we.Environment.FogEnabled = false; }
        else BuildLineup(world);

        // Added inside the viewport's world as its only Camera3D, so it is the view the
        // SubViewport renders.
        _cam = new Camera3D { Fov = 36, Near = 0.1f, Far = 300f };
        world.AddChild(_cam);
        // Starts at the beginning of the sweep (yaw −12°), using the _dist and _lookY the chosen
        // branch left behind.
        Place(0f);

        // Shows the viewport texture scaled to the window with nearest filtering and preserved
        // aspect; the scene itself still renders at the --res size.
        var tr = new TextureRect
        {
            Texture = _view.GetTexture(),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        };
        tr.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(tr);

        // Capture is started and not awaited, so _Ready returns and the engine keeps rendering
        // frames that Shoot waits on.
        if (_shot != null) _ = Shoot();
    }

    private static void BuildSky(Node3D world)
    {
        // Procedural sky with the same pale colour for horizon and ground, which also matches the
        // fog colour below.
        var sky = new ProceduralSkyMaterial
        {
            SkyTopColor = new Color("#6fa7e7"),
            SkyHorizonColor = new Color("#d7ecff"),
            GroundHorizonColor = new Color("#d7ecff"),
            GroundBottomColor = new Color("#d7ecff"),
            SunAngleMax = 1f
        };
        // Flat colour ambient and linear tonemapping; depth fog fades in from 30 to 120 units and
        // leaves the sky unaffected.
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = new Sky { SkyMaterial = sky },
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color("#c0c8d8"),
            TonemapMode = Godot.Environment.ToneMapper.Linear,
            FogEnabled = true, FogLightColor = new Color("#d7ecff"),
            FogDensity = 0.6f, FogSkyAffect = 0f,
            FogMode = Godot.Environment.FogModeEnum.Depth,
            FogDepthBegin = 30f, FogDepthEnd = 120f
        };
        world.AddChild(new WorldEnvironment { Environment = env });
        // Direction the sunlight travels: mostly downward (−0.68 in y) and slanted across x and
        // −z, normalized so only the direction matters.
        var run = new Godot.Vector3(0.62f, -0.68f, -0.38f).Normalized();
        // Two parallel shadow splits covering 60 units from the camera; objects farther out cast
        // no directional shadow.
        var sun = new DirectionalLight3D
        {
            LightColor = new Color("#fff4e0"),
            ShadowEnabled = true, ShadowBlur = 0.6f, ShadowBias = 0.04f, ShadowNormalBias = 1.2f,
            DirectionalShadowMaxDistance = 60f,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits
        };
        // The light joins the tree before LookAtFromPosition, which works in global space and
        // needs the node to be inside the tree.
        world.AddChild(sun);
        // Points the light's −Z axis along run from the origin; DirectionalLight3D shines along
        // −Z, so only its rotation matters, not its position.
        sun.LookAtFromPosition(Godot.Vector3.Zero, run, Godot.Vector3.Up);
    }

    private static void BuildLineup(Node3D world)
    {
        // Every prop in this lineup goes into this one mesh and is turned into a single
        // MeshInstance3D at the end.
        var props = new ArtMesh();
        // Passed to Renamed so the third oak uses leaves_blossom where the first oak uses leaves.
        System.Collections.Generic.Dictionary<string, string> bl = new() { ["leaves"] = "leaves_blossom" };
        ArtMesh[] trees =
        {
            Props.Trees.Oak(1, 1.15f, 1f, 0.85f, 14, 1.25f, 2),
            Props.Trees.Pine(3, 6, 4.8f, 1.75f, 13),
            Props.Trees.Oak(4, 1f, 1f, 0.75f, 14, 1.25f, 2).Renamed(bl),
            Props.Trees.BareOak(6, 1f, 4),
        };
        // Spreads the four trees 4.6 units apart around x = 0 and staggers depth: i = 0 sits at
        // (−9.2, 0, 0), i = 1 at (−4.6, 0, −1.2), i = 3 at (4.6, 0, −1.2); each turns a further
        // 47°.
        for (int i = 0; i < trees.Length; i++)
            props.Merge(trees[i], new Vector3((i - 2) * 4.6f, 0, (i % 2) * -1.2f), Mathf.DegToRad(i * 47f));

        // Fixed seed 11 makes the layout repeat exactly. The lantern and the scatter loop draw
        // from this one stream in call order, so inserting a call before them shifts every later
        // draw.
        var rng = new Rng(11);
        Props.Lanterns.Post(props.Surf("wood"), props.Surf("glass"), new Vector3(8.6f, 0, 0.6f), rng, 2.1f, MathF.PI);
        var rs = props.Surf("stone");
        // Three rocks of falling size (0.7, 0.45, 0.3) with seeds 3, 8 and 5, clustered between x
        // 5.7 and 7.3 in front of the lantern.
        Props.Rocks.Rock(rs, 3, 0.7f, 0.7f, roofFlat: 0.5f, at: new Vector3(6.4f, 0, 2.2f), yaw: 0.12f);
        rs = props.Surf("stone");
        Props.Rocks.Rock(rs, 8, 0.45f, 0.7f, roofFlat: 0.5f, at: new Vector3(7.3f, 0, 2.9f), yaw: 0.12f);
        rs = props.Surf("stone");
        Props.Rocks.Rock(rs, 5, 0.3f, 0.7f, roofFlat: 0.5f, at: new Vector3(5.7f, 0, 3.1f), yaw: 0.12f);

        var flowers = new[] { "flowers_w", "flowers_y", "flowers_p" };
        // Scatters 900 plants over x −16..16 and z −8..7. When Next returns below 0.12 the plant
        // is a flower patch in one of three colours, otherwise a grass tuft. The branches draw
        // different numbers of values, so each choice shifts all later positions.
        for (int i = 0; i < 900; i++)
        {
            var p = new Vector3((float)rng.Uniform(-16, 16), 0, (float)rng.Uniform(-8, 7));
            if (rng.Next() < 0.12)
                Props.Plants.Flowers(props.Surf(rng.Pick(flowers)), rng, p);
            else
                Props.Plants.Tuft(props.Surf("tuft"), rng, p, rng.Uniform(0.3, 0.5));
        }

        // Props and ground are separate instances so the ground can have shadow casting off while
        // still receiving the props' shadows.
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildJohto(Node3D world)
    {
        var props = new ArtMesh();
        // Three renaming maps give the same conifer builder conifer, ilex or snowy leaves.
        System.Collections.Generic.Dictionary<string, string> jc = new() { ["leaves"] = "leaves_conifer" };
        System.Collections.Generic.Dictionary<string, string> ji = new() { ["leaves"] = "leaves_ilex" };
        System.Collections.Generic.Dictionary<string, string> js = new() { ["leaves"] = "leaves_snowy" };
        // The fifth tree passes explicit shape arguments and snowy leaves; the others use
        // TieredConifer's defaults with different seeds.
        ArtMesh[] trees =
        {
            Props.Trees.TieredConifer(1).Renamed(jc), Props.Trees.TieredConifer(2).Renamed(jc),
            Props.Trees.TieredConifer(6).Renamed(jc), Props.Trees.TieredConifer(5).Renamed(ji),
            Props.Trees.TieredConifer(3, 4.2f, 3.4f, 4, 0.7f, 0).Renamed(js), Props.Trees.TieredConifer(4).Renamed(jc),
            Props.Trees.TieredConifer(7).Renamed(jc)
        };
        // Centres the seven trees on x = 0 at 4.3 spacing (−12.9 to 12.9) and alternates z between
        // 1.5 and 0.5.
        for (int i = 0; i < trees.Length; i++)
            props.Merge(trees[i], new Vector3((i - 3) * 4.3f, 0, (i % 2) * -1f + 1.5f), Mathf.DegToRad(i * 47f));
        // A back row of twelve smaller conifers at z −5.5, x from −14.9 to 14.8 in 2.7 steps,
        // seeds 20 to 31 so none repeats a front tree.
        for (int i = 0; i < 12; i++)
            props.Merge(Props.Trees.TieredConifer(20 + i, 4.2f, 3.4f, 0, 0f, 1).Renamed(jc),
                        new Vector3((i - 6) * 2.7f + 1.3f, 0, -5.5f), Mathf.DegToRad(i * 61f));

        var rng = new Rng(11);
        // 700 tufts over the same area as BuildLineup, drawn from a fixed seed so the field
        // repeats between runs.
        for (int i = 0; i < 700; i++)
        {
            Props.Plants.Tuft(props.Surf("tuft"), rng,
                              new Vector3((float)rng.Uniform(-16, 16), 0, (float)rng.Uniform(-8, 7)),
                              rng.Uniform(0.3, 0.5));
        }

        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildOaks(Node3D world)
    {
        var props = new ArtMesh();
        var pink = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_blossom" };
        var gold = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_johto" };
        // Front row of six default oaks at z 1.5, centred on x = 0: i = 0 lands at −11, i = 5 at
        // 11.
        for (int i = 0; i < 6; i++)
            props.Merge(Props.Trees.Oak(i + 1, 1.1f, 1f, 0.85f, 14, 1.25f, 2), new(((float)i - 2.5f) * 4.4f, 0, 1.5f), Mathf.DegToRad(i * 47f));
        // Four pink oaks behind at z −5: x = (i − 1.5)·5 − 2.5 gives −10, −5, 0 and 5.
        for (int i = 0; i < 4; i++)
            props.Merge(Props.Trees.Oak(i + 1, 1f, 1f, 0.75f, 14, 1.25f, 2).Renamed(pink), new(((float)i - 1.5f) * 5f - 2.5f, 0, -5f), Mathf.DegToRad(i * 61f));
        // Three gold oaks continue that back row to the right at x 9, 13.5 and 18, with seeds 11
        // to 13.
        for (int i = 0; i < 3; i++)
            props.Merge(Props.Trees.Oak(i + 11, 1.1f, 1f, 0.85f, 14, 1.25f, 2).Renamed(gold), new(((float)i) * 4.5f + 9f, 0, -5f), Mathf.DegToRad(i * 83f));
        var rng = new Rng(11);
        for (int i = 0; i < 700; i++)
            Props.Plants.Tuft(props.Surf("tuft"), rng, new(rng.Uniform(-16, 16), 0, rng.Uniform(-8, 7)), rng.Uniform(0.3, 0.5));
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildHoenn(Node3D world)
    {
        var props = new ArtMesh();
        var hoenn = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_hoenn" };
        var wood = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_spruce" };
        // Eight mixed trees: bushy ones and conifers take renamed leaves, the two palms keep their
        // own surfaces.
        ArtMesh[] trees =
        {
            Props.Trees.Bushy(1).Renamed(hoenn), Props.Trees.Bushy(2).Renamed(hoenn),
            Props.Trees.TieredConifer(4, 5.4f, 2.9f).Renamed(wood), Props.Trees.Bushy(3).Renamed(hoenn),
            Props.Trees.Palm(1, 5.0f), Props.Trees.Palm(2, 5.0f),
            Props.Trees.TieredConifer(5, 5.4f, 2.9f).Renamed(wood), Props.Trees.Bushy(6).Renamed(hoenn)
        };
        // Centres eight trees at 4.2 spacing (x −14.7 to 14.7) with z alternating 0.5 and −0.5.
        for (int i = 0; i < trees.Length; i++)
            props.Merge(trees[i], new Vector3((i - 3.5f) * 4.2f, 0, (i % 2) * -1f + 0.5f), Mathf.DegToRad(i * 47f));
        for (int i = 0; i < 12; i++)
        {
            // Every third back-row tree (i = 2, 5, 8, 11) is a conifer, giving four conifers among
            // twelve; the rest are bushy.
            var t = i % 3 == 2 ? Props.Trees.TieredConifer(20 + i, 5.4f, 2.9f, 0, 0f, 1).Renamed(wood)
                               : Props.Trees.Bushy(20 + i, 1f, 1f, 1).Renamed(hoenn);
            props.Merge(t, new Vector3((i - 6) * 3.1f + 1.3f, 0, -6.5f), Mathf.DegToRad(i * 61f));
        }

        var rng = new Rng(11);
        // A patch of 160 tall grass clumps limited to x 6..12, z 2.6..5.5, just in front of the
        // ground's lane band.
        for (int i = 0; i < 160; i++)
            Props.Plants.Leafy(props.Surf("tall_hoenn"), rng,
                               new Vector3((float)rng.Uniform(6, 12), 0, rng.Uniform(2.6, 5.5)), rng.Uniform(0.85, 1.15));
        // Tufts only behind the front row (z −9..0), leaving the lane area clear.
        for (int i = 0; i < 600; i++)
            Props.Plants.Tuft(props.Surf("tuft_hoenn"), rng,
                              new Vector3((float)rng.Uniform(-16, 16), 0, rng.Uniform(-9, 0)), rng.Uniform(0.3, 0.5));
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f, material: "course_hoenn",
                lane: (5.8f, 8.5f)), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildSinnoh(Node3D world)
    {
        var props = new ArtMesh();
        var sinnoh = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_sinnoh" };
        // Five firs have snow levels 0, 0.45 or 0.9, and the snowy ones use leaves_fir_snow; a
        // honey tree and one bushy tree break up the row.
        ArtMesh[] trees =
        {
            Props.Trees.Fir(1, 5.0f, 2.8f, 0f), Props.Trees.Fir(2, 5.0f, 2.8f, 0f),
            Props.Trees.HoneyTree(1, 3.6f), Props.Trees.Bushy(1).Renamed(sinnoh),
            Props.Trees.Fir(3, 5.0f, 2.8f, 0f), Props.Trees.Fir(4, 5.0f, 2.8f, 0.45f, 0, "leaves_fir_snow"),
            Props.Trees.Fir(5, 5.0f, 2.8f, 0.9f, 0, "leaves_fir_snow"), Props.Trees.Fir(6, 5.0f, 2.8f, 0.9f, 0, "leaves_fir_snow")
        };
        for (int i = 0; i < trees.Length; i++)
            props.Merge(trees[i], new Vector3((i - 3.5f) * 4.2f, 0, (i % 2) * -1f + 0.5f), Mathf.DegToRad(i * 47f));
        for (int i = 0; i < 12; i++)
        {
            // Only i = 5 in the back row is a honey tree, at x = −1 × 2.6 + 1.3 = −1.3; the other
            // eleven are plain firs.
            var t = i == 5 ? Props.Trees.HoneyTree(20 + i, 3.6f, 1)
                           : Props.Trees.Fir(20 + i, 5.0f, 2.8f, 0f, 1, "leaves_fir");
            props.Merge(t, new Vector3((i - 6) * 2.6f + 1.3f, 0, -6.5f), Mathf.DegToRad(i * 61f));
        }

        var rng = new Rng(11);
        // Two tall-grass patches mirror each other: tall_sinnoh on the left (x −14..−8) and
        // tall_frost on the right (x 8..14).
        for (int i = 0; i < 160; i++)
            Props.Plants.Leafy(props.Surf("tall_sinnoh"), rng,
                               new Vector3((float)rng.Uniform(-14, -8), 0, rng.Uniform(2.6, 5.5)), rng.Uniform(0.75, 0.95));
        for (int i = 0; i < 160; i++)
            Props.Plants.Leafy(props.Surf("tall_frost"), rng,
                               new Vector3((float)rng.Uniform(8, 14), 0, rng.Uniform(2.6, 5.5)), rng.Uniform(0.75, 0.95));
        for (int i = 0; i < 600; i++)
            Props.Plants.Tuft(props.Surf("tuft_sinnoh"), rng,
                              new Vector3((float)rng.Uniform(-16, 16), 0, rng.Uniform(-9, 0)), rng.Uniform(0.3, 0.5));
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildKantoTown(Node3D world)
    {
        var props = new ArtMesh();
        // Seed 4 drives the whole back row: widths, depths, roof picks, gaps and the
        // fence-or-hedge choice.
        var rng = new Rng(4);
        var roofs = new[] { "roof_red", "roof_blue", "roof_green", "roof_orange", "roof_purple" };
        // The recipe list indexed both by the front row (one house per entry) and by the back row
        // through Pick.
        var h = Kit.KantoRecipes.Houses;
        // Running left edge of the front row; each house is centred at x plus half its width.
        float x = -33f;
        for (int i = 0; i < h.Count; i++)
        {
            // Width 7.2916665 and centre offset 3.6458333 (half of it) with a step of 8.891666
            // leave a 1.6-unit gap between houses; the first house is centred at −29.354.
            Props.Buildings.TownHouse(props, new Vector3(x + 3.6458333f, 0, 6f), 7.2916665f, 4.5f, 5.4166665f, roofs[i % 4], h[i], sink: 0.3f);
            x += 8.891666f;
        }
        // Two wider buildings end the front row after the recipe houses.
        const float royalW = 8f;
        Props.Buildings.House(props, new Vector3(x + royalW / 2, 0, 6),
            royalW, 4.5f, 3.3f, 2.4374998f, "roof_blue", roofFlat: true, sink: 0.3f);
        // Advances by the royal house width plus the same 1.6 gap, so the Center follows with
        // equal spacing.
        x += royalW + 1.6f;
        Props.Buildings.Center(props, new Vector3(x + royalW / 2, 0, 6),
            royalW, 4.6f, 3.0f, 2.0f, sink: 0.3f);
        // The two previous picks are passed to Pick along with the house centre and shifted after
        // each pick.
        int last = -1, lastLast = -1;
        float hx = -40f;
        for (int i = 0; i < 9; i++)
        {
            // For Next values in 0..1, w spans 6.25 to about 8.33 units and d 4.58 to about 6.25.
            float w = (150f + 50f * (float)rng.Next()) / 24f, d = (110f + 40f * (float)rng.Next()) / 24f;
            int m = Kit.KantoRecipes.Pick(hx + w / 2f, last, lastLast); lastLast = last; last = m;
            Props.Buildings.TownHouse(props, new Vector3(hx + w / 2f, 0, -6), w, 4.5f, d,
                roofs[rng.Int(0, 5)], h[m], sink: 0.3f);
            // A 0.8 step past the house, then a random gap of 2.5 to about 5.8 units filled with a
            // fence run or hedge, after which the next house starts.
            hx += w + 0.8f;
            float gap = (60f + 80f * (float)rng.Next()) / 24f;
            if (rng.Next() < 0.5)
                Props.Fences.Run(props.Surf("wood"), hx, hx + gap, -6.6f, _ => 0f, rng);
            else
                Props.Fences.Hedge(props.Surf("hedge"), hx, hx + gap, -6.7f, _ => 0f, rng);
            hx += gap;
        }
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(200f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
        // Four racers at x −30, −12, 6 and 24, standing at z 9.5 in front of the front row at z 6.
        var starters = new[] { "0025", "0001", "0004", "0007" };
        for (int i = 0; i < 4; i++) Racer(world, starters[i], new Godot.Vector3(-30 + i * 18, 0, 9.5f));
    }

    private static void BuildKantoGym(Node3D world)
    {
        var props = new ArtMesh();
        // Two gyms of different size and roof colour, both centred at z −1 with the townhouse to
        // their right.
        Props.Buildings.Gym(props, new Vector3(-9, 0, -1), 14, 8, 6.2f, sink: 0.3f, roof: "roof_red");
        Props.Buildings.Gym(props, new Vector3(7.5f, 0, -1), 11.5f, 7, 5.6f, sink: 0.3f, roof: "roof_blue");
        Props.Buildings.TownHouse(props, new Vector3(19.5f, 0, -1), 7.3f, 4.5f, 5.4f, "roof_green",
            Kit.KantoRecipes.Houses[0], sink: 0.3f);
        var signs = new (float x, float width)[] { (-1.2f, 2.6f), (15f, 2.2f) };
        foreach (var s in signs)
        {
            // The sign is built in its own mesh at the origin and merged with an offset, placing
            // it at (x, 0, 4.5) in front of the buildings.
            var m = new ArtMesh();
            Props.Furniture.TownSign(m, s.width, 1.9f, sink: 0.3f);
            props.Merge(m, new Vector3(s.x, 0, 4.5f));
        }
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(200f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
        var starters = new[] { "0025", "0066", "0004" };
        // Three racers 11 units apart at x −12, −1 and 10.
        for (int i = 0; i < 3; i++) Racer(world, starters[i], new Godot.Vector3(-12 + i * 11, 0, 7.5f));
    }

    private static void BuildKantoWorks(Node3D world)
    {
        var props = new ArtMesh();
        var rng = new Rng(5);
        // Left edge of the row; each building is centred at x plus half its width, and Next adds
        // the width plus a 1.2 gap.
        float x = -17.9f;
        const float z = 1.5f;
        void Next(float w) { x += w + 1.2f; }
        // Lab centred at −14.4; Next(7) then moves x to −9.7 for the shed centred at −6.7.
        Props.Buildings.Lab(props, new Vector3(x + 3.5f, 0, z), 7, 4.2f, 3.0f, 1.6f, sink: 0.3f);
        Next(7f);
        Props.Buildings.Shed(props, new Vector3(x + 3f, 0, z), 6, 4, 3, 1, sink: 0.3f);
        // The transformer shares the shed's centre x but sits 2.6 units further forward.
        Props.Buildings.Transformer(props, new Vector3(x + 3f, 0, z + 2.6f));
        Next(6);
        Props.Buildings.Gatehouse(props, new Vector3(x + 3f, 0, z), 6, 4.5f, 3, sink: 0.3f);
        Next(6);
        // Hut and Tent advance by twice their size argument (3 for 1.5, 2.8 for 1.4) and sit one
        // unit forward of the row.
        Props.Buildings.Hut(props, new Vector3(x + 1.5f, 0, z + 1), 1.5f, rng, sink: 0.3f);
        Next(3);
        Props.Buildings.Tent(props, new Vector3(x + 1.4f, 0, z + 1), 1.4f, rng);
        Next(2.8f);
        Props.Buildings.Ruin(props, new Vector3(x + 2.5f, 0, z), 5, 3.6f, 2.4f, rng, sink: 0.3f);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(200f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildNature(Node3D world)
    {
        var props = new ArtMesh();
        // Seed 21 drives rock seeds, pebbles, crystals, bushes and every plant scatter in order.
        var rng = new Rng(21);
        float x = -11f;
        var stones = new[] { "stone", "stone_cave", "stone_ice", "stone_basalt", "stone_thunder" };
        // Five material sets, 5 units apart from x = −11, each with three rocks, five pebbles and
        // a spire behind.
        foreach (var sg in stones)
        {
            var s = props.Surf(sg);
            // Rock seeds come from the shared stream, so sets differ yet repeat every run; only
            // plain stone gets flattened tops (0.8 and 0.5).
            Props.Rocks.Rock(s, rng.Int(0, 1 << 30), 0.75f, 0.7f, roofFlat: sg == "stone" ? 0.8f : 0f, at: new Vector3(x, 0, -0.5f), yaw: 0.12f);
            s = props.Surf(sg);
            Props.Rocks.Rock(s, rng.Int(0, 1 << 30), 0.42f, 0.65f, roofFlat: sg == "stone" ? 0.5f : 0f, at: new Vector3(x + 1.1f, 0, 0.4f), yaw: 0.12f);
            s = props.Surf(sg);
            Props.Rocks.Rock(s, rng.Int(0, 1 << 30), 0.22f, 0.6f, at: new Vector3(x - 0.8f, 0, 0.6f), yaw: 0.12f);
            for (int k = 0; k < 5; k++)
                Props.Rocks.Pebble(props.Surf(sg), rng, new Vector3(x + (float)rng.Uniform(-1f, 1.4), 0, (float)rng.Uniform(0.9, 1.6)), rng.Uniform(0.08, 0.16));
            Props.Rocks.Spire(props.Surf(sg), rng, new Vector3(x + 0.5f, 0, -2.4f), 2.2f, 0.55f);
            x += 5f;
        }
        // Second row at z about 3.6: crystals at −10.5, −8.8, −7.1 and −5.4, leaving x at −3.7
        // after the loop.
        x = -10.5f;
        var crys = new[] { "crystal", "crystal_ice", "ember", "crystal_volt" };
        foreach (var cg in crys)
        {
            Props.Crystals.Cluster(props.Surf(cg), rng, new Vector3(x, 0, 3.6f), 5);
            x += 1.7f;
        }
        // Berry bushes at −3.3 and −2.1, then x moves to −0.3 for the flower columns.
        Props.Bushes.Berry(props.Surf("bush_oran"), rng, new Vector3(x + 0.4f, 0, 3.4f), 0.45f, 14);
        Props.Bushes.Berry(props.Surf("bush_pecha"), rng, new Vector3(x + 1.6f, 0, 3.8f), 0.4f, 14);
        x += 3.4f;
        var blossoms = new[] { "flowers_w", "flowers_y", "flowers_p" };
        // Three columns of 14 flower patches at x −0.3, 0.9 and 2.1, each jittered by up to 0.45.
        for (int i = 0; i < 3; i++)
            for (int k = 0; k < 14; k++)
                Props.Plants.Flowers(props.Surf(blossoms[i]), rng,
                    new Vector3(x + i * 1.2f + (float)rng.Uniform(-0.45, 0.45), 0,
                                (float)rng.Uniform(3.0, 4.4)), 0.38f);
        // x = 3.9: tall grass around 3.9 and larger tufts around 6.1.
        x += 4.2f;
        for (int k = 0; k < 40; k++)
            Props.Plants.Leafy(props.Surf("tall_hoenn"), rng,
                new Vector3(x + (float)rng.Uniform(-0.8, 0.8), 0,
                            (float)rng.Uniform(2.9, 4.4)), rng.Uniform(0.85, 1.1));
        for (int k = 0; k < 40; k++)
            Props.Plants.Tuft(props.Surf("tuft"), rng,
                new Vector3(x + 2.2f + (float)rng.Uniform(-0.8, 0.8), 0,
                            (float)rng.Uniform(2.9, 4.4)), rng.Uniform(1.0, 1.3));
        // x = 8.5: twelve reed clumps close the row.
        x += 4.6f;
        for (int k = 0; k < 12; k++)
            Props.Plants.Reeds(props.Surf("reeds"), rng,
                new Vector3(x + (float)rng.Uniform(-0.6, 0.6), 0,
                            (float)rng.Uniform(3.0, 4.2)), rng.Uniform(0.6, 0.95));
        // Background tufts over x −16..16, z −8..6.
        for (int i = 0; i < 600; i++)
            Props.Plants.Tuft(props.Surf("tuft"), rng,
                new Vector3((float)rng.Uniform(-16, 16), 0, (float)rng.Uniform(-8, 6)),
                rng.Uniform(0.3, 0.5));
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildWilds(Node3D world)
    {
        var props = new ArtMesh();
        // Shared stream only for ferns and ground tufts; other props get their own seeded Rng, so
        // each shape stays fixed whatever is added around it.
        var rng = new Rng(33);

        // Two logs of different length and radius; the last argument is the only other difference
        // besides position.
        Props.Wilds.Log(props, new Rng(5), new Vector3(-14.5f, 0, -0.8f), 4.6f, 0.5f, "deadwood", true);
        Props.Wilds.Log(props, new Rng(8), new Vector3(-9.7f, 0, 1.2f), 3.4f, 0.38f, "deadwood", false);

        // Two stumps at −5.9 and −3.3 of different size, also differing in their final flag.
        Props.Wilds.Stump(props, new Rng(3), new Vector3(-5.9f, 0, -0.6f), 0.6f, 0.75f, "bark", false);
        Props.Wilds.Stump(props, new Rng(4), new Vector3(-3.3f, 0, 0.8f), 0.5f, 1.0f, "bark", true);

        // Three ferns at x −0.5, 0.8 and 2.1, z alternating −0.4 and 0.7.
        for (int k = 0; k < 3; k++)
            Props.Wilds.Fern(props.Surf("fern"), rng,
                            new Vector3(-0.5f + k * 1.3f, 0, (k % 2) * 1.1f - 0.4f),
                            rng.Uniform(1.2, 1.5));

        // Two mushroom groups, sizes 1.1 and 0.9, differing in their final flag.
        Props.Wilds.Mushrooms(props, new Rng(11), new Vector3(4.1f, 0, 0.6f), 1.1f, true);
        Props.Wilds.Mushrooms(props, new Rng(12), new Vector3(5.9f, 0, -0.4f), 0.9f, false);

        Props.Wilds.Outcrop(props.Surf("stone"), new Rng(21), new Vector3(9.5f, 0, -1.0f), 4.4f, 2.6f, 0.6f);
        Props.Wilds.Pile(props.Surf("stone"), new Rng(22), new Vector3(14.5f, 0, 0.4f), 2.2f, 0.4f);

        // The tuft field reaches from x −18 to 22, further right than left so it also covers the
        // stone pile at 14.5.
        for (int i = 0; i < 600; i++)
            Props.Plants.Tuft(props.Surf("tuft"), rng,
                            new Vector3(rng.Uniform(-18, 22), 0, rng.Uniform(-8, 6)),
                            rng.Uniform(0.3, 0.5));

        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
        // Two racers stand among the props for scale.
        Racer(world, "0025", new Godot.Vector3(-7.1f, 0, 2.6f));
        Racer(world, "0001", new Godot.Vector3(7.5f, 0, 2.4f));
    }

    // One of each decoration per lineup, in one readable row with racers among
    // them; returns the camera distance for the row.
    private static float BuildDecor(Node3D world, string lineup)
    {
        var props = new ArtMesh();
        var rng = new Rng(41);
        // Layout cursor: Fd and Fe centre each item in a slot of the given width starting at x and
        // then advance x by that width, so items never overlap along the row.
        float x = 0;
        // Ground material name; anything other than ground also switches the tufts to tuft_dune.
        string surface = "ground";
        // Racers are collected during layout and placed after the meshes are added.
        var racers = new System.Collections.Generic.List<(string, Godot.Vector3)>();
        // Assigned in every case of the switch, including default, so the return always has a
        // value.
        float dist;

        // Each call builds a fresh Rng from its seed, so an item's shape depends only on its kind,
        // seed and region; two calls with the same kind, seed and region draw the same stream.
        void Fd(string kind, float width, float z = 0f, float yaw = 0f,
                string region = "kanto", long seed = 1, float y = 0f)
        {
            TorsaTec.Art.Props.Decor.Place(kind, props,
                new Vector3(x + width / 2, y, z), yaw, new Rng(seed), region);
            x += width;
        }

        // Reserves a slot in the row for a racer standing at z 0.3, 2.2 units wide by default.
        void Fe(string sprite, float width = 2.2f)
        {
            racers.Add((sprite, new Godot.Vector3(x + width / 2, 0, 0.3f)));
            x += width;
        }

        switch (lineup)
        {
            case "decor-town":
                // The town slots sum to 30.2 units, so starting at −14.5 the row runs to 15.7,
                // roughly centred on the camera.
                x -= 14.5f;
                Fd("mailbox", 2.2f); Fd("bench", 3.0f); Fe("0025"); Fd("planter", 2.4f);
                Fd("barrels", 3.0f, seed: 2); Fd("crates", 2.8f, seed: 3); Fd("well", 3.6f, z: -0.6f);
                Fd("fountain", 5.4f, z: -1.2f, seed: 4); Fd("bin", 1.6f); Fd("lantern", 1.8f); Fe("0001");
                dist = 23f;
                break;
            case "decor-country":
                // Country slots sum to 26.4 units, so the row spans −13 to 13.4.
                x -= 13;
                Fd("hay", 5, z: -0.5f); Fd("hay", 4, z: -0.3f, seed: 2); Fe("0025");
                Fd("picnic", 3.6f, yaw: 0.3f); Fd("campfire", 4.4f, seed: 5);
                Fd("scarecrow", 2.6f, z: -0.3f); Fd("snowman", 2.4f, yaw: -0.3f, seed: 2); Fe("0001");
                dist = 22f;
                break;
            case "decor-beach":
                // Beach slots before the pool sum to 24.6, leaving x at 8.1.
                x -= 16.5f; surface = "course_beach";
                Fd("umbrella", 3.6f, z: -0.4f); Fd("deckchair", 1.4f, z: 0.2f, yaw: -0.3f, seed: 2);
                Fd("deckchair", 1.6f, z: 0.4f, yaw: 0.25f, seed: 3); Fe("0025");
                Fd("lifebuoy", 2, z: -0.6f); Fd("rowboat", 4.6f, yaw: 1.2f, seed: 2);
                Fd("surfboards", 3.6f, z: -0.4f, seed: 6); Fd("umbrella", 3.4f, z: -0.8f, seed: 7); Fe("0001");
                // The pool does not advance x, and its position is already in its vertices, hence
                // the zero offset. It is centred at x + 4.5 = 12.6 with radius 4.4.
                props.Merge(Pool(new Vector3(x + 4.5f, 0.02f, -1f), 4.4f), Vector3.Zero); // spring on the shore
                // A 9-wide slot starting at the same x is centred on x + 4.5, the same point as
                // the pool, raised 0.05.
                Fd("buoys", 9, z: -1f, yaw: 0.1f, seed: 3, y: 0.05f); // the course buoys
                dist = 27f;
                break;
            default:
                // Each region block spans 8.2 units plus a 0.4 gap, and region s gets seed s. A
                // racer follows only the second block, and one more ends the row: from −17.5 the
                // row ends at 20.5.
                x -= 17.5f;
                long s = 1;
                var regs = new[] { "kanto", "johto", "hoenn", "sinnoh" };
                foreach (var r in regs)
                {
                    Fd("mailbox", 1.4f, 0.4f, region: r, seed: s);
                    Fd("bench", 2.6f, region: r, seed: s);
                    Fd("lantern", 1.2f, -0.4f, region: r, seed: s);
                    Fd("bin", 1.1f, 0.5f, region: r, seed: s);
                    Fd("planter", 1.9f, region: r, seed: s);
                    if (s == 2) Fe("0025", 1.8f);
                    x += 0.4f;
                    s++;
                }
                Fe("0001", 1.8f);
                dist = 30f;
                break;
        }

        // 500 tufts kept behind the row (z −9..−3.5) so they stay clear of items near z 0.
        for (int i = 0; i < 500; i++)
            Props.Plants.Tuft(props.Surf(surface == "ground" ? "tuft" : "tuft_dune"), rng,
                new Vector3(rng.Uniform(-22, 22), 0, rng.Uniform(-9.0, -3.5)), rng.Uniform(0.3, 0.5));

        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f, material: surface), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
        // Each racer stands where its slot was reserved during layout.
        foreach (var (sprite, foot) in racers) Racer(world, sprite, foot);
        return dist;
    }

    private static ArtMesh Pool(Vector3 at, float r)
    {
        // A separate mesh holding one upward-facing disc on the spring surface around `at`.
        var pm = new ArtMesh();
        Shapes.Disc(pm.Surf("spring"), at, Vector3.UnitY, r, 20, 0.5f, 0f, r);
        return pm;
    }

    private static void BuildSinnohTown(Node3D world)
    {
        // Eight recipe buildings share the depth, height and rise arguments and differ in width,
        // style and roof; Lodge and Windworks pass their own height and rise.
        var props = new ArtMesh();
        const float z = 1.5f, rise = 2.1f;
        // Left edge of the row; Next adds the width plus a 1.2 gap, e.g. the first house is
        // centred at −21.5 and x then becomes −17.8.
        float x = -24;
        void Next(float w) { x += w + 1.2f; }
        // Style objects passed to recipes: timber, stone, painted and modern walls.
        var T = Kit.SinnohRecipes.Timber;
        var S = Kit.SinnohRecipes.Stone;
        var P = Kit.SinnohRecipes.Painted;
        var M = Kit.SinnohRecipes.Modern;
        var K = Kit.SinnohRecipes.House;
        var C = Kit.SinnohRecipes.CrossHouse;
        K.Build(props, new Vector3(x + 2.5f, 0, z), 5, 4.2f, 2.6f, rise, T, 0.3f, "roof_green"); Next(5f);
        C.Build(props, new Vector3(x + 2.4f, 0, z), 4.8f, 4.2f, 2.6f, rise, P, 0.3f, "roof_red"); Next(4.8f);
        C.Build(props, new Vector3(x + 2.4f, 0, z), 4.8f, 4.2f, 2.6f, rise, P, 0.3f, "roof_yellow"); Next(4.8f);
        K.Build(props, new Vector3(x + 2.5f, 0, z), 5, 4.2f, 2.6f, rise, S, 0.3f, "roof_slate"); Next(5f);
        Kit.SinnohRecipes.Center.Build(props, new Vector3(x + 3.2f, 0, z), 6.4f, 4.2f, 2.6f, rise, M, 0.3f, "roof_bdsp"); Next(6.4f);
        // Mart and Windworks pass null for the roof material.
        Kit.SinnohRecipes.Mart.Build(props, new Vector3(x + 3.1f, 0, z), 6.2f, 4.2f, 2.6f, rise, M, 0.3f, null); Next(6.2f);
        Kit.SinnohRecipes.Lodge.Build(props, new Vector3(x + 4f, 0, z), 8f, 4.2f, 2.4f, 1.8f, T, 0.3f, "roof_snow"); Next(8f);
        Kit.SinnohRecipes.Windworks.Build(props, new Vector3(x + 3.25f, 0, z), 6.5f, 4.2f, 3.0f, 1.0f, Kit.SinnohRecipes.Works, 0.3f, null); Next(6.5f);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildKantoTowers(Node3D world)
    {
        // Looks up a landmark's height by name so the towers are built at the sizes the landmark
        // table gives.
        static float Tall(string n) => TorsaTec.Art.Dressing.Landmarks.All[n].Tall;
        var props = new ArtMesh();
        float pt = Tall("pokemontower"), pw = Tall("powerplant"), ih = Tall("indigo"),
              ds = Tall("deptstore"), bt = Tall("bigtree");
        Kit.Towers.PokemonTower(props, new Vector3(-46f, 0, -3f), pt);
        // Fourth argument is at least 3.2: a height of 30 gives 5.1, a height of 10 gives 3.2.
        Kit.Towers.PowerStacks(props, new Vector3(-29f, 0, -2f), pw, System.MathF.Max(3.2f, pw * 0.17f));
        Kit.Towers.IndigoLeague(props, new Vector3(-7f, 0, 0f), ih * 1.05f, ih);
        Kit.Towers.DeptStore(props, new Vector3(18f, 0, 0f), ds * 0.9f, ds);
        // The big tree is built at the landmark height and merged at the right end of the row,
        // turned 0.4 radians.
        props.Merge(TorsaTec.Art.Dressing.Meadow.BigTree(3, bt), new Vector3(46f, 0, -4.5f), 0.4f);
        var roofs = new[] { "roof_red", "roof_blue", "roof_green", "roof_orange" };
        // Eleven houses at x −50 to 50 in steps of 10, cycling four roof colours.
        for (int i = 0; i < 11; i++)
            Props.Buildings.House(props, new Vector3(-50 + i * 10, 0, 7),
                7.2916665f, 4.5f, 2.9791667f, 2.4374998f, roofs[i % 4], sink: 0.3f); // the street of homes between towers
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(240f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
        var starters = new[] { "0025", "0078", "0006", "0143", "0001", "0094" };
        // Eleven racers at x −48 to 52, cycling the six sprites, so i = 6 reuses the first.
        for (int i = 0; i < 11; i++) Racer(world, starters[i % starters.Length], new Godot.Vector3(-48 + i * 10, 0, 10.5f));
    }

    // A racer's walk sprite, standing with its feet on the ground at `foot`.
    private static void Racer(Node3D world, string sprite, Godot.Vector3 foot)
    {
        var set = SpriteSet.Get(sprite);
        // If the set has no Walk animation, nothing is added and no error is raised.
        var walk = set["Walk"];
        if (walk == null) return;
        var s = new Sprite3D
        {
            Texture = walk.Texture,
            RegionEnabled = true,
            RegionRect = new Rect2(0f, 2f * walk.FrameHeight, walk.FrameWidth, walk.FrameHeight),
            PixelSize = 1f / 12f,
            Billboard = BaseMaterial3D.BillboardModeEnum.FixedY,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            Shaded = false,
            AlphaCut = SpriteBase3D.AlphaCutMode.Discard
        };
        // Sprite3D is centred on its position, so it is raised by FeetBelowCentre × 2/24, the same
        // as FeetBelowCentre × PixelSize. For example, 18 gives 1.5 units and puts the feet on y =
        // 0.
        s.Position = foot + Godot.Vector3.Up * (set.FeetBelowCentre * 2 * (1f / 24f));
        world.AddChild(s);
    }

    // Five finish-gate venues in a row with the running rail behind them;
    // `first` is the index of the first venue shown.
    private static void BuildKantoGates(Node3D world, int first)
    {
        var props = new ArtMesh();
        for (int i = 0; i < 5; i++)
        {
            // Reads venues first to first + 4, so first = 5 needs at least ten venues listed.
            var name = Kit.FinishGates.Venues[first + i];
            var gm = new ArtMesh();
            // Build returns a nullable result; `!.Value` throws if it returns none for a venue.
            // g.Face is the gate's front depth, used for the block below.
            var g = Kit.FinishGates.Build(gm, name, 6.6000004f, 5f, 1.3f, 0.4f)!.Value;
            // A red apex block on the gate face at the crossbeam height.
            Shapes.Box(gm.Surf("red"), new Vector3(0, 5f, g.Face + 0.06f), Vector3.UnitX,
                Vector3.UnitY, Vector3.UnitZ, 2.7f, 0.65f, 0.06f, 0.55f);
            // Five gates 11.5 apart at x −23, −11.5, 0, 11.5 and 23, all at z −1.
            props.Merge(gm, new Vector3((i - 2) * 11.5f, 0, -1));
        }
        // One rail from x −32 to 32 just behind the gates, on flat ground.
        Props.Furniture.Rail(props, -32f, 32f, -0.89f, _ => 0f);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(200f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildSinnohTowers(Node3D world)
    {
        var props = new ArtMesh();
        // Seed 9 shapes the columns, table, mine cart and conveyor in call order.
        var rng = new Rng(9);
        // Two turbines given as base x, base z and hub height.
        foreach (var (bx, bz, hub) in new[] { (-30f, -4f, 11f), (-24f, -8f, 10f) })
        {
            // Turbine adds the tower to props and returns the rotor as its own mesh, which is
            // merged at hub height, 0.55 in front of the base.
            var rotor = Kit.Towers.Turbine(props, new Vector3(bx, 0, bz), hub, 0.3f);
            props.Merge(rotor, new Vector3(bx, hub, bz + 0.55f));
        }
        Kit.Towers.Palace(props, new Vector3(-10, 0, -3), 12f, 7f);
        // Five columns 2.2 apart with z alternating −2 and −3.5; odd ones get the true flag.
        for (int i = 0; i < 5; i++)
            Props.Furnishings.Column(props.Surf("pillar_stone"), new Vector3(2 + i * 2.2f, 0, -2 - (i % 2) * 1.5f), 0.45f, 4.5f, i % 2 == 1, rng);
        for (int i = 0; i < 3; i++)
            Props.Furnishings.Column(props.Surf("temple_stone"), new Vector3(14f + i * 2.4f, 0, -2), 0.5f, 4f, false, rng);
        Props.Furnishings.Table(props, new Vector3(4, 0, 5), 5f, rng);
        Props.Furnishings.Statue(props.Surf("stone"), new Vector3(10, 0, 5), 1.8f);
        // Rails from x 14 to 26 at z 5, with the tram and mine cart lifted 0.2 onto them.
        Props.Furnishings.Rails(props, 14f, 26f, 5f, (_, _) => 0f);
        Props.Furnishings.Tram(props, new Vector3(18f, 0.2f, 5f), 4.2f);
        Props.Furnishings.MineCart(props, new Vector3(23f, 0.2f, 5f), rng);
        // Conveyor from (26, 0.6, 1) up to (32, 2.4, 1), over flat ground.
        Props.Furnishings.Conveyor(props, new Vector3(26f, 0.6f, 1f), new Vector3(32, 2.4f, 1f), (_, _) => 0f, rng);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(200f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildHoennTown(Node3D world)
    {
        var props = new ArtMesh();
        const float z = 1.5f, rise = 2.1f;
        // Left edge of the row; Next adds each width plus 1.2, starting with a house centred at
        // −16.3.
        float x = -19f;
        void Next(float w) { x += w + 1.2f; }
        var P = Kit.HoennRecipes.Plank;
        var A = Kit.HoennRecipes.Painted;
        var M = Kit.HoennRecipes.Modern;
        var H = Kit.HoennRecipes.House;
        var x1 = Kit.HoennRecipes.PaintedHouse;
        H.Build(props, new Vector3(x + 2.7f, 0, z), 5.4f, 4.2f, 2.6f, rise, P, 0.3f, "boards"); Next(5.4f);
        x1.Build(props, new Vector3(x + 2.5f, 0, z), 5f, 4.2f, 2.6f, rise, A, 0.3f, "boards_green"); Next(5f);
        Kit.HoennRecipes.Center.Build(props, new Vector3(x + 3.2f, 0, z), 6.4f, 4.2f, 2.6f, rise, M, 0.3f, "roof_center"); Next(6.4f);
        Kit.HoennRecipes.Mart.Build(props, new Vector3(x + 3.1f, 0, z), 6.2f, 4.2f, 2.6f, rise, M, 0.3f, "roof_mart"); Next(6.2f);
        Kit.HoennRecipes.Institute.Build(props, new Vector3(x + 3.5f, 0, z), 7f, 4.2f, 2.6f, rise, M, 0.3f, null); Next(7f);
        Kit.HoennRecipes.Workshop.Build(props, new Vector3(x + 2.6f, 0, z), 5.2f, 4.2f, 2.6f, rise, P, 0.3f, "boards_red"); Next(5.2f);
        var rng = new Rng(5);
        // Two market stalls at fixed positions in front of the row, sharing seed 5 in order.
        Props.Stalls.Stall(props, new Vector3(-14.0f, 0, 7.5f), 3.0f,2.4f, "awning_red", rng);
        Props.Stalls.Stall(props, new Vector3(-10.0f, 0, 7.5f), 3.0f,2.4f, "awning_blue", rng);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f, material: "course_hoenn"), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildHoennTowers(Node3D world)
    {
        var props = new ArtMesh();
        var rng = new Rng(9);
        // The Mirage tower at the left end.
        Kit.Towers.Mirage(props, new Vector3(-24, 0, -2), 16f, rng, 0.8f);
        Props.Treehouses.Treehouse(props, new Vector3(-12, 0, -2), 5f, 3);
        Props.Treehouses.Treehouse(props, new Vector3(-3, 0, -3), 5.5f, 4);
        // The bridge spans from near the first treehouse (−12) to the second (−3), rising from 5
        // to 5.5.
        Props.Treehouses.RopeBridge(props, new Vector3(-9.2f, 5, -2), new Vector3(-5.8f, 5.5f, -3), 1.2f, 0.4f, rng);
        // The league hall uses its own style and an orange tile roof.
        Kit.HoennRecipes.LeagueHall.Build(props, new Vector3(8, 0, 0), 11, 7f, 3.2f, 2.6f,
            Kit.HoennRecipes.League, 0.3f, "tile_orange");
        Kit.Towers.Rocket(props, new Vector3(22, 0, -2), 14f);
        Kit.Towers.Lattice(props, new Vector3(30, 0, -3), 10f, 2.2f, 0.3f);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(200f, tone: 0.62f, material: "course_hoenn"), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildFortree(Node3D world)
    {
        // Two canopy giants, a palm line and a row of bushes.
        var props = new ArtMesh();
        var canopy = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_canopy" };
        var hoenn = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_hoenn" };
        // Two canopy giants of the same size, at x −8 and 9, the second turned 1.3 radians.
        props.Merge(Props.Trees.Giant(1, 9.0f, 5.0f).Renamed(canopy), new Vector3(-8, 0, -3));
        props.Merge(Props.Trees.Giant(2, 9.0f, 5.0f).Renamed(canopy), new Vector3(9, 0, -5), 1.3f);
        // Palms at x −14, −4.5, 5 and 14.5 on z 6, each turned i radians.
        for (int i = 0; i < 4; i++)
            props.Merge(Props.Trees.Palm(10 + i, 5f), new Vector3(-14 + i * 9.5f, 0, 6), i); // a palm line
        // Bushes at x −9, 0.5 and 10 on z 8, in front of the palms.
        for (int i = 0; i < 3; i++)
            props.Merge(Props.Trees.Bushy(30 + i).Renamed(hoenn), new Vector3(-9 + i * 9.5f, 0, 8), i);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(200f, tone: 0.62f, material: "course_hoenn"), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildJohtoTown(Node3D world)
    {
        var props = new ArtMesh();
        const float z = 1.5f, rise = 2.1f;
        // Left edge of the row; each building is centred at x plus half its width, and Next adds
        // the width plus 1.2.
        float x = -14f;
        void Next(float w) { x += w + 1.2f; }
        var J = Kit.JohtoRecipes.Townhouse;
        var E = Kit.JohtoRecipes.Ecruteak;
        var F = Kit.JohtoRecipes.Farmhouse;
        var C = Kit.JohtoRecipes.Country;
        var M = Kit.JohtoRecipes.Modern;
        // First townhouse centred at −10.7; x then becomes −6.2.
        J.Build(props, new Vector3(x + 3.3f, 0, z), 6.6f, 4.2f, 2.6f, rise, E, 0.3f, "tile_blue"); Next(6.6f);
        F.Build(props, new Vector3(x + 2.6f, 0, z), 5.2f, 4.2f, 2.6f, rise, C, 0.3f, "roof_country"); Next(5.2f);
        Kit.JohtoRecipes.Center.Build(props, new Vector3(x + 3.2f, 0, z), 6.4f, 4.2f, 2.6f, rise, M, 0.3f, "roof_cushion"); Next(6.4f);
        Kit.JohtoRecipes.Mart.Build(props, new Vector3(x + 3.1f, 0, z), 6.2f, 4.2f, 2.6f, rise, M, 0.3f, "vault"); Next(6.2f);
        // The last building has no Next call; nothing follows it.
        F.Build(props, new Vector3(x + 2.5f, 0, z), 5f,   4.2f, 2.6f, rise, C, 0.3f, "roof_blue");
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildEcruteak(Node3D world)
    {
        // A row of homes and civics, two pagodas behind, pines and lanterns.
        var props = new ArtMesh();
        // Seed 21 drives the pine jitter, then the lanterns, then the tufts, in that order.
        var rng = new Rng(21);
        float x = -24f;
        const float z = 0f, h = 2.6f, rise = 2.2f;
        // Builds a recipe centred in the next slot and advances x by the width plus a 2.4 gap,
        // e.g. the first house is centred at −20.7 and x then becomes −15.
        void Put(Kit.BuildingRecipe r, Kit.BuildingStyle st, float w, string roof)
        {
            r.Build(props, new Vector3(x + w / 2, 0, z), w, 4.4f, h, rise, st, 0.3f, roof);
            x += w + 2.4f;
        }
        var house = Kit.JohtoRecipes.Townhouse;
        var johto = Kit.JohtoRecipes.Ecruteak;
        Put(house, johto, 6.6f, "tile_blue");
        Put(Kit.JohtoRecipes.Center, Kit.JohtoRecipes.Modern, 6.4f, "roof_maroon");
        Put(house, johto, 7.2f, "tile_blue");
        Put(Kit.JohtoRecipes.Mart, Kit.JohtoRecipes.Modern, 6.2f, "vault");
        Put(house, johto, 6.4f, "tile_blue");
        // The two pagodas, big and at the back.
        Kit.Towers.Pagoda(props, new Vector3(-9f, 0, -12f), 8f, 9, 2.4f, new Rng(3), false, 0.4f);
        Kit.Towers.Pagoda(props, new Vector3(14f, 0, -11f), 8f, 2, 2.4f, new Rng(4), true, 0.4f);
        // Dark pines behind the street.
        var pine = new System.Collections.Generic.Dictionary<string, string> { ["leaves"] = "leaves_conifer" };
        // Sixteen pines about 4.1 apart from x −30, each jittered by up to 0.8 in x, pushed 0 to
        // 2.5 back from z −7.5 and given a random yaw.
        for (int i = 0; i < 16; i++)
            props.Merge(Props.Trees.TieredConifer(40 + i).Renamed(pine),
                new Vector3(-30 + i * 4.1f + (float)rng.Uniform(-0.8, 0.8), 0,
                            -7.5f - (float)rng.Uniform(0, 2.5)), (float)rng.Uniform(0, 6.28));
        // Lanterns along the front line.
        for (int i = 0; i < 6; i++)
            Props.Lanterns.Post(props.Surf("wood"), props.Surf("glass"),
                new Vector3(-22 + i * 8.5f, 0, 2.6f), rng, 2.1f, 0);
        // Tufts only behind the street, z −14..−5.
        for (int i = 0; i < 500; i++)
            Props.Plants.Tuft(props.Surf("tuft_johto"), rng,
                new Vector3(rng.Uniform(-32, 32), 0, rng.Uniform(-14, -5)),
                rng.Uniform(0.3, 0.5));
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f,
                material: "course_johto_town", lane: (1.2f, 7)), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    private static void BuildTowers(Node3D world)
    {
        // Two pagodas and a lighthouse.
        var props = new ArtMesh();
        // The pair of pagodas shares the height and differs like those in BuildEcruteak; the
        // lighthouse stands to the right.
        Kit.Towers.Pagoda(props, new Vector3(-5, 0, -2), 7.5f, 9, 2.6f, new Rng(3), false, 0.4f);
        Kit.Towers.Pagoda(props, new Vector3(7, 0, -2), 7.5f, 2, 2.6f, new Rng(4), true, 0.4f);
        Kit.Towers.Lighthouse(props, new Vector3(17, 0, -2), 22f);
        world.AddChild(new MeshInstance3D { Mesh = ArtMeshes.ToArrayMesh(props, ArtMaterials.For) });
        world.AddChild(new MeshInstance3D
        {
            Mesh = ArtMeshes.ToArrayMesh(Ground(160f, tone: 0.62f), ArtMaterials.For),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    // A flat ground square; with a lane, the band between its two depths gets
    // the second material channel.
    private static ArtMesh Ground(float size, int texPx = 48, float tone = 0.62f, string material = "ground",
                                  (float, float)? lane = null)
    {
        var ground = new ArtMesh();
        // All strips go into one surface of the chosen material; the lane only changes the
        // per-vertex channel value, not the surface.
        var s = ground.Surf(material);
        // tiles is how many times the texture repeats across the square at 24 pixels per unit:
        // size 160 with texPx 48 gives 80 repeats, one per 2 units.
        float half = size / 2f, tiles = size * 24f / texPx;
        var up = Vector3.UnitY;

        // Adds one quad spanning the full width between depths z0 and z1. v comes from z with the
        // same formula for every strip, so adjacent strips share v at their seams and the texture
        // runs on without a jump.
        void Strip(float z0, float z1, float mat)
        {
            float v0 = (z0 + half) / size * tiles, v1 = (z1 + half) / size * tiles;
            int a = s.AddVert(new Vector3(-half, 0, z0), up, new Vector2(0, v0), tone, mat, 0f, null);
            int b = s.AddVert(new Vector3(half, 0, z0), up, new Vector2(tiles, v0), tone, mat, 0f, null);
            int c = s.AddVert(new Vector3(half, 0, z1), up, new Vector2(tiles, v1), tone, mat, 0f, null);
            int d = s.AddVert(new Vector3(-half, 0, z1), up, new Vector2(0, v1), tone, mat, 0f, null);
            // Two triangles, (a, c, b) and (a, d, c), cover the quad with one consistent winding.
            s.Tri(a, c, b);
            s.Tri(a, d, c);
        }

        // Expects the lane's first depth below the second and both within ±size/2. Hoenn's (5.8,
        // 8.5) on 160 gives strips −80..5.8, 5.8..8.5 on channel 1, and 8.5..80.
        if (lane is { } l)
        {
            Strip(-half, l.Item1, 0f);
            Strip(l.Item1, l.Item2, 1f);
            Strip(l.Item2, half, 0f);
        }
        else Strip(-half, half, 0f);
        return ground;
    }

    // Swings the camera across a small arc around the look point; f runs 0..1.
    private void Place(float f)
    {
        // Fixed look point slightly behind the origin; only its height varies by lineup.
        var target = new Godot.Vector3(0, _lookY, -0.6f);
        // Yaw runs from −12° at f = 0 to +12° at f = 1, with a constant 14° downward view.
        float yaw = Mathf.DegToRad(-12f + 24f * f), pitch = Mathf.DegToRad(14f);
        // Places the camera on a sphere of radius _dist around the target. At f = 0.5 with the
        // defaults (21, 2.3), yaw is 0 and the camera sits at about (0, 7.38, 19.78).
        _cam.Position = target + new Godot.Vector3(Mathf.Cos(pitch) * Mathf.Sin(yaw), Mathf.Sin(pitch),
                                                   Mathf.Cos(pitch) * Mathf.Cos(yaw)) * _dist;
        _cam.LookAt(target, Godot.Vector3.Up);
        // The moved camera is handed to ArtMaterials after every placement, including each frame
        // of a sweep.
        ArtMaterials.View(_cam);
    }

    private async Task Shoot()
    {
        // Creates the output directory and any missing parents before saving.
        DirAccess.MakeDirRecursiveAbsolute(_shot);
        // Waits three rendered frames before the first capture, so the scene has been drawn before
        // anything is saved.
        for (int i = 0; i < 3; i++)
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        for (int i = 0; i < _frames; i++)
        {
            // f = i / _frames, so the sweep never reaches 1: four frames use yaw −12°, −6°, 0° and
            // 6°, and a single frame uses −12° only.
            Place((float)i / _frames);
            // Two post-draw waits between moving the camera and reading the texture.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // GetImage copies the rendered frame back from the GPU; names are zero-padded to four
            // digits (0000.png, 0001.png, ...) so they sort in order.
            _view.GetTexture().GetImage().SavePng($"{_shot}/{i:0000}.png");
        }
        // Quits after the last frame, so a capture run ends without user input.
        GetTree().Quit();
    }
}
