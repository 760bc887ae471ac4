/*
 * Draws a thumbnail of a course: CourseTurns.Shape samples the course into points at a fixed
 * spacing, and FitTo turns, scales and centres them to fill the control. The points are drawn as a
 * shadowed, outlined line coloured by segment, with kerb and fork marks, a start arrow and a
 * finish flag. Fit resamples only when the course changes and refits only when the size changes.
 */
using System;
using Godot;
using TorsaTec.Sim;
namespace TorsaTec.Game;

public partial class CourseThumb : Control{
	public Course? Course { get => _course; set{_course=value;_fitFor=default;QueueRedraw();} }
	Course? _course;static readonly Color KerbRed=new("e0414f");
	public float Width=3,Pad=6;public Color Edge=new("1b2433");
	public bool Shadow=true;
	(float,float)[]_metres=[];int[]_sections=[];
	/// <summary>
	/// _at holds the fitted points and _fitFor the size they were fitted for; default means no fit
	/// yet.
	/// </summary>
	Vector2[]_at=[];Vector2 _fitFor;
	public CourseThumb(){MouseFilter=MouseFilterEnum.Ignore;Resized+=()=>QueueRedraw();}

	const float Step=4;
	Course? _shapeOf;
	void Fit(){
		if(_course is null)return;
		// Resampling clears _fitFor, so a new course is refitted even if the size is unchanged.
		if(_shapeOf!=_course){_shapeOf=_course;_metres=CourseTurns.Shape(_course,Step,out _sections);_fitFor=default;}
		if(_fitFor==Size)return;
		_fitFor=Size;
		var m=new Vector2[_metres.Length];
		for(int i=0;i<m.Length;i++)m[i]=new(_metres[i].Item1,_metres[i].Item2);
		// The pad includes Width so the thick line stays inside the control.
		_at=FitTo(m,Size,Pad+Width);
	}

	/// <summary>The rotation that fills the size best, tried in 120 steps round the circle, leaving out
	/// those where the line from start to finish would point left; the points come back turned, scaled
	/// and centred in it.</summary>
	public static Vector2[]FitTo(Vector2[]at,Vector2 size,float pad){
		float best=-1,turn=0;
		var head=at[^1]-at[0];
		for(int k=0;k<120;k++){
			float a=k*Mathf.Tau/120;
			// When start and finish are within 1 of each other, as on a loop, no angle is skipped.
			if(head.Length()>1&&head.Rotated(a).X<0)continue;
			var (lo,hi)=Bounds(at,a);var span=hi-lo;
			// Max(span,1) stops a straight shape from dividing by zero.
			float zoom=Mathf.Min((size.X-2*pad)/Mathf.Max(span.X,1),(size.Y-2*pad)/Mathf.Max(span.Y,1));
			// A later angle wins only if it zooms more than 0.1% better, so near ties keep the
			// earlier angle.
			if(zoom>best*1.001f){turn=a;best=zoom;}
		}
		var(min,max)=Bounds(at,turn);
		// Size 100x50, scaled span 80x30 and scaled min (-10,5) give ctr (20,5), which moves the
		// min corner to (10,10).
		var ctr=(size-(max-min)*best)/2-min*best;
		var o=new Vector2[at.Length];
		for(int i=0;i<at.Length;i++)o[i]=at[i].Rotated(turn)*best+ctr;
		return o;
	}

	static(Vector2 Min,Vector2 Max)Bounds(Vector2[]at,float turn){
		var lo=new Vector2(float.MaxValue,float.MaxValue);var hi=-lo;
		foreach(var metre in at){var p=metre.Rotated(turn);lo=lo.Min(p);hi=hi.Max(p);}
		return(lo,hi);
	}

