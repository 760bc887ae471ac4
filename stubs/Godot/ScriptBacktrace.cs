// Stand-in for Godot's ScriptBacktrace (engine 4.5 and later), which GodotSharp 4.4.1 lacks: the
// script call stack handed to Logger._LogError. Here it holds nothing; the 4.4 engine never makes one.
namespace Godot;

public partial class ScriptBacktrace : RefCounted
{
}
