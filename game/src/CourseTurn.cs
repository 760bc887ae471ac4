using TorsaTec.Sim;
namespace TorsaTec.Game;

/// <summary>One turn on a course: its kind, the segment it is at, the sections it spans and its side.</summary>
public sealed record CourseTurn(TurnKind Kind,int Segment,int Span,int Side);
