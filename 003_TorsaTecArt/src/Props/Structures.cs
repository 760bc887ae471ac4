using System; using System.Collections.Generic; using System.Linq; using System.Numerics; using TorsaTec.Art.Geometry;
namespace TorsaTec.Art.Props;

/// <summary>
/// The rest of the world's built things: the Chateau's furniture, its petrified statues and
/// lost columns, the race track's rails and its little tram, the Mine's minecart and the
/// conveyor beside it.
/// </summary>
public static class Furnishings
{
    static readonly Vector3 X = Vector3.UnitX, Y=Vector3.UnitY, Z=Vector3.UnitZ;
    public static List<Vector3> Table(ArtMesh m, Vector3 at, float len, Rng rng)
    {
        var wood = m.Surf("chateau_wood");
        Shapes.Box(wood, at + Y*0.7f, X,Y,Z, len/2, 0.05f, 0.55f, 0.5f);
        Shapes.Box(m.Surf("paint"), at+Y*0.76f, X,Y,Z, len/2-0.1f, 0.02f, 0.59f, 0.6f);
        foreach (int k in new[] { -1, 1 }) foreach (int s in new[] { -1, 1 })
            Shapes.Beam(wood, at+new Vector3(k*(len/2-0.15f),0,s*0.43f), at+new Vector3(k*(len/2-0.15f),0.65f,s*0.43f), 0.1f,0.1f,0.4f,Z,null,0.04f);
        // chairs facing in
        int chairs = Math.Max(2, (int)(len/1.1f));
        for (int i=0;i<chairs;i++)
        { float cx = at.X - len/2 + len*(i+0.5f)/chairs;
          foreach (int side in new[] { -1, 1 })
          { var c = new Vector3(cx, at.Y, at.Z + side*0.97f);
            Shapes.Box(wood, c+Y*0.45f, X,Y,Z, 0.22f, 0.04f, 0.22f, 0.5f);
            Shapes.Box(wood, c+Y*0.9f+Z*(side*0.2f), X,Y,Z, 0.22f,0.45f,0.04f,0.45f);
            foreach (int k in new[] { -1, 1 }) foreach (int e in new[] { -1, 1 })
                Shapes.Beam(wood, c+new Vector3(k*0.17f,0,e*0.17f), c+new Vector3(k*0.17f,0.42f,e*0.17f), 0.05f,0.05f,0.4f,Z,null,0.04f); }
        }
        // a branched brass candelabra every 2.5 units of table, three candles each.
        // Candle tops are what the caller lights — they stay in its coordinates, so the
        // flames sit right wherever it asked.
        var tops = new List<Vector3>();
        // At least one candelabra. The count is len/2.5 truncated, so a 6-long table gets 2,
        // centred at its quarter points.
        int seats = Math.Max(1, (int)(len/2.5f));
        for (int i=0;i<seats;i++)
        { var c = new Vector3(at.X-len/2+len*(i+0.5f)/seats, at.Y+0.75f+0.03f, at.Z);
          var brass = m.Surf("gold");
          Shapes.Tube(brass, new Vector3[]{c, c+Y*0.42f}, new float[]{0.09f,0.04f},6, _=>0.6f);
          foreach (float off in new[] { -0.22f, 0f, 0.22f })
          { Vector3 tip = c + Y*(off==0?0.5f:0.42f) + X*off;
            Shapes.Beam(brass, c+Y*0.36f, tip, 0.04f,0.04f,0.6f,Z,null,0.04f);
            Shapes.Tube(m.Surf("wax"), new Vector3[]{tip, tip+Y*0.16f}, new float[]{0.035f,0.035f},5, _=>0.6f);
            // The flame sits 0.06 above the 0.16-tall candle tip; these points are returned in the
            // caller's coordinates for its lights.
            Vector3 top = tip + Y*0.22f; tops.Add(top); Crystals.Cluster(m.Surf("candle"), rng, top, 1, 0.12f); } }
        return tops;
    }

