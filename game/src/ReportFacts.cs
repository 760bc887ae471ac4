using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Online;
using static TorsaTec.Online.ReportLimits;

namespace TorsaTec.Game;

// The facts a report carries: the game version, the platform, the screen, a screenshot, and
// the log (this run's, and the runs before it that closed unexpectedly).
public static class ReportFacts
{
   // The newest part of this run's log kept when earlier runs' logs go beside it.
   private const int ThisRunBeside = 12288;

   /// <summary>The release's version and the commit it was built from (GameBuild), or
   /// "dev build" when there is no commit.</summary>
   public static string Version
   {
      get
      {
         // A null commit marks a dev build. With a version the result reads like "1.4 · build
         // abc123"; with an empty version, just the build part.
         string where = GameBuild.Commit is { } commit ? "build " + commit : "dev build";
         return GameBuild.Version.Length > 0 ? GameBuild.Version + " · " + where : where;
      }
   }

   /// <summary>"Browser" in a build run in one, otherwise the operating system's name and
   /// version, then the video adapter when it has a name.</summary>
   public static string Platform
   {
      get
      {
         // In a browser the OS name is replaced by "Browser". Trim drops the trailing space when
         // the version alias is empty.
         string system = GameSettings.InBrowser
            ? "Browser"
            : (OS.GetName() + " " + OS.GetVersionAlias()).Trim();
         string card = RenderingServer.GetVideoAdapterName();
         // An empty adapter name leaves the separator out, so the text never ends in " · ".
         return card.Length > 0 ? system + " · " + card : system;
      }
   }

   /// <summary>"1280 × 720, full screen" — the main window's size and whether it's full
   /// screen, a window, or a browser.</summary>
   public static string Screen
   {
      get
      {
         var size = DisplayServer.WindowGetSize();
         var mode = DisplayServer.WindowGetMode();
         // Both full-screen modes read as "full screen". Maximized, minimized and plain windows
         // all read as "window".
         string state = GameSettings.InBrowser ? "browser"
            : mode is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen
               ? "full screen" : "window";
         return $"{size.X} × {size.Y}, {state}";
      }
   }

   /// <summary>
   /// What the screen shows once the frame is drawn, and that picture as a JPEG ready to
   /// send: no wider than 1280 pixels, the quality stepped down until it fits 1 MiB. No
   /// JPEG when none of the qualities fits; nothing at all when the picture is empty.
   /// </summary>
   public static async Task<(Image shot, byte[] jpeg)> Capture(Node from)
   {
      // Waiting for the post-draw signal means the viewport texture holds this finished frame, not
      // an earlier one.
      await from.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
      var picture = from.GetViewport().GetTexture().GetImage();
      if (picture is null || picture.IsEmpty()) return (null, null);
      // RGB8 drops alpha, which JPEG can't store anyway.
      picture.Convert(Image.Format.Rgb8);
      // The new height keeps the aspect ratio with integer math: 1920 × 1080 becomes 1280 × 720
      // (1080 × 1280 / 1920).
      if (picture.GetWidth() > 1280)
         picture.Resize(1280,
                        picture.GetHeight() * 1280 / picture.GetWidth(),
                        Image.Interpolation.Bilinear);
      // Qualities are tried from high to low, and the first buffer that fits 1 MiB wins. An empty
      // buffer counts as a failed encode.
      foreach (float quality in new[] { 0.8f, 0.6f, 0.4f })
      {
         var jpeg = picture.SaveJpgToBuffer(quality);
         if (jpeg.Length > 0 && jpeg.Length <= 1048576) return (picture, jpeg);
      }
      // The picture comes back even without a JPEG, so the caller can still show it.
      return (picture, null);
   }

   /// <summary>A report with this copy's facts: every field cleaned, the log scrubbed and
   /// cut to size, the screenshot as base64, and a fresh id.</summary>
   public static ReportRequest Build(
      string kind, string text, string place, byte[] shot, CrashWatch.LastRun last = null) =>
      new(kind, CleanText(text), CleanDetail(Version), CleanDetail(Platform), CleanDetail(Screen),
          CleanDetail(place), Scrub(TailLog(Log(last))),
          shot is null ? null : Convert.ToBase64String(shot), System.Guid.NewGuid().ToString("N"));

