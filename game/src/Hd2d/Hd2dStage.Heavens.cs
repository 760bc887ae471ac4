using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage : Node3D
{
    // The climate's light, by the horizon the track stands against.
    private Grade Climate => Theme.Horizon switch
    {
        "peaks" => new Grade(new Vector3(.9f, .97f, 1.1f), new Vector3(1.02f, 1.01f, .97f), .97f),
        "snowfield" => new Grade(new Vector3(.88f, .95f, 1.12f), new Vector3(1, 1.01f, 1.03f), .9f),
        "dunes" => new Grade(new Vector3(1.02f, .94f, .86f), new Vector3(1.08f, 1.02f, .86f), 1.05f),
        "volcano" => new Grade(new Vector3(1.06f, .9f, .86f), new Vector3(1.08f, .98f, .86f), 1),
        "sea" => new Grade(new Vector3(.9f, 1, 1.06f), new Vector3(1.04f, 1.02f, .94f), 1.06f),
        _ => new Grade(new Vector3(.94f, .98f, 1.08f), new Vector3(1.06f, 1, .9f), 1),
    };

    // The hour's light, blended across the film's two hours when it sets them.
    private Grade HourGrade => _filmHour is (var f, var t, var w) ? GradeOf(f).Toward(GradeOf(t), w) : GradeOf(Theme.Time);

    private static Grade GradeOf(string time) => time switch
    {
        "dawn" => new Grade(new Vector3(1.02f, .96f, 1.04f), new Vector3(1.04f, .98f, .94f), 1),
        "dusk" => new Grade(new Vector3(1, .94f, 1.04f), new Vector3(1.06f, .96f, .88f), 1),
        "night" => new Grade(new Vector3(.9f, .95f, 1.1f), Vector3.One, NearestShare),
        "golden" => new Grade(new Vector3(.98f, .97f, 1), new Vector3(1.04f, 1, .94f), 1.02f),
        "storm" => new Grade(new Vector3(.92f, .96f, 1.06f), new Vector3(.98f, 1, 1.04f), .82f),
        "floodlit" => new Grade(new Vector3(.86f, .92f, 1.08f), new Vector3(1, 1, 1.03f), .88f),
        _ => new Grade(Vector3.One, Vector3.One, 1),
    };

    // The hour's sky look, with the film's blend through it.
    private SkyLook Hour => _filmHour is (var f, var t, var w) ? HourOf(f).Toward(HourOf(t), w) : HourOf(Theme.Time);

    private static SkyLook HourOf(string time) => time switch
    {
        "dawn" => Dawn,
        "dusk" => Dusk,
        "night" => Night,
        "haze" => Haze,
        "cloudy" => Cloudy,
        "golden" => Golden,
        "storm" => Storm,
        "floodlit" => Floodlit,
        _ => Day,
    };

    // ── The heavens ───────────────────────────────────────────────────────────

    public float SunHeading { get; set; }

    private void MakeHeavens()
    {
        _skyMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/hd2d_sky.gdshader") };
        _heavens = new MeshInstance3D
        {
            // Far, and larger than the view ever gets, so the camera swinging does not reveal the edge.
            Mesh = new QuadMesh { Size = new Vector2(5200, 2400) },
            MaterialOverride = _skyMat,
            Position = new Vector3(0, 0, -850f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _camera.AddChild(_heavens);   // a child of the camera: it turns with her and cannot drift away
        var r = Ranges;
        _skyMat.SetShaderParameter("m_shape", r.Select(x => x.Shape).ToArray());
        _skyMat.SetShaderParameter("m_look", r.Select(x => x.Look).ToArray());
        _skyMat.SetShaderParameter("m_col", r.Select(x => new Vector3(x.Colour.R, x.Colour.G, x.Colour.B)).ToArray());
        Heavens(WeatherMix.Only(Weather.Clear));
        HeavensFrame();
    }

    // The sky and the light it casts, weighted across the pieces the mix is made of. Light and ambient are set
    // together.
    private void Heavens(WeatherMix mix)
    {
        // Rebuilding the sky is skipped while the weather mix, theme and grading target are all
        // unchanged, so calling this every frame costs nothing until one of them moves.
        if (_heavensFor is (var m, var th, var b) && m == mix && th == Theme && b == _blurV) return;
        _heavensFor = (mix, Theme, _blurV);
        // Rain and snow pull the look toward overcast and sand toward dust; the overcast weight is
        // capped at 1 so a heavy mix cannot push past the overcast look itself.
        var l = Hour.Toward(Overcast, Mathf.Min(1, (mix.Rain + mix.Snow) * NearestShare)).Toward(Dust, mix.Sand * 0.8f);
        // Film light scales the hour's energies after the weather blend, so a film override
        // multiplies whatever the weather has already set.
        if (_filmLight is (var b2, var a2)) l = l with { LightEnergy = l.LightEnergy * b2, AmbientEnergy = l.AmbientEnergy * a2 };
        if (_filmTurn is { } ft)
            l = l with { Stars = l.Stars * ft.Stars, Cover = Mathf.Clamp(l.Cover * ft.Cover, 0, 1), SunSize = l.SunSize * ft.SunSize };
        // Sun in the mix thins the cloud cover and grows the sun disc; with a sun share of 1 the
        // disc is drawn a quarter larger.
        if (mix.Sun > 0)
            l = l with { Cover = l.Cover * (1 - StandZoom * mix.Sun), SunSize = l.SunSize * (1 + 0.25f * mix.Sun) };
        var m2 = _skyMat;
        m2.SetShaderParameter("zenith", l.Zenith);
        m2.SetShaderParameter("high", l.High);
        m2.SetShaderParameter("horizon", l.Horizon);
        m2.SetShaderParameter("cloud_lit", l.CloudLit);
        m2.SetShaderParameter("cloud_body", l.CloudBody);
        m2.SetShaderParameter("cloud_dark", l.CloudDark);
        m2.SetShaderParameter("sun_col", l.Sun);
        m2.SetShaderParameter("sun_size", l.SunSize);
        m2.SetShaderParameter("cover", l.Cover);
        // No stars or moon behind an overcast.
        m2.SetShaderParameter("stars", l.Stars * (1 - mix.Overcast));
        m2.SetShaderParameter("moon", l.Moon * (1 - mix.Overcast));
        // Fog keeps the hour's colour, between the horizon and the high sky.
        _env.FogLightColor = l.Horizon.Lerp(l.High, 0.55f);
        // Fog density is only forced while a film sets the hours; outside a film it keeps whatever
        // value it already had.
        if (_filmHour != null) _env.FogDensity = 0.7f * (_filmTurn is { } f ? f.Haze : 1);
        _env.BackgroundColor = l.Horizon;
        _env.AmbientLightColor = l.Ambient;
        _env.AmbientLightEnergy = l.AmbientEnergy;
        // Clear and sun shares light at full or above, while rain, snow and sand shares are
        // weighted by Closer, so the sun's energy follows the whole mix.
        _sun.LightEnergy = l.LightEnergy * (mix.Clear + 1.1f * mix.Sun + Closer * (mix.Rain + mix.Snow + mix.Sand));
        _sun.LightColor = l.Light * mix.Blend(Colors.White, new Color(0.8f, 0.86f, 1), new Color(1, 0.97f, 0.9f), new Color(1, 0.88f, 0.76f), new Color(0.88f, 0.93f, 1));
        DayTint = l.Tint;
        NoteLight();
        // The land colours are read back from the light just set, so they must come after the sun
        // and ambient are assigned.
        var lit = _sun.LightColor * _sun.LightEnergy;
        var amb = l.Ambient * l.AmbientEnergy;
        m2.SetShaderParameter("land_lit", Rgb(lit * 1.3f + amb * StandZoom));
        m2.SetShaderParameter("land_shade", Rgb(amb * MaxPullBack + lit * 0.25f));
        // Murk is capped at 0.7 so even the heaviest weather leaves the land visible.
        m2.SetShaderParameter("murk", Mathf.Min(0.7f, 0.55f * (mix.Rain + mix.Snow) + 0.5f * mix.Sand));
        // The grade is only pushed when a grading material exists; the skip check above also keys
        // on it, so adding it later forces a rebuild.
        if (_blurV != null)
        {
            var snow = mix.Rain + mix.Snow;
            // Climate, hour and weather grades multiply together; a full rain or snow share cools
            // the lift and cuts saturation by 15%.
            var tint = Climate.Times(HourGrade).Times(new Grade(
                Vector3.One.Lerp(new Vector3(0.95f, 0.98f, 1.05f), snow), Vector3.One.Lerp(new Vector3(1.04f, 1, 0.9f), mix.Sand), 1 - 0.15f * snow));
            if (_filmTurn is { } turn) tint = tint.Times(new Grade(turn.Lift, turn.Gain, turn.Sat));
            _blurV.SetShaderParameter("lift", tint.Lift);
            _blurV.SetShaderParameter("gain", tint.Gain);
            _blurV.SetShaderParameter("sat", tint.Sat);
        }
    }

    private static Vector3 Rgb(Color c) => new(c.R, c.G, c.B);

    // The sun follows the hour; the sky's horizon and drift are read from where the camera is, every frame.
    private void HeavensFrame()
    {
        _sun.RotationDegrees = new Vector3(_filmSunPitch ?? Hour.SunPitch, 35 + SunHeading, 0);
        // The sun's direction is read from its transform after the rotation is set, so the two
        // lines must stay in this order.
        _skyMat.SetShaderParameter("sun_dir", _sun.GlobalTransform.Basis.Z);
        var c = _camera.GlobalPosition;
        // The horizon elevation is the angle from the camera's height to the skyline at the far
        // clip distance, dropped slightly so the sky's horizon sits just below the land's edge.
        _skyMat.SetShaderParameter("horizon_el", Mathf.Atan2(_skyline - c.Y, _camera.Far) - 0.004f);
        _skyMat.SetShaderParameter("drift", c.X);
    }

    // The skyline the land reaches: the mean height of the course's main line, sampled along its length and
    // lifted a little.
    private void FindSkyline()
    {
        float sum = 0, top = float.MaxValue;
        const int n = 64;
        for (int i = 0; i < n; i++)
        {
            // Samples run from 0 to TotalX inclusive, since the divisor is n - 1; the sign flip
            // turns track Y into scene height.
            var h = -Geometry.MainY(Geometry.TotalX * i / (n - 1)) * U;
            sum += h;
            top = Mathf.Min(top, h);
        }
        // A sea has no land skyline: the horizon is set from the extreme sample instead of the mean.
        _skyline = Theme.Horizon == "sea" ? top - 0.8f : sum / n + RiseDown;
    }
}
