// Stand-in for the game server's problem reports: checked as the game's ReportLimits cut them,
// numbered in order and kept in memory.
using System.Collections.Concurrent;
using TorsaTec.Online;

namespace TorsaTec.Server;

public static class Reports
{
    static readonly ConcurrentDictionary<string, long> Filed = new();
    static long _number;
    static readonly string[] Kinds = ["bug", "idea", "other"];

    public static void Map(WebApplication app, Store store)
    {
        app.MapPost(Routes.Reports, async (HttpContext http) =>
        {
            if (await Reply.Body<ReportRequest>(http) is not { } report || string.IsNullOrEmpty(report.Id)) return Reply.Bad();
            if (!Kinds.Contains(report.Kind)) return Reply.Error(400, ErrorCodes.ReportKind, "Unknown report kind.");
            if (ReportLimits.CleanText(report.Text).Length == 0) return Reply.Error(400, ErrorCodes.ReportEmpty, "The report says nothing.");
            if (report.Shot is { } shot)
            {
                var bytes = new byte[shot.Length];
                if (!Convert.TryFromBase64String(shot, bytes, out int size)) return Reply.Error(400, ErrorCodes.ReportShotBad, "The screenshot could not be read.");
                if (size > 1048576) return Reply.Error(413, ErrorCodes.ReportShotTooBig, "The screenshot is too big.");
            }
            // The same id sent again (from the game's outbox) keeps its first number.
            return Reply.Json(new ReportReply(Filed.GetOrAdd(report.Id, _ => Interlocked.Increment(ref _number))));
        });
    }
}
