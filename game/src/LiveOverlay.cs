using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;
/**
 * What a live race adds and what a story race never drew: everyone watching by name, what
 * everyone in the room says (a speech bubble over the racer and the running feed) and the cheer
 * buttons.
 */
public partial class LiveOverlay : CanvasLayer
{
    private readonly RaceView _view;
    private readonly LiveRaceStart _race;
    private readonly LiveLine _line;
    private readonly Sim.RaceResult _result;
    private readonly long _me;
    private readonly List<(double, LiveCheered)> _script = new();
    private readonly List<(Control, int, double)> _bubbles = new();
    private readonly List<(Control, double)> _feed = new();
    private VBoxContainer _feedBox;
    private HBoxContainer _bar;
    private Control _top;
    private Control _barPanel;
    private bool _ended;
    private Label _who;
    private Control _toast;
    private double _cheerWait;
    private bool _over;
    private int _logged = -1;
    private const double BubbleSeconds = 1.8;
    private const double FeedSeconds = 9;
    private const int FeedRows = 5;
    private static readonly Color LiveRed = CareerTheme.FillFor(new Color("e8304f"), Colors.White, 4.55f);

    public LiveOverlay(RaceView view, LiveRaceStart race, LiveLine line, Sim.RaceResult result) {
        _view = view;
        _race = race;
        _line = line;
        _result = result;
        // With a line the account comes from it; offline it is the trainer whose entry is the
        // player's own, and 0 when the player has no entry or no trainer matches.
        _me = line?.Me?.Account ?? (race.Yours < 0 ? 0 : race.Trainers.FirstOrDefault(t => t.Entry == race.Yours)?.Account ?? 0);
        Layer = 11;
        if (line == null)
            Script();
    }

    /**
     * With no line there is no room to hear from, so a fixed set of cheers plays instead, timed
     * against the winner's time and sorted by when they land.
     */
    private void Script() {
        double end = _result.WinnerTime.ToDouble();
        var trainers = _race.Trainers;
        // A negative index stands for a spectator who has no racer: entry -1 means the cheer
        // reaches the feed but never gets a bubble.
        void At(double time, int who, string cheer) => _script.Add((time, who < 0 ? new LiveCheered(99, "Juno", -1, cheer)
            : new LiveCheered(trainers[who].Account, trainers[who].Name, trainers[who].Entry, cheer)));
        At(0.8, 1, "go");
        At(1.5, 3, "go");
        At(end * 0.30, 2, "fire");
        At(end * 0.55, 4, "wow");
        At(end * 0.56, -1, "heart");
        // These are offsets from the winner's time, so on a very short race they can fall before
        // zero and play at once; the sort below keeps the order right regardless.
        At(end - 3.2, 3, "close");
        At(end - 2.4, 1, "nooo");
        At(end + 1.2, 2, "gg");
        At(end + 1.6, -1, "star");
        At(end + 2.2, 4, "gg");
        _script.Sort((a, b) => a.Item1.CompareTo(b.Item1));
    }

    public override void _ExitTree() {
        if (_line == null)
            return;
        // Unhooked here so the line, which outlives this overlay, stops calling into a freed node.
        _line.Cheered -= OnCheer;
        _line.Changed -= Who;
        _line.RaceSent -= NextRace;
        _line.Refused -= Note;
    }

    public static Control LiveChip(int size) {
        var chip = new PanelContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        var box = new StyleBoxFlat() { BgColor = LiveRed, ContentMarginLeft = size * 0.7f, ContentMarginRight = size * 0.8f, ContentMarginTop = size * 0.3f, ContentMarginBottom = size * 0.3f, AntiAliasing = true };
        box.SetCornerRadiusAll(99);
        chip.AddThemeStyleboxOverride("panel", box);
        var row = new HBoxContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", size / 2);
        row.AddChild(new LiveDot());
        row.AddChild(UiTheme.Text(GameText.Get("live.chip"), UiTheme.Label, size, Colors.White));
        chip.AddChild(row);
        return chip;
    }

