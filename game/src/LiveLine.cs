using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using Math = System.Math;

namespace TorsaTec.Game;

/// <summary>
/// The one websocket line to the room server. Sign in once, open it, and the
/// room service, the quick race, and whatever lands next ride across it. This
/// part stays sober about whether the server is properly where it should be,
/// clock sync, the handshake, the one rules worth checking at the door, and
/// politely asking to rejoin whatever you were sitting in after a drop. Who is
/// in the room is the room service's job; what happens in a race between two
/// players is not this line's concern at all.
///
/// Hangs under the online service as a child node, made the first time it is
/// asked for.
/// </summary>
public partial class LiveLine : Node
{
   public enum LineState { Off, Opening, On, Dropped }

   const int Tries = 5;
   const double PingEvery = 15;
   const double BurstGap = 0.15;
   const double HelloWait = 10;
   const int BurstPings = 5;
   const int KeptChecks = 12;

   WebSocketPeer? _peer;
   bool _wanted;
   bool _welcomed;
   int _tries;
   double _retryIn = -1, _pingIn = -1, _helloFor;
   int _burst;
   // The pings that came back quickest are the ones that know the clock.
   readonly List<(double rtt, double offset)> _checks = new();
   double? _offset;
   bool _leaving;

   /// <summary>The line, made on first asking, if there is a server to
   /// talk to.</summary>
   public static LiveLine? Get()
   {
      var online = OnlineService.Instance;
      if (online == null || !online.HasServer) return null;
      var line = online.GetNodeOrNull<LiveLine>("LiveLine");
      if (line != null) return line;
      line = new LiveLine { Name = "LiveLine" };
      online.AddChild(line);
      return line;
   }
   public static LiveLine? Current => OnlineService.Instance?.GetNodeOrNull<LiveLine>("LiveLine");

   public LineState State { get; private set; }
   public LiveWelcome? Me { get; private set; }
   public LiveRoom? Room { get; private set; }
   public LiveRaceStart? Race { get; private set; }
   public string? Problem { get; private set; }
   /// <summary>Set when the server closed the line because this build is
   /// out of date.</summary>
   public bool NeedsUpdate { get; private set; }
   public LivePick? Pick { get; private set; }
   public event Action? Changed;
   public event Action<LiveRaceStart>? RaceSent;
   public event Action<LiveCheered>? Cheered;
   public event Action<string>? Refused;
   public bool Synced => _offset != null;
   static double Local => Time.GetTicksUsec() / 1000.0;
   /// <summary>Our clock, moved onto the server's; milliseconds throughout.</summary>
   public double ServerNow => Local + (_offset ?? 0);
   /// <summary>
   /// Seconds since the race's off; negative before the start.
   /// </summary>
   public double SinceOff(LiveRaceStart race) => (ServerNow - race.StartsAt) / 1000;

   public void Open()
   {
      _wanted = true;
      if (State is LineState.Opening or LineState.On) return;
      _tries = 0;
      Connect();
   }

   public void Shut()
   {
      // Clearing _wanted first stops a pending retry from reconnecting after the line is shut.
      _wanted = false;
      var peer = _peer;
      if (peer != null && peer.GetReadyState() == WebSocketPeer.State.Open)
      {
         Send(new LiveLeave());
         peer.Close(1000, "bye");
      }
      _peer = null;
      State = LineState.Off; Room = null; Race = null; Me = null; Problem = null;
      _welcomed = false;
      _retryIn = -1;
      Changed?.Invoke();
   }

   public void Send(LiveIn message)
   {
      switch (message)
      {
         case LiveQuick q: Pick = q.Pick; break;
         case LiveMake m: Pick = m.Pick; break;
         case LiveSetPick p: Pick = p.Pick; break;
         // _leaving stays set until the next room message, so a rejoin on reconnect is skipped in
         // between.
         case LiveLeave:
                // After leaving there is nothing to rejoin on the next open.
                Pick = null; _leaving = true; break;
      }
      // The pick is still recorded when the socket is not open, so a rejoin can reuse it even
      // though the message itself is lost.
      if (_peer?.GetReadyState() == WebSocketPeer.State.Open)
         _peer.SendText(OnlineJson.Write(message));
   }

