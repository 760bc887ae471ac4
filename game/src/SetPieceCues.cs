using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Game
{
    /// <summary>
    /// Short battle cues queued for playback. Near-silent cues are skipped,
    /// volumes are capped at full, and only the newest few are kept.
    /// </summary>
    public static class SetPieceCues
    {
        private const int Most = 6;
        private static readonly List<(string Key, float Volume)> Waiting = new List<(string Key, float Volume)>();

        public static void Call(string key, float volume)
        {
            // Cues at or below 0.02 are ignored, including zero and negative volumes.
            if (volume <= 0.02f) return;
            // Dropping index 0 before adding keeps at most six cues, discarding the oldest, so a
            // burst of seven calls leaves cues two through seven.
            if (Waiting.Count >= Most) Waiting.RemoveAt(0);
            Waiting.Add((key, Math.Min(1f, volume)));
        }

        public static List<(string Key, float Volume)> Take()
        {
            // Copies before clearing, so the caller's list stays intact while new cues queue.
            var down = new List<(string Key, float Volume)>(Waiting);
            Waiting.Clear();
            return down;
        }

        public static void Clear() => Waiting.Clear();
    }
}