    /// <summary>A petrified statue on a plinth.</summary>
    public static void Statue(Surface s, Vector3 at, float size = 1.8f)
    {
        // All statue proportions scale linearly from the default 1.8 height, so size 3.6 doubles
        // every dimension.
        float k = size/1.8f;
        Shapes.Box(s, at+Y*(0.25f*k), X,Y,Z, 0.42f*k, 0.25f*k, 0.42f*k, 0.45f);
        Shapes.Box(s, at+Y*(0.56f*k), X,Y,Z, 0.34f*k, 0.06f*k, 0.34f*k, 0.6f);
        var body = at+Y*(0.95f*k);
        Shapes.Icosphere(s, body, 0.3f*k, 0.55f, sub:1, squash:1.2f);
        var head = body+Y*(0.50f*k);
        Shapes.Icosphere(s, head, 0.22f*k, 0.6f);
        foreach (int side in new[] { -1, 1 })
        { Shapes.Beam(s, head+new Vector3(side*0.1f,0.12f,0)*k, head+new Vector3(side*0.2f,0.42f,-0.02f)*k, 0.07f*k,0.05f*k,0.62f,null,null,0.04f);
          Shapes.Beam(s, body+new Vector3(side*0.26f,0.12f,0.04f)*k, body+new Vector3(-side*0.05f,-0.02f,0.28f)*k, 0.1f*k,0.09f*k,0.5f,null,null,0.04f); }
    }

    /// <summary>One fluted column — whole, with its capital, or snapped off, the stump and
    /// sometimes the fallen drum left where it stood.</summary>
    public static void Column(Surface s, Vector3 foot, float r, float h, bool broken, Rng rng)
    {
        Shapes.Box(s, foot+Y*0.15f, X,Y,Z, r*1.35f,0.15f,r*1.35f, 0.5f);
        Shapes.Tube(s, new Vector3[]{foot+Y*0.3f, foot+Y*0.42f}, new float[]{r*1.18f,r*1.1f},10, _=>0.58f);
        // A broken column stands 30–70% of h; a whole one stops 0.45 short of h to leave room for
        // the 0.25 capital and its 0.08-thick abacus.
        float top = broken ? h*rng.Uniform(0.3,0.7) : h-0.45f;
        const int n=10; var a=new Vector3[n]; var t=new Vector3[n];
        for (int i=0;i<n;i++)
        { float ang=i*6.2831853f/n; var o=new Vector3(MathF.Cos(ang),0,MathF.Sin(ang));
          // On a broken shaft each top vertex gets its own height offset, which gives the jagged
          // break; the shaft also narrows to 92% of r at the top.
          a[i]=foot+Y*0.42f+o*r; t[i]=foot+Y*(top+(broken?rng.Uniform(-0.35,0.25):0))+o*r*0.92f; }
        for (int i=0;i<n;i++)
        { int k=(i+1)%n;
          // Alternating shade on the ten faces gives the fluted look; normals point straight out
          // from the column axis, ignoring height.
          Shapes.Facet(s, new[]{a[i],t[i],t[k],a[k]}, i%2==0?0.56f:0.44f, p=>Shapes.Norm(new Vector3(p.X-foot.X,0,p.Z-foot.Z))); }  // fluting
        if (broken)
        { var mid=foot+Y*top;
          for (int i=0;i<n;i++) Shapes.Facet(s, new[]{t[(i+1)%n],t[i],mid}, 0.62f, k:0.55f);     // jagged sheared top
          // About 70% of broken columns get a fallen drum beside them.
          if (rng.Next()<0.7)
          { // the fallen drum alongside
            float ang=rng.Uniform(0,Math.PI*2); var o=new Vector3(MathF.Cos(ang),0,MathF.Sin(ang));
            var mid2 = foot+o*(r*2.6f)+Y*(r*0.85f);
            // The drum lies on its side across the outward direction, resting on the ground at its
            // own radius, 2.6 r out from the foot.
            Shapes.Tube(s, new[]{mid2-Across(o)*(r*0.7f), mid2+Across(o)*(r*0.7f)}, new float[]{r*0.88f,r*0.88f},n, _=>0.5f);
          } }
        else
        { // whole capital
          Shapes.Tube(s, new[]{foot+Y*top, foot+Y*(top+0.25f)}, new float[]{r*0.95f, r*1.25f},n, _=>0.6f);
          Shapes.Box(s, foot+Y*(top+0.33f), X,Y,Z, r*1.4f,0.08f, r*1.4f, 0.66f);
        }
    }
    /// <summary>
    /// Turns a horizontal direction 90° about Y.
    /// </summary>
    static Vector3 Across(Vector3 d) => new(-d.Z,0,d.X);