   public void Leave()
   {
      Send(new LiveLeave());
      Room = null; Race = null; Changed?.Invoke();
   }

   /// <summary>The screen has told this race to its face and is off trotting
   /// it; the line need not keep it to compare against.</summary>
   public void RaceSeen(long id)
   {
      if (Race?.Race != id) return;
      Race = null;
      // A quick room is done with once its race has been seen.
      if (Room?.Kind == "quick")
      {
         // The leave goes straight to the socket rather than through Send, so the pick is kept for
         // a later quick race.
         if (_peer?.GetReadyState() == WebSocketPeer.State.Open)
            _peer.SendText(OnlineJson.Write<LiveIn>(new LiveLeave()));
         Room = null;
      }
      Changed?.Invoke();
   }

   void Connect()
   {
      var online = OnlineService.Instance;
      if (online == null || !online.HasServer || OnlineConfig.Token == null)
         { Drop(GameText.Get("live.note.signed-out"), retry: false); return; }
      var url = online.ServerUrl;
      // An http or https server address becomes the matching ws or wss address; any other scheme
      // is used as given.
      var wss = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + url[8..]
              : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + url[7..] : url;
      _peer = new WebSocketPeer { InboundBufferSize = 256 * 1024, OutboundBufferSize = 64 * 1024 };
      State = LineState.Opening; Problem = null; _welcomed = false;
      _helloFor = 0; _offset = null; _checks.Clear();
      if (_peer.ConnectToUrl(wss + "/live") != Error.Ok)
         { Drop(GameText.Get("live.note.no-line"), retry: true); return; }
      Changed?.Invoke();
   }

   public override void _Process(double delta)
   {
      // The retry timer runs before the peer check because after a drop _peer is null and the
      // method returns early; -1 means no retry is pending.
      if (_retryIn > 0) { _retryIn -= delta; if (_retryIn <= 0) { _retryIn = -1; if (_wanted) Connect(); } }
      var peer = _peer; if (peer == null) return;
      peer.Poll();
      var state = peer.GetReadyState();
      if (state == WebSocketPeer.State.Closed)
      {
         _peer = null;
         // A drop already recorded, for example by a closed frame or the hello timeout, is not
         // recorded again by the socket's own close.
         if (State != LineState.Dropped) Drop(GameText.Get("live.note.dropped"), retry: true);
         return;
      }
      if (state != WebSocketPeer.State.Open) return;
      if (!_welcomed && _helloFor == 0)
      {
         // Sent the frame the socket opens; the hello goes before anything else.
         peer.SendText(OnlineJson.Write<LiveIn>(new LiveHello(OnlineConfig.Token ?? "", RulesStamp.Id)));
         // A tiny nonzero value marks the hello as sent while letting the wait count up from near
         // zero.
         _helloFor = 0.0001;
      }
      else if (!_welcomed)
      {
         _helloFor += delta;
         // Without a welcome within HelloWait seconds the socket is closed and the drop is counted
         // as a retryable try.
         if (_helloFor > HelloWait)
            { peer.Close(4000, "no welcome"); Drop(GameText.Get("live.note.no-line"), retry: true); return; }
      }
      while (peer.GetAvailablePacketCount() > 0)
         Read(peer.GetPacket().GetStringFromUtf8());

      if (_welcomed && _pingIn > 0 && (_pingIn -= delta) <= 0) Ping();
   }

   void Ping()
   {
      Send(new LivePing((long)Math.Round(Local * 1000)));
      _pingIn = _burst > 0 ? BurstGap : PingEvery;
      if (_burst > 0) _burst--;
   }

