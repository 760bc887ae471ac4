using System.Runtime.CompilerServices;

namespace TorsaTec.Tests.Game;

/// <summary>
/// The game's assembly installs its GameText-backed career words as it loads (GameCareerWords), and
/// GameText reads its tables through Godot's file API, which needs the running engine. The engine
/// doesn't run here, so once the game has loaded the tests go back to Career's own English words.
/// </summary>
static class EngineFree
{
    [ModuleInitializer]
    internal static void KeepCareerWords()
    {
        RuntimeHelpers.RunModuleConstructor(typeof(TorsaTec.Game.GameCareerWords).Module.ModuleHandle);
        TorsaTec.Career.CareerText.Words = TorsaTec.Career.CareerText.English;
    }
}
