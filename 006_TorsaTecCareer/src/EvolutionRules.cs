/*
 * Holds evolution settings and the records for an evolution or a cancelled one. Jump gives each
 * stat's gain from the current species to the target, scaled by StatJump in thousandths, and both
 * records can carry that result.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// 進化まわりのルール。
/// </summary>
public sealed record EvolutionRules(
    int Unevolved = 5,
    int NeverEvolves = 5,
    int NeverEvolvesHints = 1,
    /// <summary>最終進化への Jump 量（千分率）。0 で実質無効化。</summary>
    int StatJump = 0)
{
    /// <summary>最終形 − 現状 の Jump（StatJump で丸める）。</summary>
    public StatBlock Jump(Species from, Species to)
    {
        // Reads stat indices 0 to 4, so both species need at least five stats.
        return new(scaled(0), scaled(1), scaled(2), scaled(3), scaled(4));

        // Drops are clamped to zero and the division truncates: 50 to 80 with StatJump 500 gives
        // 30*500/1000 = 15.
        int scaled(int i) => Math.Max(0, to.Stats[i] - from.Stats[i]) * StatJump / 1000;
    }
}

/// <summary>
/// 進化（または取り消されたもの）を明細に書く 1 行。
/// </summary>
public sealed record EvolutionRecord(
    int Turn,
    string From,
    string To,
    int Level,
    /// <summary>取り消された進化。</summary>
    bool Cancelled = false,
    string? Event = null,
    StatBlock? Jump = null,
    string? Item = null,
    bool Everstone = false);

/// <summary>進化した時の実況。</summary>
public sealed record EvolutionReport(
    string From,
    string FromName,
    string To,
    string ToName,
    int Level,
    string Why,
    StatBlock? Jump = null,
    string? Item = null);