   void Read(string text)
   {
      switch (OnlineJson.Read<LiveOut>(text))
      {
         case LiveWelcome w:
            GD.Print($"Live: signed in on the line as {w.Name} ({w.Account})");
            Me = w; _welcomed = true; State = LineState.On; _tries = 0; Problem = null;
            // The welcome's server time gives a rough offset only if no pong has set one yet; the
            // ping burst right after refines it.
            _offset ??= w.ServerTime - Local;
            // One ping goes now and BurstPings - 1 more follow BurstGap apart, then pings settle
            // to every PingEvery seconds.
            _burst = BurstPings - 1; Ping();
            // Back into whatever room the line dropped out of.
            Rejoin();
            Changed?.Invoke();
            break;
         case LivePong p:
            {
               var sent = p.Sent / 1000.0; var now = Local;
               var rtt = now - sent;
               // A negative or over ten second round trip cannot give a usable offset, so the pong
               // is dropped without touching the samples.
               if (rtt < 0 || rtt > 10000) break;
               // The server's clock at the instant it read ours.
               _checks.Add((rtt, p.ServerTime - (sent + rtt / 2)));
               if (_checks.Count > KeptChecks) _checks.RemoveAt(0);
               // Of what we have, whichever crossed quickest is the least off.
               _offset = _checks.MinBy(c => c.rtt).offset;
               if (_checks.Count == BurstPings)
                  GD.Print($"Live: clock set, best round trip {_checks.Min(c => c.rtt):0.0} ms");
               break;
            }
         case LiveRoom r:
            Room = r; _leaving = false;
            Changed?.Invoke();
            break;
         // A repeat of the race already held is ignored, so RaceSent fires once per race id.
         case LiveRaceStart race when race.Race != Race?.Race:
            GD.Print($"Live: race {race.Race} came {(race.StartsAt - ServerNow) / 1000:0.00} s before its off, {race.Trainers.Length} trainers, mine {race.Yours}");
            Race = race;
            RaceSent?.Invoke(race);
            Changed?.Invoke();
            break;
         case LiveCheered c: Cheered?.Invoke(c); break;
         case LiveRefused no:
            { var refused = ServerWords.Of(no.Why) ?? GameText.Get("live.note.refused");
            GD.Print($"Live: refused ({no.Why.Code}): {no.Why.Error}");
            Refused?.Invoke(refused); break; }
         case LiveClosed c:
            GD.Print($"Live: closed ({c.Why.Code}): {c.Why.Error}");
            var why = ServerWords.Of(c.Why) ?? GameText.Get("live.note.dropped");
            Room = null; Problem = why; Pick = null;
            // This is set on every closed frame, so a later close for another reason clears it.
            NeedsUpdate = c.Why.Code == "live-update";
            // Asking again would only get the same answer.
            if (c.Why.Code is "live-elsewhere" or "live-restart"
                           or "live-update" or "signed-out")
               _wanted = false;
            Changed?.Invoke();
            break;
      }
   }

   /// <summary>Puts the player back in the room they were sitting in when
   /// the line dropped, as far as whatever is left of that room will let
   /// them: a room that is gone is simply refused.</summary>
   void Rejoin()
   {
      // An explicit leave since the last room message means there is nothing to go back to.
      if (Room is not { } room || _leaving) return;
      // The next room message says which room we are back in.
      Room = null;
      if (room.Kind == "room" && room.Code is { } code)
      { Send(new LiveJoin(code, room.Watch)); if (!room.Watch && Pick is { } picked) Send(new LiveSetPick(picked)); return; }
      // A quick room can only be re-entered as a fresh quick search, and only while it was still
      // in the lobby.
      if (room.Phase == "lobby" && Pick is { } at)
         Send(new LiveQuick(at));
   }

   void Drop(string words, bool retry)
   {
      _peer = null; _welcomed = false;
      // Waits double from 1 s per failed try (1, 2, 4, 8, 16) up to Tries attempts; a welcome
      // resets _tries to zero.
      if (retry && _wanted && _tries < Tries)
         { _retryIn = Math.Pow(2, _tries++); State = LineState.Opening; }
      else
      {
         // Once a more specific excuse has been filed, the next closed frame
         // (and the socket's own goodbye after it) must not paper over it.
         var kept_words = Problem ?? words;
         State = LineState.Dropped; Problem = kept_words;
      }
      Changed?.Invoke();
   }

   public void Retry()
   {
      _wanted = true; _tries = 0;
      // An open line is left alone; otherwise any pending retry is cancelled and it connects now.
      if (State != LineState.On) { _retryIn = -1; Connect(); }
   }

   public override void _ExitTree()
   {
      var peer = _peer;
      if (peer != null && peer.GetReadyState() == WebSocketPeer.State.Open)
         peer.Close(1000, "bye");
   }
}