    /// <summary>The race track's maintenance rails: wooden ties and two steel rails, set on
    /// the higher of the ground under either rail.</summary>
    public static void Rails(ArtMesh m, float x0, float x1, float z, Func<float,float,float> ground, float gauge=1f)
    {
        // Rails sit on the higher of the two ground samples under the rails, so on a side slope
        // neither rail is buried; the lower one floats instead.
        float Level(float x) => MathF.Max(ground(x, z-gauge/2), ground(x, z+gauge/2));
        var wood = m.Surf("wood"); var metal=m.Surf("metal");
        for (float x=x0+0.3f;x<x1;x+=0.6f)
            Shapes.Box(wood, new Vector3(x, Level(x)+0.04f, z), X,Y,Z, 0.1f, 0.06f, gauge/2+0.25f, 0.42f);
        // Rails are laid in 1-unit segments so they follow the ground; the last segment is clipped
        // to x1, and the 0.01 margin keeps a sliver segment from being made when x1 - x0 is a
        // whole number.
        for (float x=x0;x<x1-0.01f;x+=1)
        { var xb=MathF.Min(x+1,x1);
          foreach (float side in new[] { -gauge/2, gauge/2 })
              Shapes.Beam(metal, new Vector3(x, Level(x)+0.13f, z+side), new Vector3(xb, Level(xb)+0.13f, z+side), 0.06f,0.06f,0.65f,Y);
        }
    }

    /// <summary>The little tram — trimmed car body, blue side windows, painted roof, end walls
    /// and wheels. Oriented along +X at its position.</summary>
    public static void Tram(ArtMesh m, Vector3 at, float len = 4.2f)
    {
        var cream = m.Surf("trim_orange");
        Shapes.Box(cream, at+Y*0.75f, X,Y,Z, len/2,0.45f,0.75f, 0.55f);
        Shapes.Box(m.Surf("glass_blue"), at+Y*1.45f, X,Y,Z, len/2-0.05f, 0.25f,0.77f, 0.6f);
        Shapes.Box(cream, at+Y*1.75f, X,Y,Z, len/2,0.05f,0.76f, 0.6f);
        Shapes.Box(m.Surf("paint"), at+Y*1.92f, X,Y,Z, len/2+0.05f, 0.12f, 0.8f, 0.65f);
        foreach (int k in new[] { -1, 1 })
            Shapes.Box(cream, at+Y*1.05f+X*(k*(len/2+0.06f)), X,Y,Z, 0.06f,0.75f,0.6f, 0.5f);  // end walls
        var door = m.Surf("door");
        foreach (float dx in new[] { -len/2+0.6f, len/2-0.6f })
            foreach (int side in new[] { -1, 1 })
                Shapes.Tube(door, new Vector3[]{at+new Vector3(dx,0.22f,side*0.5f-0.06f), at+new Vector3(dx,0.22f,side*0.5f+0.06f)}, new float[]{0.22f,0.22f},8, _=>0.2f);
    }