   /// <summary>The log a report carries: this run's recent lines, and when earlier runs closed
   /// unexpectedly, their logs too under a heading each, oldest first. This run keeps its
   /// newest 12 KiB; what is left of 64 KiB is shared evenly between the earlier runs, a
   /// shorter log leaving its unused share to the others.</summary>
   public static string Log(CrashWatch.LastRun last)
   {
      string thisRun = GameLog.Recent();
      if (last is null) return thisRun;   // The last run closed cleanly (or wasn't watched).
      // The last index is the most recent crash, which is why it gets the "Last time" heading.
      var runs = last.All.Reverse().ToList();   // Gathered newest to oldest, read oldest first.
      var heads = runs.Select((r, i) =>
      {
         string what = i == runs.Count - 1 ? "=== Last time" : "=== Before that";
         return $"{what}: the game closed unexpectedly " +
            $"(started {r.StartedShown}, {(r.Version.Length > 0 ? r.Version : "version unknown")}) ===\n";
      }).ToList();
      thisRun = Tail(thisRun, ThisRunBeside);  // The newest of this run up to 12 KiB.
      // This is what is left of 64 KiB after this run's heading and tail, every earlier run's
      // heading, and the separators between earlier runs. It may go negative.
      int budget = 65536 - "\n\n=== This time ===\n".Length - thisRun.Length -
         heads.Sum(h => h.Length) - "\n\n".Length * (runs.Count - 1);
      var share = new int[runs.Count];   // Each earlier run's share, the shortest logs first.
      int left = runs.Count;
      // Shortest logs are handled first so their unused room passes on. For example, a budget of
      // 30000 over logs of 2000, 20000 and 50000 gives 2000, then 14000, then 14000.
      foreach (int i in Enumerable.Range(0, runs.Count)
         .OrderBy(i => runs[i].Log.Length))
      {
         // Max(0) keeps shares from going negative when the headings alone overrun. left-- divides
         // by the runs still unserved, counting this one.
         share[i] = Math.Min(runs[i].Log.Length, Math.Max(0, budget) / left--);
         budget -= share[i];
      }
      return string.Join("\n\n", runs.Select((r, i) => heads[i] + Tail(r.Log, share[i]))) +
         "\n\n=== This time ===\n" + thisRun;
   }

   /// <summary>The newest max characters, starting after the first newline when it falls
   /// within the first 512, so the first line is whole.</summary>
   private static string Tail(string log, int max)
   {
      if (log.Length <= max) return log;
      // Max(0) keeps a negative max from becoming an invalid range.
      string tail = log[^Math.Max(0, max)..];
      int cut = tail.IndexOf('\n');
      // The cut happens only when a newline sits near the start. A first line longer than 512
      // characters is kept in part rather than losing it all.
      return cut is >= 0 and < 512 ? tail[(cut + 1)..] : tail;
   }
}

// The outbox: one report per file under user://reports, held until the server's answer says
// it is stored, so a report survives a crash, an exit, or a server that could not be reached.
public static class ReportOutbox
{
   private const string Dir = "user://reports";

   // The ceiling — the newest kept, the oldest deleted behind them.
   private const int MaxWaiting = 10;

   /// <summary>Keep a report until the function's answer says it is filed (store-and-forward).</summary>
   public static void Keep(ReportRequest report)
   {
      // Creating the directory is harmless when it already exists.
      DirAccess.MakeDirRecursiveAbsolute(Dir);
      // Naming the file by id lets Sent find it again, and keeping the same report twice
      // overwrites one file.
      string file = Dir + "/" + report.Id + ".json";
      using (var store = FileAccess.Open(file, FileAccess.ModeFlags.Write))
         store?.StoreString(OnlineJson.Write(report));
      // Files are ordered oldest first, so SkipLast leaves the newest ten and deletes the rest.
      // The report just written is the newest, so it stays.
      foreach (string name in Files().SkipLast(MaxWaiting))
         DirAccess.RemoveAbsolute(Dir + "/" + name);
   }

   /// <summary>The reports held and not sent yet, oldest first; a file that won't read as a
   /// report is taken away rather than kept dead.</summary>
   public static IEnumerable<ReportRequest> Waiting()
   {
      foreach (string name in Files())
      {
         // A file that won't parse is deleted here, so it doesn't come back on every pass.
         var report = OnlineJson.Read<ReportRequest>(FileAccess.GetFileAsString(Dir + "/" + name));
         if (report is not null) yield return report;
         else DirAccess.RemoveAbsolute(Dir + "/" + name);
      }
   }

   /// <summary>The function's answer said filed — the copy goes away with it.</summary>
   public static void Sent(ReportRequest report) =>
      DirAccess.RemoveAbsolute(Dir + "/" + report.Id + ".json");

   // The report files by modification time, the tie between them by name.
   private static string[] Files() =>
      !DirAccess.DirExistsAbsolute(Dir) ? [] :
      DirAccess.GetFilesAt(Dir).Where(n => n.EndsWith(".json", System.StringComparison.Ordinal))
         .OrderBy(n => FileAccess.GetModifiedTime(Dir + "/" + n))
         .ThenBy(n => n, System.StringComparer.Ordinal)
         .ToArray();
}