    private Control CheerButton(int i) {
        // The button holds the mark and the number key that sends it: a label has no input of its
        // own, and the keys are the quick road on a laptop.
        var button = new Button() { FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 46), TooltipText = CheerTip(i) };
        var inside = new HBoxContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        inside.AddThemeConstantOverride("separation", 6);
        inside.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        inside.Alignment = BoxContainer.AlignmentMode.Center;
        var key = UiTheme.Text((i + 1).ToString(CultureInfo.InvariantCulture), UiTheme.Data, 12, UiTheme.Muted);
        key.VerticalAlignment = VerticalAlignment.Center;
        inside.AddChild(key);
        inside.AddChild(CheerFace(Live.Cheers[i], 17, 3));
        button.AddChild(inside);
        // Width fits the key and the mark plus 18 pixels of padding, never narrower than the
        // 46-pixel height, so the button is at least square.
        button.CustomMinimumSize = new Vector2(Math.Max(46f, inside.GetCombinedMinimumSize().X + 18f), 46f);
        button.Pressed += () => Cheer(i);
        return button;
    }

    /** The button's tooltip, with the key that sends the cheer. */
    private static string CheerTip(int i) =>
        GameText.Format("live.cheer-tip", new KeywordArgs().Set("key", (i + 1).ToString(CultureInfo.InvariantCulture), Tone.Plain));

    /**
     * A cheer as a mark: a tiny face in the bubbles, the feed and this player's buttons.
     */
    public static Control CheerFace(string cheer, int size, int pixel) {
        var art = CheerIcons.Art(cheer);
        if (art != null)
            // Sized to the art's own proportions.
            return new TextureRect() { Texture = CheerIcons.Texture(cheer), StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(art[0].Length * pixel, art.Length * pixel), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        // A cheer the icon table does not know keeps the word it always had.
        var word = UiTheme.Text(CheerWord(cheer), UiTheme.Display, size, UiTheme.Ink);
        word.VerticalAlignment = VerticalAlignment.Center;
        return word;
    }

    /** The word for a cheer, or the cheer itself where there is no text for it. */
    public static string CheerWord(string cheer) => cheer switch {
        "go" => GameText.Get("live.cheer.go"), "wow" => GameText.Get("live.cheer.wow"), "close" => GameText.Get("live.cheer.close"),
        "gg" => GameText.Get("live.cheer.gg"), "nooo" => GameText.Get("live.cheer.nooo"), _ => cheer };

    private void Cheer(int i) {
        // A cheer is ignored after the race stops being live, during the two-second wait after the
        // last one, or for an index with no cheer behind it.
        if (_ended || _cheerWait > 0 || i < 0 || i >= Live.Cheers.Length) return;
        if (_line != null)
            _line.Send(new LiveCheer(Live.Cheers[i]));
        else {
            var own = _race.Trainers.FirstOrDefault(t => t.Account == _me);
            if (own != null)
                OnCheer(new LiveCheered(own.Account, own.Name, own.Entry, Live.Cheers[i]));
        }
        // The wait starts even when offline no trainer matched and nothing was shown.
        _cheerWait = 2;
    }

    /** The number keys, on the main row or the keypad, send the cheers too. */
    public override void _UnhandledInput(InputEvent e) {
        if (_view.SharedClock == null || e is not InputEventKey k || !k.Pressed || k.Echo)
            return;
        // Keys 1 to 8 map to indices 0 to 7 in the order of the buttons; Cheer drops any index
        // past the end of Live.Cheers.
        int i = k.Keycode is >= Key.Key1 and <= Key.Key8 ? (int)(k.Keycode - Key.Key1)
            : k.Keycode is >= Key.Kp1 and <= Key.Kp8 ? (int)(k.Keycode - Key.Kp1) : -1;
        if (i < 0) return;
        Cheer(i);
        // Marked handled only for a number key, so other keys still reach the rest of the scene.
        GetViewport().SetInputAsHandled();
    }

    private void Who() {
        int n = _race.Trainers.Length;
        // Offline there is no room to count, so a fixed three spectators are shown.
        int watching = _line != null ? _line.Room?.Watching ?? 0 : 3;
        _who.Text = watching > 0
            ? GameText.Format("live.bar.trainers", n) + " · " + GameText.Format("live.room.watching", watching)
            : GameText.Format("live.bar.trainers", n);
    }

    /** What one line in the room said: a speech bubble over the racer it names, and the running feed. */
    private void OnCheer(LiveCheered c) {
        // A cheer names a racer only when its entry indexes one of the view's racers; otherwise it
        // goes to the feed alone.
        if (c.Entry >= 0 && c.Entry < _view.Racers.Count) {
            var bubble = Bubble(c);
            AddChild(bubble);
            _bubbles.Add((bubble, c.Entry, 0));
        }

        var row = new PanelContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeStyleboxOverride("panel", UiTheme.Window(0.85f));
        var inside = new HBoxContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        inside.AddThemeConstantOverride("separation", 8);
        var who = UiTheme.Text(c.Name, UiTheme.Label, 14, c.Account == _me ? UiTheme.Gold : UiTheme.Muted);
        who.VerticalAlignment = VerticalAlignment.Center;
        inside.AddChild(who);
        inside.AddChild(CheerFace(c.Cheer, 15, 2));
        row.AddChild(inside);
        _feedBox.AddChild(row);
        _feed.Add((row, 0));
        // Only the newest FeedRows rows stay; the oldest is dropped first, so a burst of cheers
        // never grows the feed past five.
        while (_feed.Count > FeedRows) {
            _feed[0].Item1.QueueFree();
            _feed.RemoveAt(0);
        }
    }

    /** Rounded, white (in the accent colour for your own), with the name above the cheer. */
    private Control Bubble(LiveCheered c) {
        var bubble = new PanelContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        bool mine = c.Account == _me;
        var box = new StyleBoxFlat() { BgColor = mine ? UiTheme.AccentFill : Colors.White, ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 4, ContentMarginBottom = 5, AntiAliasing = true,
            ShadowColor = new Color(0, 0, 0, 0.3f), ShadowSize = 4 };
        box.SetCornerRadiusAll(10);
        bubble.AddThemeStyleboxOverride("panel", box);
        var stack = new VBoxContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 0);
        var name = UiTheme.Text(c.Name.ToUpperInvariant(), UiTheme.Label, 11, mine ? UiTheme.OnAccent : new Color("5b6385"));
        name.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(name);
        var face = CheerFace(c.Cheer, 20, 3);
        if (face is Label word) {
            word.HorizontalAlignment = HorizontalAlignment.Center;
            word.AddThemeColorOverride("font_color", mine ? UiTheme.OnAccent : new Color("1c2547"));
        }
        else
            face.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        stack.AddChild(face);
        bubble.AddChild(stack);
        return bubble;
    }

    /** Where a racer is on the screen now: through the track's projection when there is one, else its canvas position. */
    private static Vector2 OnScreen(RacerNode n) => SpeedFx.Project != null ? SpeedFx.Project(n.Position, n.Lane) : n.GetGlobalTransformWithCanvas().Origin;

    public override void _Process(double delta) {
        // A trace of the shared clock against the race's own time.
        if (_line != null && _view.SharedClock != null) {
            double now = _view.SharedClock();
            // A negative shared clock is before the off and is never traced, so the first line
            // prints once the race has started; _logged starts at -1 so bucket 0 prints too.
            if (now >= 0 && (int)(now / 10) != _logged) {
                _logged = (int)(now / 10); // every ten seconds is enough of a trace
                GD.Print($"Live sync: race {_race.Race} at {now:0.000} s after the off shows {_view.Time:0.000} s (server ms {_line.ServerNow:0})");
            }
        }
        // Scripted cheers fire in time order and only while the view is not holding, so a paused
        // or held race delays them rather than dropping them. Several due on one frame all fire at
        // once.
        while (_script.Count > 0 && _view.Time >= _script[0].Item1 && !_view.Holding) {
            OnCheer(_script[0].Item2);
            _script.RemoveAt(0);
        }
        if (_cheerWait > 0) {
            _cheerWait -= delta;
            // Every cheer button is re-enabled together on the frame the wait runs out, then this
            // block stops running until the next cheer.
            foreach (var b in _bar.GetChildren().OfType<Button>())
                b.Disabled = _cheerWait > 0;
        }
        // Walked backwards so removing an expired bubble does not skip the next one.
        for (int i = _bubbles.Count - 1; i >= 0; i--) {
            var (bubble, entry, age) = _bubbles[i];
            age += delta;
            // A bubble that something else has freed is dropped from the list without being freed
            // again.
            if (age > BubbleSeconds || !GodotObject.IsInstanceValid(bubble)) {
                if (GodotObject.IsInstanceValid(bubble)) bubble.QueueFree();
                _bubbles.RemoveAt(i);
                continue;
            }
            _bubbles[i] = (bubble, entry, age);
            // The racer's place on the screen is the anchor, so the bubble rides above it whatever
            // the camera does; neighbouring bubbles are staggered.
            var at = OnScreen(_view.Racers[entry]);
            float rise = (float)(age / BubbleSeconds) * 26;
            // Alternate slots sit 10 pixels higher so bubbles over neighbouring racers overlap
            // less; the bubble also rises 26 pixels over its life.
            bubble.Position = at - new Vector2(bubble.Size.X / 2, bubble.Size.Y + 64 + rise + i % 2 * 10);
            // Fades in over the first 0.08 s and out over the last 0.35 s; at age 1.6 of 1.8 the
            // alpha is about 0.57.
            bubble.Modulate = new Color(1, 1, 1, (float)Math.Clamp((BubbleSeconds - age) / 0.35, 0, 1) * (float)Math.Clamp(age / 0.08, 0, 1));
            // Pops from 80% to full size over the first 0.12 s; at age 0.06 the scale is 0.9.
            bubble.Scale = Vector2.One * (float)(age < 0.12 ? 0.8 + age / 0.12 * 0.2 : 1);
        }
        for (int i = _feed.Count - 1; i >= 0; i--) {
            var (row, age) = _feed[i];
            age += delta;
            _feed[i] = (row, age);
            // A feed row holds full alpha until 1.5 s before FeedSeconds, then fades to nothing as
            // it is freed.
            row.Modulate = new Color(1, 1, 1, (float)Math.Clamp((FeedSeconds - age) / 1.5, 0, 1));
            if (age > FeedSeconds) {
                row.QueueFree();
                _feed.RemoveAt(i);
            }
        }

        // Once the shared clock is gone the race is no longer live: the bars fade out and stop
        // taking the mouse.
        if (!_ended && _view.SharedClock == null) {
            _ended = true;
            var out_ = CreateTween().SetParallel();
            foreach (var c in new Control[] { _top, _barPanel }) {
                // Stops taking the mouse at once rather than after the fade, so clicks pass
                // through the fading bars.
                c.MouseFilter = Control.MouseFilterEnum.Ignore;
                out_.TweenProperty(c, "modulate:a", 0f, 0.35);
            }
            // Hidden only after both fades finish, chained after the parallel tweens.
            out_.Chain().TweenCallback(Callable.From(() => { _top.Visible = _barPanel.Visible = false; }));
        }

        // When the last of the room's trainers has finished, a win over all of them shows the toast.
        if (!_over && _view.Time >= _race.Trainers.Max(t => _result.FinishTimes[t.Entry].ToDouble())) {
            _over = true;
            if (LiveWon()) _toast.Visible = true;
        }
    }

    /** You placed ahead of every other trainer in the room. */
    private bool LiveWon() {
        // A spectator with no entry, or a room with only one trainer, never counts as a win.
        if (_race.Yours < 0 || _race.Trainers.Length < 2) return false;
        int mine = Array.IndexOf(_result.Placings, _race.Yours);
        // Lower placing index is better: every other trainer must sit after yours in Placings.
        return _race.Trainers.All(t => t.Entry == _race.Yours || Array.IndexOf(_result.Placings, t.Entry) > mine);
    }

    /** The next race on your own line arrived: the overlay turns into that race's. */
    private void NextRace(LiveRaceStart next) {
        // A re-send of the race already shown leaves this overlay as it is instead of relaunching
        // it.
        if (next.Race == _race.Race) return; // this line is already at it (a re-send)
        LiveLaunch.ToRace(this, next, false);
    }

    private void Note(string words) => GD.Print("Live: " + words);

}