    /// <summary>The minecart for the spare coal: dark steel bin heaped with coal, on four
    /// wheels.</summary>
    public static void MineCart(ArtMesh m, Vector3 at, Rng rng)
    {
        var box = m.Surf("metal");
        var rim = at+Y*0.3f; var top = at+Y*0.85f;
        // the bin flares toward the top, which is left open for the heap
        for (int i=0;i<4;i++)
        { int j=(i+1)%4;
          Shapes.Facet(box, new[]{Lw(rim,0.55f,0.4f,i),Lw(rim,0.55f,0.4f,j),Lw(top,0.7f,0.52f,j),Lw(top,0.7f,0.52f,i)}, i==0?0.55f:0.45f, k:0.55f); }
        // The corner order is reversed here so the bottom faces the other way from the walls.
        Shapes.Facet(box, new[]{Lw(rim,0.55f,0.4f,3),Lw(rim,0.55f,0.4f,2),Lw(rim,0.55f,0.4f,1),Lw(rim,0.55f,0.4f,0)}, 0.2f, k:0.55f);  // closed bottom
        for (int i=0;i<6;i++) { var s=m.Surf("coal"); Rocks.Rock(s, rng.Int(0,1<<30), rng.Uniform(0.18,0.28), squash:0.7f, at:top+new Vector3(rng.Uniform(-0.4,0.4),-0.08f,rng.Uniform(-0.3,0.3)), sink:0.12f); }
        foreach (int side in new[] { -1, 1 })
            foreach (int end in new[] { -1, 1 })
                Shapes.Tube(m.Surf("door"), new Vector3[]{at+new Vector3(side*0.35f,0.15f,end*0.5f-0.04f), at+new Vector3(side*0.35f,0.15f,end*0.5f+0.04f)}, new float[]{0.15f,0.15f},8, _=>0.25f);
    }
    /// <summary>
    /// Corners 0..3 run (-x,+z), (+x,+z), (+x,-z), (-x,-z), in order around the rectangle, so
    /// consecutive indices share an edge.
    /// </summary>
    internal static Vector3 Lw(Vector3 c, float hx, float hz, int i) => c + new Vector3(i==1||i==2?hx:-hx,0,i<2?hz:-hz);

    /// <summary>A conveyor belt between two points, on iron legs down either side, with coal
    /// strewn along it.</summary>
    public static void Conveyor(ArtMesh m, Vector3 a, Vector3 b, Func<float,float,float> ground, Rng rng)
    {
        // side is the cross product of Z and the belt direction. It is zero, and Normalize gives
        // NaN, when a and b differ only in Z, so a and b should differ in X or Y.
        var dir = Vector3.Normalize(b-a); var side = Vector3.Normalize(Vector3.Cross(Z,dir));
        float len = Vector3.Distance(a,b)/2; var mid=(a+b)/2;
        Shapes.Box(m.Surf("belt"), mid-side*0.05f, dir,side,Z, len,0.05f,0.45f,0.55f);
        foreach (int s in new[] { -1, 1 }) Shapes.Box(m.Surf("metal"), mid-side*0.08f+Z*(s*0.5f), dir,side,Z, len,0.12f,0.05f, 0.5f);
        // legs: iron uprights down either side, from the ground up to the belt
        for (float t=0.1f;t<1f;t+=2f/(2*len))
        { var p=Vector3.Lerp(a,b,t);
          foreach (int s in new[] { -1, 1 })
              Shapes.Beam(m.Surf("metal"), new Vector3(p.X, ground(p.X,p.Z+s*0.45f)-0.05f, p.Z+s*0.45f), p-Y*0.15f+Z*(s*0.45f), 0.08f,0.08f,0.45f,Z,null,0.04f); }
        // on it: coal scattered along the belt
        for (float t=0.05f;t<0.95f;t+=0.11f)
        { var s=m.Surf("coal"); Rocks.Rock(s, rng.Int(0,1<<30), rng.Uniform(0.12,0.2), squash:0.7f, at:Vector3.Lerp(a,b,t)+Z*rng.Uniform(-0.2,0.2)+Y*0.06f, sink:0.12f); }
    }
}