	public override void _Draw(){
		if(_course is null||Size.X<8||Size.Y<8)return;
		Fit();
		var at=_at;var course=_course;float w=Width;
		if(Shadow)DrawPolyline(Shifted(at,new(0,w*.6f)),new Color(0,0,0,.25f),w*2+2,true);
		DrawPolyline(at,Edge,w*2+2,true);
		int i=0;
		// p runs one past the end so the last run is drawn; each run also takes the next run's
		// first point, so the pieces join.
		for(int p=1;p<=at.Length;p++){
			if(p<at.Length&&_sections[p]==_sections[i])continue;
			var section=course.Segments[_sections[i]];
			int last=Math.Min(p,at.Length-1);
			var colour=CourseMap.KindColor(section);
			var sub=at[i..(last+1)];
			if(sub.Length>=2)DrawPolyline(sub,colour,w*2-1,true);
			// With Step 4, points 6 to 11 fall in the second 24-unit stretch and get the darker
			// dash.
			if(section.Kind==SegmentKind.Fly)
				for(int j=i;j<last;j++)if(((int)(j*Step/24))%2==1)DrawLine(at[j],at[j+1],colour.Darkened(.3f),w*2-1,true);
			i=p;
		}
		float acc=0,dash=Mathf.Max(1,w*.55f);
		// Only inner points are used, because the direction needs both neighbours; acc switches
		// kerb colour every three dash lengths.
		for(int p=1;p<at.Length-1;p++){
			var section=course.Segments[_sections[p]];
			var d=(at[p+1]-at[p-1]).Normalized();var n=new Vector2(d.Y,-d.X);
			acc+=at[p].DistanceTo(at[p-1]);
			if(section.Bend!=0&&CourseTurns.Flat(section))
				DrawLine(at[p]+n*Math.Sign(section.Bend)*(w+dash),at[p+1]+n*Math.Sign(section.Bend)*(w+dash),(int)(acc/(dash*3))%2==0?KerbRed:Colors.White,dash*1.3f,true);
			if(section.Fork is not null)
				DrawLine(at[p]-n*(section.Bend<0?-1:1)*(w+dash),at[p+1]-n*(section.Bend<0?-1:1)*(w+dash),section.Fork.Kind==SegmentKind.Fly?Colors.White:new("b794f4"),dash,true);
		}
		Start(at);
		Flag(at[^1]);
	}
	static Vector2[]Shifted(Vector2[]p,Vector2 by){var o=new Vector2[p.Length];for(int i=0;i<p.Length;i++)o[i]=p[i]+by;return o;}
	void Start(Vector2[]p){
		// With Width 3 and points 2 apart, the arrow sits 5 points ahead, but never fewer than 2
		// points and never past the end.
		int ahead=Math.Min(p.Length-1,Math.Max(2,(int)(Width*3.5f/Mathf.Max(.5f,p[0].DistanceTo(p[1])))));
		var d=(p[1]-p[0]).Normalized();var n=new Vector2(d.Y,-d.X);
		DrawLine(p[0]-n*(Width+1),p[0]+n*(Width+1),Edge,3,true);
		DrawLine(p[0]-n*Width,p[0]+n*Width,Colors.White,1.6f,true);
		var pen=p[ahead];var d2=(p[Math.Min(p.Length-1,ahead+1)]-p[ahead-1]).Normalized();var n2=new Vector2(d2.Y,-d2.X);
		float fg=Mathf.Max(3,Width*1.4f);
		var tri=new[]{pen+d2*fg*.8f,pen-d2*fg*.6f+n2*fg*.75f,pen-d2*fg*.6f-n2*fg*.75f};
		DrawColoredPolygon([tri[0]+d2,tri[1]+(tri[1]-pen).Normalized(),tri[2]+(tri[2]-pen).Normalized()],Edge);
		DrawColoredPolygon(tri,Colors.White);
	}
	/// <summary>A chequered flag on a short mast, standing on the end point.</summary>
	void Flag(Vector2 end){
		float u=Mathf.Max(1.5f,Width*.7f);
		// This keeps the flag top at least half a unit below the top edge.
		end.Y=Mathf.Max(end.Y,u*9);
		DrawRect(new(end+new Vector2(-u*.5f,-u*8),new(u,u*8)),Edge);
		DrawRect(new(end+new Vector2(u*.5f,-u*8.5f),new(u*4.5f,u*3.5f)),Edge);
		for(int r=0;r<3;r++)for(int c=0;c<4;c++)
			DrawRect(new(end+new Vector2(u*(.75f+c),u*(-8.25f+r)),new(u,u)),(c+r)%2==0?Colors.White:Edge);
	}
}
