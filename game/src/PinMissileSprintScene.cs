/*
 * Renders a two-part cutaway for the jolteon species. A close-up shows it on a pier under an
 * aurora, bristling needles, flashing white and loosing them. A side-scrolling stage then shows it
 * running a lakeside road, firing two needle volleys that knock back two pursuers, and sprinting
 * off. Bake must run before either paint method, because it fills every texture field those
 * methods draw. Needles are derived once per sprite frame from the sprite's edge, cached in
 * _needles, and shared by the close-up, the stage bristling and the volleys.
 */
namespace TorsaTec.Game;
using Godot;
public sealed class PinMissileSprintScene : CutawayScene{
 static readonly MoveSheet Electric=new("PRAS-Electric");
 /// <summary>
 /// Times are seconds on the scene clock t. Bristle, Bristled, Loose and Gone order the close-up,
 /// while Bristle2, Volley1, Volley2 and Sprint order the stage. Flight is how long a volley's
 /// quills are in the air.
 /// </summary>
 const float FullSeconds=3.4f,Bristle=.28f,Bristled=.62f,Loose=.76f,Gone=.86f,Bristle2=1.26f,Volley1=1.42f,Volley2=1.56f,Flight=.22f,Sprint=1.6f;
 /// <summary>
 /// _v1 is the close-up size in cells and _o2 the stage layout origin. The stage canvas is the cell
 /// size plus a 4-pixel margin each way.
 /// </summary>
 Color _fur,_pale;Vector2I _v1,_o2;int _width2,_height2;
 /// <summary>
 /// Keyed by the wrapped frame index. Each needle holds its root pixel, outward direction, root fur
 /// colour and full length.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<int,(Vector2I At,Vector2 Way,Color C,float Length)[]>_needles=new();
 ImageTexture _sky1,_hills1,_front1,_curtain1,_sky2,_hills2,_road2,_curtain2;
 (Vector2,int)[]_stars=System.Array.Empty<(Vector2,int)>();
 // night sky, stars and the aurora curtains
 static readonly Color[]Sky={SignatureArt.Rgb(6,10,28),SignatureArt.Rgb(12,22,50),SignatureArt.Rgb(18,40,64),SignatureArt.Rgb(28,64,76)};
 static readonly Color[]Aurora={SignatureArt.Rgb(120,70,180),SignatureArt.Rgb(60,150,160),SignatureArt.Rgb(70,220,150),SignatureArt.Rgb(170,255,196)};
 static readonly Color Hem=SignatureArt.Rgb(236,110,200),Star=SignatureArt.Rgb(220,230,255);
 static readonly Color Peak=SignatureArt.Rgb(20,28,50),PeakSnow=SignatureArt.Rgb(64,88,116),PeakLit=SignatureArt.Rgb(44,82,86),Ridge=SignatureArt.Rgb(12,18,34);
 // cabins on stilts, the water, the road and the pier
 static readonly Color Cabin=SignatureArt.Rgb(146,40,38),CabinDark=SignatureArt.Rgb(80,22,26),CabinRoof=SignatureArt.Rgb(92,98,116),Window=SignatureArt.Rgb(255,212,120),Stilt=SignatureArt.Rgb(40,34,36);
 static readonly Color Water=SignatureArt.Rgb(8,16,32),WaterLit=SignatureArt.Rgb(26,58,66),WaterGlint=SignatureArt.Rgb(90,190,150);
 static readonly Color Gravel=SignatureArt.Rgb(58,60,70),GravelLit=SignatureArt.Rgb(78,84,92),GravelDark=SignatureArt.Rgb(40,42,52),Rock=SignatureArt.Rgb(36,40,52),RockLit=SignatureArt.Rgb(62,98,90);
 static readonly Color Pole=SignatureArt.Rgb(178,46,44),Reflector=SignatureArt.Rgb(250,250,230),Plank=SignatureArt.Rgb(70,56,52),PlankLit=SignatureArt.Rgb(108,120,104),PlankDark=SignatureArt.Rgb(40,32,34);
 // the pursuers, and the racer's sparks and lightning
 static readonly Color Shape=SignatureArt.Rgb(40,46,68),Rim=SignatureArt.Rgb(120,236,170),Spark=SignatureArt.Rgb(255,250,200),Bolt=SignatureArt.Rgb(250,230,80);
 // the pursuers: where they start, the lane they run in, and when they fall back
 static readonly (float X,int Lane,float FellIn)[]Rivals={(136,117,1.64f),(196,114,1.78f)};
 const int RoadPeriod=96;
 /// <summary>
 /// First frame indices in the Electric sheet. Ball+0..8 is the burst, capped by Min(8,…), and
 /// Zap+0..6 are sparks, chosen with %7.
 /// </summary>
 const int Ball=0,Zap=9;
 /// <summary>
 /// Layout rows below the stage origin. Shore is the horizon, RivalLane and Lane are the runners'
 /// ground rows, and Foot, 12 rows under Lane, is where reflections flip.
 /// </summary>
 const int Shore=84,RoadBack=110,RivalLane=116,Lane=122;
 const int Foot=Lane+12;
 /// <summary>
 /// Run is the camera pan in pixels per second. HillRate and SkyRate multiply that pan for
 /// parallax.
 /// </summary>
 const float Run=240f,HillRate=.06f,SkyRate=.02f;
 protected override bool Load()
 {
  // Rejecting the scene here keeps every later method from touching a null Electric sheet or the
  // wrong sprite.
  if(Species!="jolteon"||Electric.Sheet is null)return false;
  _fur=Sprite.Lightest;
  _pale=SignatureArt.Mix(_fur,Godot.Colors.White,.6f);
  return true;
 }
 /// <summary>
 /// Shakes only in the Loose..Gone window. x swings ±2 on alternating 30-per-second steps and y
 /// adds 1 on every third step, both passed through Jolt; otherwise the view stays at (1,1).
 /// </summary>
 public override Godot.Vector2I CloseView(float t)=>t>=Loose&&t<Gone?new(1+CutawayScene.Jolt((SignatureArt.Step(t,30)%2==0)?2:-2),1+CutawayScene.Jolt((SignatureArt.Step(t,30)%3==0)?1:0)):new(1,1);
 public override int CloseTexel=>7;
 /// <summary>
 /// Cue times are tied to the timing constants, so moving a constant moves its sound with it.
 /// </summary>
 public override CutawayCue[]Cues=>new[]{CutawayCue.Sound(SkyRate,"DUN_Moonlight",.35f),
  CutawayCue.Sound(Bristle,"DUN_Charge",.55f),CutawayCue.Sound(.46f,"DUN_Spark",.45f),CutawayCue.Cry(.58f,.85f),
  CutawayCue.Sound(.74f,"DUN_Throw_Spike",.8f),CutawayCue.Sound(Loose,"DUN_Discharge",.55f),CutawayCue.Sound(.84f,"DUN_Volt_Tackle",.45f),
  CutawayCue.Sound(1.09f,"DUN_Tailwind",.4f),CutawayCue.Sound(Bristle2,"DUN_Charge",.45f),
  CutawayCue.Sound(Volley1,"DUN_Throw_Spike",.7f),CutawayCue.Sound(Volley1+.22f,"DUN_Thunder_Shock",.5f),
  CutawayCue.Sound(Volley2,"DUN_Throw_Spike",.7f),CutawayCue.Sound(Volley2+.22f,"DUN_Thunder_Shock",.5f),
  CutawayCue.Sound(1.2f+.44f,"DUN_Speed_Up",.6f),CutawayCue.Sound(1.2f+.61f,"DUN_Stat_Up",.5f),
  CutawayCue.Sound(Sprint+1.33f,"DUN_Volt_Tackle",.5f)};
 public override Color NameEdge=>SignatureArt.Rgb(120,96,10);
 (Vector2I At,Vector2 Way,Color C,float Length)[]Needles(int frame)
 {
  // Wrapping keeps the cache key and the Edge lookup inside Sprite.Count, even for negative or
  // overflowing frames.
  frame=Mathf.PosMod(frame,Sprite.Count);
  if(_needles.TryGetValue(frame,out var made))return made;
  // needles sprout from the upper, back-facing edge of each frame, rooted on lit fur
  var outline=new System.Collections.Generic.List<(Vector2I At,Vector2 Way,Color C,float Length)>();
  var size=Sprite.Size;
  foreach(var (at,away) in Sprite.Edge(frame))
  {
   // Skips edge pixels in the bottom 32% of the frame, those whose outward normal leans right
   // (X>.5) or down (Y>.6), and a hash-chosen share. This leaves needles on the upper back.
   if(at.Y>size.Y*.68f||away.X>.5f||away.Y>.6f||SpeedFx.Hash(at.X*5,at.Y*3)>.5f)continue;
   for(int step=1;step<=2;step++)
   {
    // Steps one, then two, pixels inward against the normal. The first pixel with brightness V≥0.3
    // roots the needle and gives its colour; if neither qualifies, that edge pixel gets no needle.
    var test=at-(Vector2I)(away*step).Round();
    if(Sprite.ColorAt(frame,test.X,test.Y)is not{} lit||lit.V<.3f)continue;
    // Direction is tilted by (hash−0.5)·0.6 radians and the length is 3 plus 5 times a hash, so
    // the quills look uneven.
    outline.Add((at,away.Rotated((SpeedFx.Hash(at.X,at.Y*7)-.5f)*.6f),lit,3+5*SpeedFx.Hash(at.X*11,at.Y)));
    break;
   }
  }
  // Empty results are cached too, so frames with no qualifying edge are not rescanned.
  return _needles[frame]=outline.ToArray();
 }
 /// Needles grow straight out of the skin, each tipped with a spark.
 void DrawNeedles(PixelPen pen,int frame,Vector2 at,float grow,float t)
 {
  // grow scales every needle's length, so 0.5 draws half-length quills and 0 or less draws none.
  if(grow<=0)return;
  foreach(var needle in Needles(frame))
  {
   var root=at+(Vector2)needle.At+new Vector2(.5f,.5f);
   var tip=root+needle.Way*(grow*needle.Length);
   pen.Line(root.Floor(),tip.Floor(),needle.C);
   pen.Dot(tip.Floor(),SpeedFx.Hash(needle.At.X+SignatureArt.Step(t,20),needle.At.Y)<.3f?Colors.White:_pale);
  }
 }
 /// One of its thrown quills: flies pale on a fur trail.
 void Pin(PixelPen pen,Vector2 at,Vector2 way,float trail,float fade=1)
 {
  // at is the tip and the trail runs back along −way; lengths are pixels when way is a unit
  // vector. A faded fur line runs from trail back to 3 px, a 2-wide pale shaft covers the last 4
  // px, and a white core the last 2.
  var base0=at-way*trail;
  pen.Line(base0.Floor(),(at-way*3).Floor(),_fur with{A=.7f*fade});
  pen.Line((at-way*4).Floor(),at.Floor(),_pale with{A=fade},2);
  pen.Line((at-way*2).Floor(),at.Floor(),Colors.White with{A=fade});
 }
 public override void Bake(Vector2I cells)
 {
  // Stage dimensions are stored in fields because PaintStage rebuilds positions from the same
  // origin and size.
  _v1=CloseCells(cells);_o2=LayoutAt(cells);_width2=cells.X+4;_height2=cells.Y+4;
  BakeClose();BakeStage();
 }
 static ImageTexture Curtain(int width,int height,int seed)
 {
  var bake=new SignatureArt.Bake(width,height);
  // A 4×4 ordered-dither threshold table, indexed by the low two bits of y and x.
  var bayer=new[]{0,8,2,10,12,4,14,6,3,11,1,9,15,7,13,5};
  for(int x=0;x<width;x++)
  {
   // Each column gets a fold strength from two sines plus hash noise. The fold sets how tall that
   // column reaches, from 55% to 100% of the texture.
   float fold=.45f+.3f*Mathf.Sin(x*.23f+seed)+.25f*Mathf.Sin(x*.071f+seed*2)+.2f*(SpeedFx.Hash(x/2,seed)-.5f);
   float extent=height*(.55f+.45f*Mathf.Clamp(fold,0,1));
   for(int y=0;y<height;y++)
   {
    // up is 0 at the bottom row, which is the hem, and 1 at the column's top.
    float up=(height-1-y)/extent;
    if(up>1)continue;
    // Density is fold times a falloff that stays full in the lowest 12% and then thins as
    // (1−up)^1.4. Scaled to 16, it is compared with the dither threshold, so curtains fade upward
    // into scattered pixels.
    if(Mathf.Clamp(fold,.1f,1f)*((up<.12f)?1:Mathf.Pow(1-up,1.4f))*16<=bayer[(y&3)*4+(x&3)])continue;
    // Colour runs from Aurora[3] at the hem to Aurora[0] from up≈0.77 upward. At up=0.5,
    // along=1.05, giving band 1 mixed 5% toward Aurora[2].
    float along=Mathf.Clamp(1-up*1.3f,0,1)*(Aurora.Length-1);int band=System.Math.Min(Aurora.Length-2,(int)along);
    var light=SignatureArt.Mix(Aurora[band],Aurora[band+1],along-band);
    // Within the lowest 5%, columns grouped by six are sometimes painted with the pink Hem.
    if(up<.05f&&SpeedFx.Hash(x/6,seed+3)<.35f)light=Hem;
    bake.Put(x,y,light);
   }
  }
  return bake.Texture();
 }
 static void DrawAurora(CanvasItem c,ImageTexture curtain,int width,float hem,float scroll,float t,float swell,float alpha,int column)
 {
  int height=curtain.GetHeight(),span=curtain.GetWidth();
  // Draws the curtain in vertical strips column pixels wide. Each strip's bottom sits at hem plus
  // a lift made of sines of x and t scaled by swell, so the curtain ripples.
  for(int x=0;x<width;x+=column)
  {
   float lift=swell*(Mathf.Sin(x*.018f+t*1.3f)+.5f*Mathf.Sin(x*.05f-t*2.1f))+.2f*swell*Mathf.Sin(x*.11f+t*3.7f);
   // The source x is wrapped within span−column so every strip stays inside the texture however
   // far scroll runs.
   c.DrawTextureRectRegion(curtain,new(x,Mathf.Round(hem-height+lift),column,height),new(Mathf.PosMod(x+scroll,span-column),0,column,height),Colors.White with{A=alpha},false,true);
  }
 }
 void BakeClose()
 {
  // horizon is 56% and landward, the top of the pier, is 80% of the close-up height.
  int width=_v1.X+4,height=_v1.Y+2,horizon=(int)(height*.56f),landward=(int)(height*.8f);
  // the close-up is a backdrop of its own, with its own, lower horizon
  var sky=new SignatureArt.Bake(width,height);
  sky.Gradient(0,horizon,Sky);
  var rng=new System.Random(4);
  // The fixed seed makes each bake place the same stars, one per 60 sky pixels, kept 8 rows above
  // the horizon; one in five is white.
  for(int i=0;i<width*horizon/60;i++)sky.Put(rng.Next(width),rng.Next(horizon-8),rng.Next(5)==0?Colors.White:Star);
  _sky1=sky.Texture();
  var hills=new SignatureArt.Bake(width,height);
  for(int x=0;x<width;x++)
  {
   float Height(float sx)=>horizon-12-9*Mathf.Sin(sx*.045f+.6f)-5*Mathf.Sin(sx*.13f)-3*Mathf.Sin(sx*.3f);
   float peak=Height(x);
   // Peaks range about 29 rows above to 5 below the horizon; the top two rows of each column are
   // lit.
   for(int y=(int)peak;y<horizon;y++)hills.Put(x,y,(y-peak<2)?PeakLit:SpeedFx.Hash(x,y/2)<.1f?PeakSnow:Peak);
   for(int y=horizon;y<height;y++)
    hills.Put(x,y,SpeedFx.Hash(x/4,y)<.05f?WaterLit:y-horizon<peak-horizon+26&&SpeedFx.Hash(x/2,y)<.5f?SignatureArt.Mix(Water,Peak,.6f):Water);
  }
  _hills1=hills.Texture();
  // the pier in front: planks, a post, and a rope running off the right edge
  var bridge=new SignatureArt.Bake(width,height);
  for(int y=landward;y<height;y++)for(int x=0;x<width;x++)
  {
   int depth=y-landward;
   // By depth below landward: row 0 is a lit edge, rows 1–3 are planks with a seam every 23 px,
   // rows 4–5 are dark, and below that are 4-px posts every 22 px over dim water.
   bridge.Put(x,y,depth==0?PlankLit:depth<4?((x+depth*5)%23==0?PlankDark:Plank):depth<6?PlankDark:x%22<4?Plank:SignatureArt.Mix(Water,PlankDark,.3f));
  }
  int pierX=(int)(width*.82f);
  bridge.Oval(pierX-4,landward-8,pierX+4,landward+1,PlankDark);
  bridge.Oval(pierX-3,landward-8,pierX+1,landward-2,Stilt);
  bridge.Oval(pierX-5,landward-10,pierX+5,landward-7,PlankDark);
  bridge.Line([new(pierX+4,landward-5),new(pierX+14,landward-1),new(width+2,landward+2)],SignatureArt.Rgb(150,132,100));
  _front1=bridge.Texture();
  // The curtain is 80 px wider than the view, giving DrawAurora room to scroll.
  _curtain1=Curtain(width+80,(int)(height*.42f),3);
 }
 void BakeStage()
 {
  var o=_o2;int width=_width2,height=_height2;
  // Y maps a layout row to a canvas row. R maps it to a row of the road strip, whose top is layout
  // row 104.
  int Y(float ly)=>(int)(o.Y+ly);
  int R(float ly)=>(int)(ly-104);
  const float span=564.00006f;
  // the sprint's backdrop: sky and stars, peaks down to the shore, water below
  var sky=new SignatureArt.Bake(width,height);sky.Gradient(0,Y(Shore),Sky);
  var rng=new System.Random(9);
  // One star per 70 sky pixels. rng is shared with the cabin loop below, so the star count, which
  // depends on width, shifts the cabin placement.
  _stars=new (Vector2,int)[width*Y(Shore)/70];
  for(int i=0;i<_stars.Length;i++)_stars[i]=(new(rng.Next(width),rng.Next(Y(Shore)-10)),rng.Next(9)==0?2:1);
  foreach(var (at,glint) in _stars)for(int k=0;k<glint;k++)sky.Put((int)at.X+k,(int)at.Y,glint==2?Colors.White:Star);
  _sky2=sky.Texture();
  _curtain2=Curtain(width+120,46,7);
  // wide enough for the whole pan at the hills' parallax rate
  var hills=new SignatureArt.Bake(width+(int)(span*HillRate)+8,height);
  for(int x=0;x<hills.Width;x++)
  {
   float Height(float sx)=>Y(Shore)-34-14*Mathf.Sin(sx*.016f+2f)-8*Mathf.Sin(sx*.047f)-4*Mathf.Sin(sx*.13f+1f);
   float peak=Height(x);
   for(int y=(int)peak;y<Y(Shore);y++)
   {
    float depth=y-peak;
    // The last 10 rows above the shore are ridge. Snow chance is .12+.4/(1+.3·depth), about 0.52
    // just under the lit crest and 0.22 at depth 10.
    hills.Put(x,y,y>Y(Shore)-10?Ridge:depth<2?PeakLit:SpeedFx.Hash(x/2+(int)(depth/3),y/3)<.12f+.4f/(1+depth*.3f)?PeakSnow:Peak);
   }
   for(int y=Y(Shore);y<height;y++)
    hills.Put(x,y,SpeedFx.Hash(x/5,y)<.04f?WaterLit:y-Y(Shore)<(Y(Shore)-peak)*.5f&&SpeedFx.Hash(x/3,y)<.7f?SignatureArt.Mix(Water,Peak,.7f):Water);
  }
  // cabins on stilts along the shore, their lit windows doubled in the water
  for(int x=14+rng.Next(30);x<hills.Width;x+=30+rng.Next(60))
  {
   int wide=8+rng.Next(5),tall=5+rng.Next(3),sill=Y(Shore)+1;
   for(int y=sill-tall;y<sill;y++)for(int i=0;i<wide;i++)hills.Put(x+i,y,i%3==0?CabinDark:Cabin);
   hills.Polygon([new(x-1,sill-tall),new(x+wide/2f,sill-tall-4),new(x+wide+1,sill-tall)],CabinRoof);
   hills.Put(x+2,sill-tall+2,Window);hills.Put(x+3,sill-tall+2,Window);hills.Put(x+wide-3,sill-tall+2,Window);
   for(int i=0;i<wide;i+=3){hills.Put(x+i,sill,Stilt);hills.Put(x+i,sill+1,Stilt);}
   // Window reflections take every second row to 21 below the sill, thinning by 0.03 per row.
   for(int y=sill+2;y<System.Math.Min(height,sill+22);y+=2)
    if(SpeedFx.Hash(x,y)<.7f-.03f*(y-sill))
    {hills.Put(x+2+y/2%2,y,Window);hills.Put(x+wide-3,y+1,SignatureArt.Mix(Window,Water,.5f));}
  }
  _hills2=hills.Texture();
  // the road repeats every RoadPeriod pixels, so one strip covers the screen at any pan
  int length=RoadPeriod*((RoadPeriod+width)/RoadPeriod+1);
  var road=new SignatureArt.Bake(length,height-Y(104));
  for(int x=0;x<length;x++)
  {
   // Patterns are keyed on u rather than x, so the strip repeats exactly every period.
   int u=x%RoadPeriod;
   for(int y=R(109);y<R(Foot);y++)
    road.Put(x,y,y<R(111)?GravelDark
     :y<R(124)?(SpeedFx.Hash(u,y)<.18f?GravelLit:SpeedFx.Hash(u*3,y)<.15f?GravelDark:Gravel)
     :y==R(124)?GravelLit
     :SpeedFx.Hash(u/4,(y-R(124))/3)<.5f?y%3==0?RockLit:Rock:SignatureArt.Mix(Rock,Ridge,.5f));
   // Two poles per period, at u=6 and u=54, striped two rows red and two reflector.
   if(u%48==6)for(int y=R(104);y<R(111);y++)road.Put(x,y,(y-R(104))%4<2?Pole:Reflector);
  }
  _road2=road.Texture();
 }
 /// <summary>
 /// Holds 0.65 before Bristle, rises by 0.35 times an ease over Bristle..Bristled, and after Loose
 /// drops by up to 0.3 over 0.3 s.
 /// </summary>
 static float Surge(float t)=>t<Bristle?.65f:t<Loose?.65f+.35f*(float)SignatureArt.EaseOut((t-Bristle)/(Bristled-Bristle)):1-.3f*(float)SignatureArt.EaseOut((t-Loose)/.3f);
 public override void PaintClose(CanvasItem c,float t)
 {
  int width=_v1.X+4,height=_v1.Y+2,horizon=(int)(height*.56f),landward=(int)(height*.8f);
  var pen=Pen(c);
  float surge=Surge(t);
  // before the needling the aurora loses its mind: it peaks at exactly the moment the screen goes white
  float frenzy=1+1.5f*System.Math.Max(0,surge-.65f);
  c.DrawTexture(_sky1,Vector2.Zero);
  DrawAurora(c,_curtain1,width,height*.4f,t*6,t*frenzy,3+3*surge,surge,2);
  c.DrawTexture(_hills1,Vector2.Zero);
  // the curtains again, mirrored in the water below the horizon
  c.DrawSetTransform(new(0,2*horizon),0,new(1,-1));
  DrawAurora(c,_curtain1,width,height*.4f,t*6,t*frenzy,3+3*surge,.3f*surge,4);
  c.DrawSetTransform(Vector2.Zero,0,Vector2.One);
  // the racer stands on the pier, bristling as the charge builds
  int racer=SignatureArt.Step(t,24);
  var feet=Sprite.Bounds(racer);
  // midfoot places the feet at 40% width on the pier. mid offsets the draw origin so the sprite's
  // bounds are centred on midfoot.
  var midfoot=new Vector2(Mathf.Round(width*.4f),landward+1-feet.Size.Y/2f).Floor();var mid=(midfoot-feet.GetCenter()).Floor();
  // shiver toggles a 0/1 pixel jitter 30 times a second while bristling, reaching full strength
  // once bristling passes 0.5.
  float bristling=t<Loose?(float)SignatureArt.EaseOut((t-Bristle)/(Bristled-Bristle)):0,shiver=t>=Bristle&&t<Loose?SignatureArt.Step(t,30)%2*System.Math.Min(1,bristling*2):0;
  c.DrawTexture(_front1,Vector2.Zero);
  if(t<Gone)
  {
   var at=mid+new Vector2(shiver,0);
   if(bristling>0)pen.Oval(midfoot+new Vector2(0,2),new(feet.Size.X*.6f,feet.Size.Y*.54f),_fur with{A=.12f*bristling});
   DrawNeedles(pen,racer,at,bristling,t);
   Sprite.Draw(c,racer,at,Colors.White);
   // as the quills loose, a white flash of its shape fades out
   if(t>=Loose)Sprite.Draw(c,racer,at,Colors.White with{A=1-(t-Loose)/(Gone-Loose)},true);
   // sparks arc between needle tips while it bristles
   if(bristling>.4f&&t<Loose)
   {var needles=Needles(racer);
    // Each of three bolts joins a needle tip to one 1–4 needles further round, wrapping. At least
    // two needles are needed.
    for(int volts=0;volts<3&&needles.Length>1;volts++)
    {int from=(int)(SpeedFx.Hash(SignatureArt.Step(t,15),volts)*needles.Length);int to=(from+1+(int)(SpeedFx.Hash(volts,SignatureArt.Step(t,15))*4))%needles.Length;
     // Tips use the same Length·bristling scaling as DrawNeedles, so bolts meet the drawn needle
     // ends.
     var a=at+(Vector2)needles[from].At+needles[from].Way*needles[from].Length*bristling;var b=at+(Vector2)needles[to].At+needles[to].Way*needles[to].Length*bristling;
     var bolt=SignatureArt.Bolt(a,b,2,3,SignatureArt.Step(t,30)+volts);
     for(int i=1;i<bolt.Length;i++)pen.Line(bolt[i-1],bolt[i],i%2==0?Spark:_pale);
     if(volts==0)Electric.Draw(c,Zap+(SignatureArt.Step(t,15)+volts)%7,b.Floor());}
   }
  }
  else
  {
   // after the flash, sparks streak off the right edge and a last burst fades on the pier
   float flight=(t-Gone)/.2f;
   if(flight<1)
   {
    var from=new Vector2(midfoot.X,landward);
    for(int volt=0;volt<3;volt++)
    {
     var spark=new Vector2(from.X+flight*60,midfoot.Y-6+volt*6);
     var edge=new Vector2(width+4,midfoot.Y-4+volt*5);
     pen.Line(spark,edge,(volt==1?Colors.White:_fur)with{A=1-flight});
    }
    // Ball frames advance 0..8 as flight goes from 0 to 1.
    Electric.Draw(c,Ball+System.Math.Min(8,(int)(flight*9f)),from+new Vector2(0,-6));
   }
  }
  if(t>=Loose)
  {
   // its own needles lifting off and flying the way they pointed
   float expel=t-Loose;
   foreach(var needle in Needles(racer))
   {
    // Distance grows as length+140e+500e². At e=0.1 that is the needle's length plus 19 px.
    float rise=needle.Length+140*expel+500*expel*expel;
    var tip=mid+(Vector2)needle.At+needle.Way*rise;
    // Needles leaving the view, or going more than 10 px above the top, are skipped rather than
    // drawn.
    if(tip.X>=-10&&tip.X<=width+10&&tip.Y>=-10)Pin(pen,tip,needle.Way,System.Math.Min(rise,10+30f*expel));
   }
  }
 }
 /// <summary>
 /// Pans steadily at Run after StageFrom, and accelerates quadratically once ExitFrom passes.
 /// </summary>
 static float Pan(float t)=>Run*(t-StageFrom)+120*System.Math.Max(0,t-ExitFrom)*System.Math.Max(0,t-ExitFrom);
 static float RacerX(float t)
 {
  // Eases in from −30 to 62 over 0.3 s, bobs ±3 px, gains 150 px over the 0.38 s after Sprint,
  // then drifts 8 px/s.
  float x=Mathf.Lerp(-30,62,SignatureArt.EaseOut((t-StageFrom)/.3f))+3*Mathf.Sin(t*5)+150*SignatureArt.EaseOut((t-Sprint)/.38f)+8*System.Math.Max(0,t-Sprint-.4f);
  float exit=System.Math.Max(0,t-ExitFrom);
  return x+320*exit+1500*exit*exit;
 }
 static float RivalX(int i,float t)
 {
  var (x,_,fellIn)=Rivals[i];
  float back=System.Math.Max(0,t-fellIn);
  // Rival 0 falls back at 1.64 = Volley1+Flight and rival 1 at 1.78 = Volley2+Flight, the moment
  // each volley lands. Half a second later a rival is 80+60 = 140 px back.
  return x+2*Mathf.Sin(t*6+i*2)-160*back-Run*back*back;
 }
 public override void PaintStage(CanvasItem c,float t)
 {
  var o=_o2;
  int Y(float ly)=>(int)(o.Y+ly);
  var pen=Pen(c);
  int width=_width2,height=_height2;
  // the curtains swell as the second charge builds
  float pan=Pan(t);
  // glow is 0.7 before Bristle2, rises along a half-sine to 1.0 at 0.45 s after it, and returns to
  // 0.7 at 0.9 s.
  float glow=t<Bristle2?.7f:.7f+.3f*Mathf.Clamp(Mathf.Sin(Mathf.Pi*(t-Bristle2)/.9f),0,1);
  c.DrawTexture(_sky2,Vector2.Zero);
  DrawAurora(c,_curtain2,width,o.Y+46,pan*SkyRate+t*5,t*1.4f,4,glow,2);
  c.DrawTexture(_hills2,new(-Mathf.Round(pan*HillRate),0));
  // the same sky mirrored in the water
  c.DrawSetTransform(new(0,Y(46)+Y(150)),0,new(1,-1));
  DrawAurora(c,_curtain2,width,o.Y+46,pan*SkyRate+t*5,t*1.4f,4,.35f*glow,4);
  c.DrawSetTransform(Vector2.Zero,0,Vector2.One);
  // the racer, galloping along the road
  int racer=SignatureArt.Step(t,24);
  var feet=Sprite.Bounds(racer);
  float racerX=RacerX(t);
  float gallop=Mathf.Abs(Mathf.Sin(t*24))*2;
  var midfoot=new Vector2(o.X+racerX,Y(Lane)-feet.Size.Y/2f-gallop).Floor();var mid=(midfoot-feet.GetCenter()).Floor();
  int shadow=Y(Foot);
  // Everything until the reset is mirrored about the Foot row as water reflections.
  c.DrawSetTransform(new(0,2*shadow),0,new(1,-1));
  for(int the=0;the<Rivals.Length;the++)
  {
   var at=new Vector2(o.X+RivalX(the,t),Y(Rivals[the].Lane)-15);
   var on=at.Floor();
   // The rival index is passed as Chaser's shape, so rival 0 is four-legged and rival 1 round.
   if(on.X>-40)Chaser(pen,on,the,SignatureArt.Step(t+the*.1f,12)%2,SignatureArt.Mix(Shape,Water,.3f));
  }
  // the racer's reflection, in wobbling strips
  for(int y=(int)feet.Position.Y;y<(int)feet.End.Y;y+=2)
  {
   int shift=Mathf.RoundToInt(Mathf.Sin(y*.6f+t*9)*1.2f);
   // Drawing two rows at a time, each with its own sine shift, makes the reflection wobble.
   Sprite.Draw(c,racer,mid+new Vector2(shift,0),SignatureArt.Rgb(90,RoadBack,130) with{A=.7f},false,y,y+2);
  }
  c.DrawSetTransform(Vector2.Zero,0,Vector2.One);
  for(int wave=0;wave<10;wave++)
  {
   int y=shadow+6+wave*5+wave*wave/3;if(y>=height)break;
   // ripples drift against the pan
   float x=Mathf.PosMod(SpeedFx.Hash(wave,1)*width-pan*.9f,width+60)-30;
   pen.Line(new(x,y),new(x+10+wave*3,y),WaterLit);
  }
  int deck=Y(104);
  // Because the strip repeats every 96 px, taking the pan modulo 96 scrolls it seamlessly.
  c.DrawTextureRectRegion(_road2,new(0,deck,width,_road2.GetHeight()),new(Mathf.PosMod(Mathf.Round(pan),96),0,width,_road2.GetHeight()));
  // Drawn from the last rival to the first, so rival 0 ends on top.
  for(int the=Rivals.Length-1;the>=0;the--)
  {
   var (_,lane,fellIn)=Rivals[the];
   float since=t-fellIn;
   // For 0.3 s after falling back, a rival hops up to 10 px along a half-sine.
   var at=new Vector2(o.X+RivalX(the,t),Y(lane)-15-(since>0&&since<.3f?10*Mathf.Sin(Mathf.Pi*since/.3f):0));
   var on=at.Floor();
   if(on.X<-40)continue;
   int shape=SignatureArt.Step(t+the*.1f,12)%2;
   // Rim offset up, half-rim offset right, then the body drawn last, which leaves a lit outline.
   Chaser(pen,on+new Vector2(0,-1),the,shape,Rim);Chaser(pen,on+new Vector2(1,0),the,shape,SignatureArt.Mix(Rim,Shape,.5f));Chaser(pen,on,the,shape,Shape);
   if(since>0&&since<.35f)
   {
    Electric.Draw(c,Zap+SignatureArt.Step(since,20)%7,on+new Vector2(-6,-8));
    Electric.Draw(c,Zap+(SignatureArt.Step(since,20)+3)%7,on+new Vector2(8,0),48,true);
    for(int volt=-1;volt<=1;volt++){var away=Vector2.FromAngle(-Mathf.Pi/2+volt*.6f);pen.Line(on+new Vector2(2,-16)+away*3,on+new Vector2(2,-16)+away*7,Spark);}
   }
  }
  // the needles out for the volleys, and a lightning trail for the sprint
  float shine=t<Volley1?(float)SignatureArt.EaseOut((t-Bristle2)/.14f):t<Volley2+.04f?.5f+.5f*(float)SignatureArt.EaseOut((t-Volley1-.04f)/.08f):System.Math.Max(0,1-(t-Volley2-.04f)/.1f);
  const float Preen=.2f;
  // Eases in over Preen after Sprint and eases out from 0.5 s after it over 0.4 s.
  float burst=(float)SignatureArt.EaseOut((t-Sprint)/Preen)*(1-(float)SignatureArt.EaseIn((t-Sprint-.5f)/.4f));
  if(t>=Sprint)
  {
   var behind=midfoot+new Vector2(-feet.Size.X*.4f,0);
   // a lightning trail streams out behind
   float wire=30+120*burst;
    var trail=SignatureArt.Bolt(behind,behind-new Vector2(wire,-4),4,6,SignatureArt.Step(t,20));
    for(int s=1;s<trail.Length;s++)pen.Line(trail[s-1],trail[s],s%3==0?Colors.White:Bolt);
   // and afterimages trail behind her
   for(int coil=3;coil>=1;coil--)
    Sprite.Draw(c,racer,mid-new Vector2(coil*(6+10*burst),0),_fur with{A=(4-coil)/10f*(.4f+burst)},true);
  }
  Vector2 from=midfoot+new Vector2(0,2),shot=new(feet.Size.X*.56f,feet.Size.Y*.5f);
  if(shine>0)pen.Oval(from,shot,_fur with{A=.1f*shine});
  DrawNeedles(pen,racer,mid,shine,t);
  // The tilt grows with burst and pivots at the feet.
  Sprite.DrawTurned(c,racer,mid,Colors.White,.1f*burst,midfoot);
  // while fully bristled, a spark crackles at a needle tip
  if(shine>.5f&&SignatureArt.Step(t,15)%2==0)
  {
   var needles=Needles(racer);
   if(needles.Length>0){var quilled=needles[SignatureArt.Step(t,15)%needles.Length];Electric.Draw(c,Zap+SignatureArt.Step(t,15)%7,(mid+(Vector2)quilled.At+quilled.Way*quilled.Length).Floor());}
  }
  // each volley arcs from where the racer stood to a runner, and sparks where it lands
  foreach(var (at,the) in new[]{(Volley1,0),(Volley2,1)})
  {
   if(t<at)continue;
   // Uses the frame and racer position at the volley's time, not the current ones, so quills leave
   // from where it stood.
   var needles=Needles(SignatureArt.Step(at,24));
   var source=new Vector2(o.X+RacerX(at),Y(Lane)-feet.Size.Y/2f)-feet.GetCenter();
   // aim where the runner will be when the quills land
   var dest=new Vector2(o.X+RivalX(the,at+Flight),Y(Rivals[the].Lane)-14);
   // A stride of length/14 thins a large needle set to about 14–27 quills; below 28 needles every
   // one flies.
   for(int i=0;i<needles.Length;i+=System.Math.Max(1,needles.Length/14))
   {
    // Each quill launches 2 ms after the previous one.
    float flown=(t-at-i*.002f)/Flight;
    if(flown<0)continue;if(flown>1.15f)continue;
    var (offset,way,_,div)=needles[i];
    var start=source+(Vector2)offset+way*div;
    var end=dest+new Vector2((SpeedFx.Hash(i,the)-.5f)*30,(SpeedFx.Hash(the,i)-.5f)*12);
    // Each quill flies a quadratic Bézier arc whose apex is raised 40 px plus up to 20 by hash.
    // heading is the curve's derivative, so the quill points along its path.
    var apex=(start+end)/2+new Vector2(0,-40-20*SpeedFx.Hash(i,9));
    float hit=System.Math.Min(1,flown);
    var tip=(1-hit)*(1-hit)*start+2*(1-hit)*hit*apex+hit*hit*end;
    var heading=(2*(1-hit)*(apex-start)+2*hit*(end-apex)).Normalized();
    // For flown between 1 and 1.15, about 33 ms, a spark shows at the landing point instead; after
    // that nothing is drawn.
    if(flown<=1)Pin(pen,tip,heading,8);
    else Electric.Draw(c,Zap+i%7,end.Floor());
   }
  }
 }
 // a pursuer's silhouette: a four-legged runner, or a round one; step swaps the legs
 static void Chaser(PixelPen pen,Vector2 mid,int shape,int step,Color c)
 {
  // Offsets are scaled by 1.35 around mid and snapped to pixels.
  Vector2 P(float x,float y)=>(mid+new Vector2(x,y)*1.35f).Floor();
  if(shape==0)
  {
   pen.Oval(mid,new Vector2(11,5)*1.35f,c);
   pen.Line(P(8,-2),P(13,-11),c,4);
   pen.Oval(P(15,-12),new Vector2(4,3)*1.35f,c);
   pen.Polygon([P(13,-14),P(12,-20),P(16,-15)],c);
   pen.Line(P(-10,-2),P(-17,-8),c,3);
   foreach(var (x,leg) in new[]{(-8f,0),(-4f,1),(6f,1),(9f,0)})
   {
    // Legs 0 and 1 swap forward and back when step changes, giving a two-frame gait.
    bool forward=(leg+step)%2==0;
    pen.Line(P(x,3),P(x+(forward?4:-3),12),c,3);
   }
   return;
  }
  pen.Disc(mid,10.8f,c);
  pen.Polygon([P(-4,-6),P(-2,-15),P(1,-7)],c);
  pen.Polygon([P(-8,0),P(-15,-4),P(-8,4)],c);
  pen.Line(P(-3,6),P(step==0?-6:0,12),c,4);
  pen.Line(P(3,6),P(step==0?5:1,12),c,4);
 }
 /// <summary>
 /// Flashes for 0.05 s at Loose with Bright(.3f) and 0.03 s at Sprint with Bright(.12f); otherwise
 /// there is no flash.
 /// </summary>
 public override float Flash(float t)=>t>=Loose&&t<Loose+.05f?Bright(.3f):t>=Sprint&&t<Sprint+.03f?Bright(.12f):0;
}