/// <summary>Post-and-rail fences along the pastures: weathered posts at jittered intervals
/// with two rails set on their outer side, an iron chain-link line for the outer perimeter,
/// and trimmed hedges. All follow the ground.</summary>
public static class Fences
{
    static readonly Vector3 Y=Vector3.UnitY;
    public static void Run(Surface wood, float x0, float x1, float z, Func<float,float> ground, Rng rng, float h=1.05f, float bay=1.2f)
    {
        // At least one bay, so a run shorter than half a bay still gets two posts; bay spacing
        // stretches to fit the span exactly, e.g. 5.0 units at bay 1.2 gives 4 bays of 1.25.
        int bays = Math.Max(1, (int)MathF.Round((x1-x0)/bay));
        var t = new Vector3[bays+1];
        for (int i=0;i<=bays;i++)
        { float x = x0 + (x1-x0)*i/bays + (i>0&&i<bays? (float)rng.Normal(0,0.04):0);
          t[i] = new Vector3(x, ground(x), z + (float)rng.Normal(0,0.02));
          var lean = new Vector3((float)rng.Normal(0,0.025),0,(float)rng.Normal(0,0.025));
          Shapes.Beam(wood, t[i]-Y*0.2f, t[i]+(Y+lean)*h, 0.15f,0.15f,0.45f, Vector3.UnitZ,rng,0.04f);         // post
          Shapes.Box(wood, t[i]+(Y+lean)*(h+0.03f), Vector3.UnitX,Y,Vector3.UnitZ, 0.1f,0.035f,0.1f, 0.72f);  // weathered cap
        }
        // Despite its name, this is only the Z offset that puts both rails 0.09 in front of the
        // posts, toward +Z.
        var cream = Vector3.UnitZ*0.09f;   // the rails, laid along the outer side
        for (int i=0;i<bays;i++) foreach (float fr in new[]{0.38f,0.76f})
            Shapes.Beam(wood, t[i]+Y*(h*fr)+cream, t[i+1]+Y*(h*fr)+cream, 0.06f,0.12f,0.55f, Y,rng,0.05f,0);
    }

    /// <summary>An iron chain-link line between posts — the rail track's perimeter.</summary>
    public static void Chain(Surface metal, float x0, float x1, float z, Func<float,float> ground, Rng rng, float h=1.3f)
    {
        int bays = Math.Max(1, (int)MathF.Round((x1-x0)/1.6f));
        var t = new Vector3[bays+1];
        for (int i=0;i<=bays;i++)
        { float x = x0+(x1-x0)*i/bays; t[i]=new Vector3(x,ground(x),z);
          Shapes.Beam(metal, t[i]-Y*0.2f, t[i]+Y*h, 0.08f,0.08f,0.5f, Vector3.UnitZ); }
        for (int i=0;i<bays;i++)
        { Shapes.Beam(metal, t[i]+Y*h, t[i+1]+Y*h, 0.07f,0.07f,0.6f, Y);                       // top rail
          foreach (float fr in new[]{0.25f,0.5f,0.75f}) Shapes.Beam(metal, t[i]+Y*(h*fr), t[i+1]+Y*(h*fr), 0.025f,0.025f,0.4f,Y); } // mesh
    }

    /// <summary>A trimmed hedge — domed clumps along a line, built with the berry-bush
    /// builder; <paramref name="miss"/> is the share of clumps left out, for a gappy hedgerow.</summary>
    public static void Hedge(Surface leaves, float x0, float x1, float z, Func<float,float> ground, Rng rng, float r=0.5f, float miss=0f)
    {
        // Clumps are 1.25 r apart and stay inside the span with a 0.8 r start and 0.5 r end
        // margin; no clump is made if the span is shorter than 1.3 r.
        for (float x=x0+r*0.8f; x<=x1-r*0.5f; x+=r*1.25f)
        { if (miss > 0 && rng.Uniform(0,1) < miss) continue;
          float rr = r*(float)rng.Uniform(0.9,1.12);
          // Sunk 0.1 below ground so uneven ground leaves no gap under the clumps.
          Bushes.Berry(leaves, rng, new Vector3(x+(float)rng.Normal(0,0.05), ground(x)-0.1f, z+(float)rng.Normal(0,0.06)), rr, 16, false); }
    }
}
