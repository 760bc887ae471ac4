// Stand-in for OS.AddLogger and OS.RemoveLogger (engine 4.5 and later), which GodotSharp 4.4.1
// lacks. It keeps the registered loggers in a list; the 4.4 engine hands them nothing.
namespace Godot;

public static class OSLoggers
{
    private static readonly List<Logger> Loggers = new();

    extension(OS)
    {
        /// <summary>Registers a logger to be handed the engine's messages and errors.</summary>
        public static void AddLogger(Logger logger)
        {
            lock (Loggers) Loggers.Add(logger);
        }

        /// <summary>Unregisters a logger added with AddLogger.</summary>
        public static void RemoveLogger(Logger logger)
        {
            lock (Loggers) Loggers.Remove(logger);
        }
    }
}
