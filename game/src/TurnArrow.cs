using Godot;
namespace TorsaTec.Game;

/// <summary>A ring with its gap at the top, and a barb at the end for the way round it goes: above zero
/// one way, below zero the other, zero both.</summary>
public partial class TurnArrow : Control{
	int _handed;
	public int Handed { get=>_handed; set{_handed=value;QueueRedraw();} }
	public Color Ink=Colors.White;

	public TurnArrow(){MouseFilter=MouseFilterEnum.Ignore;SizeFlagsVertical=SizeFlags.ShrinkCenter;}

	public override void _Draw(){
		float radius=Mathf.Min(Size.X,Size.Y)/2-.5f;
		if(radius<3)return;
		var centre=Size/2;float line=Mathf.Max(1.5f,radius*.24f);float ring=radius-line/2-radius*.12f;
		// With both barbs the gap is wider, to make room for two heads.
		float gap=_handed==0?1.5f:1.25f;
		float from=-Mathf.Pi/2,turn=from+Mathf.Tau-gap/2;
		DrawArc(centre,ring,from+gap/2,turn,28,Ink,line,true);
		// A positive value puts the barb on the clockwise end of the ring, a negative value on the
		// other end, and zero draws both.
		if(_handed>=0)Head(centre,ring,turn,1,radius);
		if(_handed<=0)Head(centre,ring,from+gap/2,-1,radius);
	}
	void Head(Vector2 centre,float ring,float at,int way,float r){
		var dir=new Vector2(Mathf.Cos(at),Mathf.Sin(at));var pen=centre+dir*ring;
		var across=new Vector2(-Mathf.Sin(at),Mathf.Cos(at))*way;
		// The barb's size follows the outer radius, not the line width, so it stays readable on
		// small rings.
		float width=r*.62f,back=r*.42f;
		DrawColoredPolygon([pen+across*width,pen-across*width*.15f+dir*back,pen-across*width*.15f-dir*back],Ink);
	}
}
