using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Debug-build checks for what the iPad promises: a tap presses what it landed on, a drag anywhere
/// scrolls and presses nothing, a button grows for a finger on a screen the OS drives without
/// reporting it as one, on a computer none of it runs and the window keeps the project's fit, and
/// on a phone a sideways-only screen opened while one that can be played upright is up brings the
/// "turn your phone" prompt, closing it takes it away. Run the game with, after "--": --touch-check.
/// </summary>
public partial class TouchCheck : CanvasLayer
{
    private readonly List<Button> _buttons = new();
    private readonly Dictionary<Button, int> _pressed = new();
    private ScrollContainer _list;
    private PressRow _row;
    private Button _small;
    private int _smallPressed;
    private int _bothTaps;
    private int _passed, _failed;
    private ColorRect _both;
    private ColorRect _beside;
    private Panel _body;
    private Panel _sheet;

    /// <summary>
    /// The check runs only in a debug build and only when "--touch-check" is among the user
    /// arguments, the ones after "--", so a release build never starts it whatever its command
    /// line.
    /// </summary>
    public static bool Asked =>
        OS.IsDebugBuild() && System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--touch-check") >= 0;

    public override void _Ready()
    {
        // Layer 120 draws the test sheet above the game's own layers, so the hit tests land on the
        // generated controls and not on a screen underneath. The Settings check puts its sheet at
        // 121 to sit above this one.
        Layer = 120;
        // Always keeps the awaited frames ticking even if the game pauses the tree; otherwise the
        // run would stall and never call Quit.
        ProcessMode = ProcessModeEnum.Always;
        // A computer only gets the desktop checks, since none of the touch setup is meant to exist
        // there and making it here would mask that.
        if (!TouchDevice.Touch)
        {
            Guarded(Desktop);
            return;
        }
        // A headless display server reports no real window size, so the root is pinned to 1280x720
        // so that every hard-coded position below falls inside it.
        if (DisplayServer.GetName() == "headless")
            GetTree().Root.Size = new Vector2I(1280, 720);
        _sheet = new Panel { Position = new Vector2(100, 60), Size = new Vector2(1080, 600) };
        AddChild(_sheet);
        _list = new ScrollContainer
        {
            Position = new Vector2(40, 40),
            Size = new Vector2(500, 400),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        _sheet.AddChild(_list);
        var column = new VBoxContainer();
        // With no gap between rows, each row is exactly 60 pixels tall, which keeps scroll
        // distances and the row under a point predictable.
        column.AddThemeConstantOverride("separation", 0);
        _list.AddChild(column);
        for (var i = 0; i < 30; i++)
        {
            var button = new Button { Text = $"Row {i}", CustomMinimumSize = new Vector2(480, 60) };
            _pressed[button] = 0;
            // Each button captures its own loop variable, so a press counts against that button
            // alone. Sum() is the total over every row.
            button.Pressed += () => _pressed[button]++;
            _buttons.Add(button);
            column.AddChild(button);
            // PressRow goes in right after row 2, so rows 3 to 29 sit one place further down the
            // column than their index in _buttons.
            if (i == 2)
                column.AddChild(_row = new PressRow { CustomMinimumSize = new Vector2(480, 60) });
        }
        // Grow is handed a 24x24 button, well under a finger's size, so the checks below can test
        // its enlarged hit area beyond its drawn rect.
        _small = TouchTargets.Grow(new Button { Position = new Vector2(1000, 20), Size = new Vector2(24, 24) });
        _small.Pressed += () => _smallPressed++;
        _sheet.AddChild(_small);
        _body = new Panel { Position = new Vector2(600, 44), Size = new Vector2(450, 200) };
        _sheet.AddChild(_body);
        // _beside ends at x=998, two pixels left of _small at x=1000. That lets a tap at its right
        // edge test that a neighbour keeps its own taps against a grown button.
        _beside = new ColorRect
        {
            Position = new Vector2(900, 20),
            Size = new Vector2(98, 24),
            FocusMode = Control.FocusModeEnum.All,
            Color = new Color(0.4f, 0.7f, 0.4f)
        };
        _sheet.AddChild(_beside);
        // a control that hears a touch and the mouse made of it once
        _both = new ColorRect
        {
            Position = new Vector2(700, 300),
            Size = new Vector2(200, 100),
            Color = new Color(0.8f, 0.5f, 0.3f)
        };
        // GuiInput receives both the touch and the mouse event the engine emulates from it;
        // Taps.Down must count one tap, not two.
        _both.GuiInput += e => { if (Taps.Down(e)) _bothTaps++; };
        _sheet.AddChild(_both);
        // Guarded is not awaited, so _Ready returns at once and the run moves forward one awaited
        // frame at a time.
        Guarded(Run);
    }

    /// <summary>
    /// A check that throws is a check that can't pass: say so and quit nonzero instead of stalling.
    /// </summary>
    private async Task Guarded(System.Func<Task> run)
    {
        // Any exception in the async run ends here. Without the catch it would be lost on an
        // unobserved task and the process would never quit.
        try { await run(); }
        catch (System.Exception e)
        {
            GD.PrintErr($"TouchCheck: FAIL (threw) {e}");
            // Exit code 1 matches the code Finish uses for a failed check, so a throw reads as a
            // failure.
            GetTree().Quit(1);
        }
    }

    /// <summary>
    /// What a computer gets: nothing made which only touch reads, the project's fit, and the one
    /// TouchDevice is idle every frame.
    /// </summary>
    private async Task Desktop()
    {
        // Ten frames let the autoloads finish their own _Ready and settle before anything is
        // inspected.
        await Frames(10);
        var root = GetTree().Root;
        Check("a computer has no touch screen", !TouchDevice.Touch && TouchDevice.Form(root) == DeviceForm.Computer,
            $"form {TouchDevice.Form(root)}");
        Check("a computer gets no TouchScroll and no prompt",
            !All<TouchScroll>(root).Any() && !All<SidewaysPrompt>(root).Any(), "");
        Check("a computer keeps the project's fit", root.ContentScaleAspect == Window.ContentScaleAspectEnum.Expand,
            $"{root.ContentScaleAspect}");
        var devices = All<TouchDevice>(root).ToList();
        // The check expects exactly one TouchDevice, and on a computer it must be processing
        // neither frames nor input.
        Check("a computer runs nothing a frame for touch",
            devices.Count == 1 && !devices[0].IsProcessing() && !devices[0].IsProcessingInput(),
            $"devices {devices.Count}, processing {devices.FirstOrDefault()?.IsProcessing()}");
        Finish();
    }

    private async Task Run()
    {
        // The first frames let the containers lay out, so GetGlobalRect returns final positions.
        await Frames(10);

        // Row 3 starts at y=180, fully inside the 400-pixel view, so a tap there needs no scroll.
        var target = _buttons[3];
        await Tap(Center(target));
        Check("a tap clicks the row it lands on",
            _pressed[target] == 1 && _list.ScrollVertical == 0,
            $"pressed {_pressed[target]}, scroll {_list.ScrollVertical}");

        // Twelve steps of 20 pixels, 20 ms apart: a slow drag. The check needs more than 180 of
        // the 240 pixels to land in the scroll.
        await Drag(Center(_buttons[5]), new Vector2(0, -240), 12, 0.02);
        await Frames(4);
        var pressedAfterDrag = Sum();
        Check("a drag from a row scrolls the list", _list.ScrollVertical > 180, $"scroll {_list.ScrollVertical}");
        // The 1 expected is row 3's earlier tap; the drag must add nothing.
        Check("a drag from a row clicks nothing", pressedAfterDrag == 1, $"presses {pressedAfterDrag}");

        _list.ScrollVertical = 0;
        await Frames(3);
        var before = _list.ScrollVertical;
        // Four steps of 50 pixels, 10 ms apart: a fast flick, so the lift carries speed for a
        // glide.
        await Drag(Center(_buttons[4]), new Vector2(0, -200), 4, 0.01);
        // the glide reads off the top of the same move that just scrolled something: the motion is
        // still coming, and the scroll runs it out
        var atLift = _list.ScrollVertical;
        // After twenty frames the list must have moved more than 40 pixels past where it stood at
        // the lift.
        await Frames(20);
        Check("a flick glides on after the lift", _list.ScrollVertical > atLift + 40,
            $"{before} -> {atLift} at the lift -> {_list.ScrollVertical}");

        // a press takes a moving scroll off it: the first tap on a gliding list stops it and clicks
        // nothing
        var device = GetTree().Root.GetNodeOrNull<TouchScroll>("TouchScroll");
        // This is read before the tap. A null TouchScroll leaves gliding false, so the check fails
        // rather than throwing.
        var gliding = device?.Moving == _list;
        // The row under the centre is only reported in the detail, to show which row a wrong click
        // would have hit.
        var under = FindRowAt(_list.GetGlobalRect().GetCenter());
        await Tap(_list.GetGlobalRect().GetCenter());
        var stopped = _list.ScrollVertical;
        await Frames(10);
        // Up to 1 pixel of drift after the stop is allowed. Sum stays at 1 because only row 3's
        // first tap counts.
        Check("a tap on a gliding list stops it and clicks nothing",
            gliding && System.Math.Abs(_list.ScrollVertical - stopped) <= 1 && Sum() == 1,
            $"gliding {gliding}, moved {_list.ScrollVertical - stopped} after, presses {Sum()} (row under it {under?.Text})");

        _list.ScrollVertical = 0;
        await Frames(3);
        // PressRow clicks on the mouse press. If the press reached it at touch-down, a drag would
        // already have clicked it, so Clicks must stay 0.
        await Drag(Center(_row), new Vector2(0, -150), 8, 0.02);
        await Frames(10);
        Check("a drag from a row that clicks on press clicks nothing", _row.Clicks == 0, $"clicks {_row.Clicks}");
        _list.ScrollVertical = 0;
        await Frames(3);
        await Tap(Center(_row));
        Check("a tap on a row that clicks on press clicks it once", _row.Clicks == 1, $"clicks {_row.Clicks}");

        var sideways = Center(_buttons[2]);
        _list.ScrollVertical = 0;
        await Frames(3);
        // This is a 120-pixel drag to the left on a list with horizontal scrolling off. It must
        // neither scroll nor become a tap.
        await Drag(sideways, new Vector2(-120, 0), 6, 0.02);
        await Frames(4);
        Check("a sideways drag on a list that only scrolls up and down doesn't scroll it or click",
            _list.ScrollVertical == 0 && Sum() == 1, $"scroll {_list.ScrollVertical}, presses {Sum()}");

        // A short pause before the held-finger cases lets the previous lift finish.
        await Frames(3);

        // a row hidden (a carousel settling off-screen) or moved off (a rebuild) from under a held
        // finger takes its bearings with it: the lift clicks neither that row nor the one in its place
        var lifted = _buttons[4];
        var replaced = _buttons[3];
        var liftedBefore = _pressed[lifted];
        var replacedBefore = _pressed[replaced];
        var onReplaced = Center(replaced);
        // A raw Down/Up is used instead of Tap so the row can change between the press and the
        // lift.
        await Down(0, onReplaced);
        await Frames(2);
        replaced.Visible = false;
        await Frames(3);
        await Up(0, onReplaced);
        await Frames(4);
        Check("a row hidden under a held finger: the lift clicks nothing",
            _pressed[lifted] == liftedBefore && _pressed[replaced] == replacedBefore,
            $"row 4 pressed {_pressed[lifted] - liftedBefore}, row 3 {_pressed[replaced] - replacedBefore}");

        replaced.Visible = true;
        await Frames(3);
        await Down(0, onReplaced);
        await Frames(2);
        // The parent and index are kept so the row can be put back exactly where it was.
        var rows = replaced.GetParent();
        var index = replaced.GetIndex();
        // MoveChild with -1 puts row 3 last in the column, so row 4 again sits under the held
        // point.
        rows.MoveChild(replaced, -1);
        await Frames(3);
        await Up(0, onReplaced);
        await Frames(4);
        Check("a row moved off from under a held finger: the lift clicks nothing",
            _pressed[lifted] == liftedBefore && _pressed[replaced] == replacedBefore,
            $"row 4 pressed {_pressed[lifted] - liftedBefore}, row 3 {_pressed[replaced] - replacedBefore}");
        // Row 3 goes back to its old index so the following checks find the original layout.
        rows.MoveChild(replaced, index);
        await Frames(3);

        // a second finger down at the same moment isn't a scroll of the first, and the lift of the
        // finger down first still clicks the row
        var sumBeforeSecond = Sum();
        await Down(0, Center(replaced));
        await Frames(2);
        var second = Center(_buttons[6]);
        await Down(1, second);
        // Finger 1 drags 90 pixels upward in six 15-pixel steps while finger 0 stays still on row
        // 3.
        for (var i = 1; i <= 6; i++)
        {
            Input.ParseInputEvent(new InputEventScreenDrag
            {
                Index = 1,
                Position = ToWindow(second + new Vector2(0, -15 * i)),
                Relative = new Vector2(0, -15)
            });
            await Frames(1);
        }
        await Up(1, second + new Vector2(0, -90));
        await Frames(2);
        await Up(0, Center(replaced));
        await Frames(4);
        // Exactly one press may be added, and it must be row 3's.
        Check("a second finger leaves the first finger's tap alone",
            _pressed[replaced] == replacedBefore + 1 && Sum() == sumBeforeSecond + 1,
            $"row 3 {_pressed[replaced] - replacedBefore}, presses {Sum() - sumBeforeSecond}");

        // a press whose lift was lost (iOS, a cancel) doesn't hand the next tap the first one's row
        var row1 = _buttons[1];
        var row2 = _buttons[2];
        var sumBeforeLost = Sum();
        _list.ScrollVertical = 0;
        await Frames(3);
        // A second Down for index 0 with no Up in between stands in for a lost lift. The new press
        // must take over and leave row 1 unclicked.
        await Down(0, Center(row1));
        await Frames(2);
        await Down(0, Center(lifted));
        await Frames(2);
        await Up(0, Center(lifted));
        await Frames(4);
        Check("a press after a lost lift drops the stale one: only the new tap clicks",
            _pressed[row1] == 0 && Sum() == sumBeforeLost + 1,
            $"row 1 {_pressed[row1]}, presses {Sum() - sumBeforeLost}");

        // A stale finger (10) is held past a second, then another index (11) taps. Only row 2,
        // under finger 11, may count.
        sumBeforeLost = Sum();
        var row2Before = _pressed[row2];
        await Down(10, Center(row1));
        // 1.1 seconds is longer than any hold window this file uses, so finger 10 is clearly a
        // held press, not a tap.
        await Seconds(1.1);
        // These events go straight to ParseInputEvent with no frame between press and lift, unlike
        // Tap.
        Input.ParseInputEvent(new InputEventScreenTouch
            { Index = 11, Position = ToWindow(Center(row2)), Pressed = true });
        Input.ParseInputEvent(new InputEventScreenTouch
            { Index = 11, Position = ToWindow(Center(row2)), Pressed = false });
        await Frames(5);
        Check("iOS, a lost lift (touch 10): the next finger's tap (11) clicks its row, the stale one nothing",
            _pressed[row1] == 0 && _pressed[row2] == row2Before + 1 && Sum() == sumBeforeLost + 1,
            $"row 1 {_pressed[row1]}, row 2 {_pressed[row2] - row2Before}, presses {Sum() - sumBeforeLost}");

        // after it: a drag still scrolls and a tap still clicks
        _list.ScrollVertical = 0;
        await Frames(2);
        var dragAt = Center(_buttons[3]);
        // Fresh indices 12 and 13 show the state left by the stale finger 10 blocks neither a
        // later drag nor a later tap.
        await Down(12, dragAt);
        for (var i = 1; i <= 6; i++)
        {
            Input.ParseInputEvent(new InputEventScreenDrag
            {
                Index = 12,
                Position = ToWindow(dragAt + new Vector2(0, -20 * i)),
                Relative = new Vector2(0, -20)
            });
            await Frames(1);
        }
        await Up(12, dragAt + new Vector2(0, -120));
        await Frames(3);
        // The scroll is recorded before being reset, because the tap that follows needs the list
        // back at the top.
        var scrolled = _list.ScrollVertical;
        _list.ScrollVertical = 0;
        await Frames(2);
        var sumBeforeTap = Sum();
        var target2 = Center(_buttons[2]);
        await Down(13, target2);
        await Frames(2);
        // The engine's emulated mouse button must be down while finger 13 is held and up after the
        // lift; this is read between the two.
        var mouseWith = Input.IsMouseButtonPressed(MouseButton.Left);
        await Up(13, target2);
        await Frames(3);
        var mouseWithout = Input.IsMouseButtonPressed(MouseButton.Left);
        Check("iOS, after it: a drag (12) scrolls the list, and a tap (13) clicks once, the engine's mouse down with it and up after",
            scrolled > 60 && Sum() == sumBeforeTap + 1 && mouseWith && !mouseWithout,
            $"scroll {scrolled}, presses {Sum() - sumBeforeTap}, mouse {mouseWith} then {mouseWithout}");

        // a grown button takes a tap a few points off it, not one well off it or on a row beside it
        var smallAt = _small.GetGlobalRect();
        // pt is the size of one point in pixels, so the offsets below are in points whatever the
        // screen density. For example, at 0.5 points per pixel, pt is 2 and 6 points is 12 pixels.
        var pt = 1f / TouchScroll.PointsPerPixel(this);
        await Tap(new Vector2(smallAt.GetCenter().X + 3 * pt, smallAt.Position.Y - 6 * pt));
        Check("a tap a few points off a grown button taps it", _smallPressed == 1,
            $"pressed {_smallPressed} (6 points over it)");
        // 20 points to the right of the button must fall outside its grown area.
        await Tap(new Vector2(smallAt.End.X + 20 * pt, smallAt.GetCenter().Y));
        Check("a tap well off a grown button doesn't", _smallPressed == 1,
            $"pressed {_smallPressed} (20 points right of it)");
        // 5 points below the button lands on _body, which is added after the button. The grown
        // area must still take the tap over that later sibling.
        await Tap(new Vector2(smallAt.GetCenter().X, smallAt.End.Y + 5 * pt));
        Check("a tap a few points under a grown button, on a panel laid out after it, taps it", _smallPressed == 2,
            $"pressed {_smallPressed}");
        var besideAt = _beside.GetGlobalRect();
        // This point is 2 pixels inside _beside's right edge, at the button's height, so it is
        // inside the grown zone but on the neighbour.
        await Tap(new Vector2(besideAt.End.X - 2, smallAt.GetCenter().Y));
        Check("a tap on a row beside a grown button stays the row's", _smallPressed == 2, $"pressed {_smallPressed}");
        await Tap(Center(_both));
        Check("a control that hears touches and the mouse made from them hears a tap once (Taps)", _bothTaps == 1,
            $"taps {_bothTaps}");

        // a mouse wheel still scrolls a list
        _list.ScrollVertical = 0;
        await Frames(3);
        var wheelAt = ToWindow(Center(_buttons[1]));
        // Device 7 marks these as real mouse events, not ones made from a touch, so the wheel path
        // is the one being tested.
        Input.ParseInputEvent(new InputEventMouseMotion { Position = wheelAt, GlobalPosition = wheelAt, Device = 7 });
        Input.ParseInputEvent(new InputEventMouseButton
        {
            Position = wheelAt,
            GlobalPosition = wheelAt,
            ButtonIndex = MouseButton.WheelDown,
            Pressed = true,
            Factor = 1f,
            Device = 7
        });
        // A wheel step is sent as a press and a release, as the engine sends it.
        Input.ParseInputEvent(new InputEventMouseButton
        {
            Position = wheelAt,
            GlobalPosition = wheelAt,
            ButtonIndex = MouseButton.WheelDown,
            Pressed = false,
            Factor = 1f,
            Device = 7
        });
        await Frames(4);
        Check("a mouse wheel scrolls the list", _list.ScrollVertical > 0, $"scroll {_list.ScrollVertical}");

        // The first sheet is hidden so its controls can't catch taps meant for the sheets that
        // follow.
        _sheet.Visible = false;
        await More(pt);
        await Settings();
        await Fits();
        Finish();
    }

    // nested lists, a grown button scrolled out of a list's view, explained words and their grips,
    // lists hidden or freed mid-drag, and a list whose content drags itself
    private async Task More(float pt)
    {
        var sheet = new Panel { Position = new Vector2(100, 60), Size = new Vector2(1080, 600) };
        AddChild(sheet);
        var outer = new ScrollContainer
        {
            Position = new Vector2(40, 40),
            Size = new Vector2(400, 300),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        sheet.AddChild(outer);
        var outerColumn = new VBoxContainer();
        outer.AddChild(outerColumn);
        var inners = new List<ScrollContainer>();
        var nestedPresses = 0;
        for (var i = 0; i < 8; i++)
        {
            // Each inner list only scrolls sideways. Eight 120-pixel buttons make 960 pixels of
            // content in a 380-pixel view.
            var inner = new ScrollContainer
            {
                CustomMinimumSize = new Vector2(380, 80),
                VerticalScrollMode = ScrollContainer.ScrollMode.Disabled
            };
            var row = new HBoxContainer();
            inner.AddChild(row);
            for (var j = 0; j < 8; j++)
            {
                var button = new Button { Text = $"{i}.{j}", CustomMinimumSize = new Vector2(120, 70) };
                button.Pressed += () => nestedPresses++;
                row.AddChild(button);
            }
            outerColumn.AddChild(inner);
            inners.Add(inner);
        }

        // a list with a grown button just under its edge, scrolled out of its view
        var clipList = new ScrollContainer
        {
            Position = new Vector2(500, 40),
            Size = new Vector2(200, 100),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        sheet.AddChild(clipList);
        var clipColumn = new VBoxContainer();
        clipColumn.AddThemeConstantOverride("separation", 0);
        clipList.AddChild(clipColumn);
        // A 100-pixel filler fills the 100-pixel view exactly, so the grown button starts at the
        // lower clip edge and its grown area pokes into the visible list.
        clipColumn.AddChild(new Panel { CustomMinimumSize = new Vector2(200, 100) });
        var hidden = TouchTargets.Grow(new Button
        {
            CustomMinimumSize = new Vector2(24, 24),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin
        });
        clipColumn.AddChild(hidden);

        // a grown button, and a control beside it that reads input itself
        var small2 = TouchTargets.Grow(new Button { Position = new Vector2(800, 300), Size = new Vector2(24, 24) });
        var small2Pressed = 0;
        var readerTaps = 0;
        small2.Pressed += () => small2Pressed++;
        sheet.AddChild(small2);
        var reader = new ColorRect
        {
            Position = new Vector2(760, 300),
            Size = new Vector2(38, 24),
            Color = new Color(0.5f, 0.5f, 0.8f)
        };
        // This reader ends at x=798, two pixels short of small2, so it sits inside small2's grown
        // zone.
        reader.GuiInput += e => { if (Taps.Down(e)) readerTaps++; };
        sheet.AddChild(reader);

        // a tap on a list that gets hidden or freed mid-drag must not find it at the lift
        var gone = new ScrollContainer
        {
            Position = new Vector2(40, 380),
            Size = new Vector2(300, 150),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        sheet.AddChild(gone);
        var goneCol = new VBoxContainer();
        gone.AddChild(goneCol);
        var gonePresses = 0;
        for (var i = 0; i < 10; i++)
        {
            var button = new Button { Text = $"Gone {i}", CustomMinimumSize = new Vector2(280, 60) };
            button.Pressed += () => gonePresses++;
            goneCol.AddChild(button);
        }

        // a list whose content drags itself: the device keeps out
        var self = new ScrollContainer
        {
            Position = new Vector2(760, 380),
            Size = new Vector2(250, 150),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        // OwnDrag is called on the list before it enters the tree.
        TouchScroll.OwnDrag(self);
        sheet.AddChild(self);
        var selfColumn = new VBoxContainer();
        self.AddChild(selfColumn);
        // Only the first tile is checked; the four others give the list content to scroll.
        var tile = new HoldTile { CustomMinimumSize = new Vector2(230, 60) };
        selfColumn.AddChild(tile);
        for (var i = 0; i < 4; i++)
            selfColumn.AddChild(new HoldTile { CustomMinimumSize = new Vector2(230, 60) });

        await Frames(6);

        // an up-and-down drag on a sideways row scrolls the outer list, not the nested one
        var nested = (Control)inners[1].GetChild(0).GetChild(1);
        await Drag(Center(nested), new Vector2(0, -150), 10, 0.02);
        await Frames(4);
        Check("in nested lists, an up-and-down drag on a sideways row scrolls the outer list",
            outer.ScrollVertical > 80 && inners[1].ScrollHorizontal == 0 && nestedPresses == 0,
            $"outer {outer.ScrollVertical}, inner {inners[1].ScrollHorizontal}, presses {nestedPresses}");

        // a sideways drag on a row scrolls the row it's on
        outer.ScrollVertical = 0;
        await Frames(3);
        nested = (Control)inners[0].GetChild(0).GetChild(1);
        await Drag(Center(nested), new Vector2(-150, 0), 10, 0.02);
        await Frames(4);
        Check("in nested lists, a sideways drag scrolls the row it's on",
            inners[0].ScrollHorizontal > 80 && outer.ScrollVertical == 0 && nestedPresses == 0,
            $"inner {inners[0].ScrollHorizontal}, outer {outer.ScrollVertical}, presses {nestedPresses}");

        // a grown button scrolled out of a list's view pulls no tap at the list's edge
        var clipAt = clipList.GetGlobalRect();
        // The cast to Node picks Node.GetViewport rather than any member a CanvasLayer might hide
        // it behind.
        var clipPort = ((Node)this).GetViewport();
        var hiddenRect = hidden.GetGlobalRect();
        // Item2 of TouchHit.At is what a point is pulled to. Two points inside the clip edge must
        // pull to nothing.
        var pulled = TouchHit.At(clipPort, new Vector2(hiddenRect.GetCenter().X, clipAt.End.Y - 2 * pt)).Item2;
        Check("a grown button scrolled out of a list's view doesn't pull a tap", pulled == null,
            "pulled to " + pulled?.GetType().Name);

        // an explained word, with its tap read on the lift
        var word = TouchTargets.GrowInfo(new Panel
        {
            Position = new Vector2(420, 395),
            Size = new Vector2(60, 14) * pt
        });
        var wordTaps = 0;
        // Taps.Up counts on the lift, unlike Taps.Down used elsewhere in this file.
        word.GuiInput += e => { if (Taps.Up(e)) wordTaps++; };
        sheet.AddChild(word);
        // a card under it
        var card = new Button { Position = new Vector2(420, 430), Size = new Vector2(280, 90) };
        var cardPresses = 0;
        card.Pressed += () => cardPresses++;
        sheet.AddChild(card);
        // an explained word on the card
        var onCard = TouchTargets.GrowInfo(new Panel
        {
            Position = new Vector2(20, 38),
            Size = new Vector2(60, 14) * pt,
            MouseFilter = Control.MouseFilterEnum.Pass
        });
        card.AddChild(onCard);

        // an explained word under a cover: the cover catches the press
        var under = TouchTargets.GrowInfo(new Panel { Position = new Vector2(440, 550), Size = new Vector2(60, 14) * pt });
        sheet.AddChild(under);
        var cover = new Panel { Position = new Vector2(420, 535), Size = new Vector2(280, 50) };
        sheet.AddChild(cover);

        // 12 points under the word's box a tap is the word's, 18 points under it isn't
        var wordAt = word.GetGlobalRect();
        var wordPressedBefore = wordTaps;
        await Tap(new Vector2(wordAt.GetCenter().X, wordAt.End.Y + 12 * pt));
        Check("a tap 12 points under an explained word, on nothing that's tapped, opens it",
            wordTaps == wordPressedBefore + 1, $"taps {wordTaps}");
        await Tap(new Vector2(wordAt.GetCenter().X, wordAt.End.Y + 18 * pt));
        Check("a tap 18 points under it doesn't",
            wordTaps == wordPressedBefore + 1, $"taps {wordTaps}");

        // on the card: 4 points under its word is the word's, 9 under it the card's
        var onCardAt = onCard.GetGlobalRect();
        var port = ((Node)this).GetViewport();
        var at4 = TouchHit.At(port, new Vector2(onCardAt.GetCenter().X, onCardAt.End.Y + 4 * pt)).Item2;
        var (wordNow, cardNow) = TouchHit.At(port, new Vector2(onCardAt.GetCenter().X, onCardAt.End.Y + 9 * pt));
        // The rule the check name gives is that a word on a card gets 24 points of height. At 9
        // points under it, Item1 must be the card and Item2 nothing; at 4 points under it, Item2
        // must be the word.
        Check("an explained word on a card keeps 24 points: 4 under it is the word's, 9 under it the card's",
            at4 == onCard && cardNow == null && wordNow == card, $"4 under: {at4?.GetType().Name ?? "none"}, 9 under: {cardNow?.GetType().Name ?? "none"} on {wordNow?.GetType().Name}");
        await Tap(new Vector2(onCardAt.GetCenter().X, onCardAt.End.Y + 9 * pt));
        Check("a tap on the card 9 points under its word presses the card", cardPresses == 1, $"presses {cardPresses}");

        var underAt = under.GetGlobalRect();
        // The point is 8 points under the covered word; the cover must keep it.
        var (onCover, toList) = TouchHit.At(port, new Vector2(underAt.GetCenter().X, underAt.End.Y + 8 * pt));
        Check("a grown word under a cover takes nothing from the cover", onCover == cover && toList == null,
            "on " + onCover?.GetType().Name + ", pulled to " + (toList?.GetType().Name ?? "none"));

        // a tap on a control that reads input itself is its own, grown button beside it or not
        var readerAt = reader.GetGlobalRect();
        await Tap(new Vector2(readerAt.End.X - 2, readerAt.GetCenter().Y));
        Check("a tap on a control that reads input itself, beside a grown button, stays its own",
            readerTaps == 1 && small2Pressed == 0, $"reader {readerTaps}, button {small2Pressed}");

        // a list hidden mid-drag, then one freed mid-drag: neither clicks, the hidden one doesn't glide
        var start = Center(goneCol.GetChild<Button>(1));
        var w = ToWindow(start);
        var scale = GetTree().Root.GetFinalTransform().Scale;
        // This is written out by hand, not with Drag, so the list can be hidden and later freed
        // partway through.
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = true });
        await Frames(1);
        for (var i = 1; i <= 10; i++)
        {
            // The list is hidden on the fifth of ten 15-point steps.
            if (i == 5) gone.Visible = false;
            w += new Vector2(0, -15) * scale;
            Input.ParseInputEvent(new InputEventScreenDrag
                { Index = 0, Position = w, Relative = new Vector2(0, -15) * scale });
            await Frames(1);
        }
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = false });
        await Frames(4);
        var hiddenAt = gone.ScrollVertical;
        gone.Visible = true;
        await Frames(10);
        Check("a list hidden mid-drag: no click, no glide after", gonePresses == 0 && gone.ScrollVertical == hiddenAt,
            $"presses {gonePresses}, scroll {hiddenAt} -> {gone.ScrollVertical}");

        // gone is visible again, and the same start point is reused for the free-mid-drag case.
        w = ToWindow(start);
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = true });
        await Frames(1);
        for (var i = 1; i <= 10; i++)
        {
            // QueueFree takes effect at the end of the frame, so the remaining drag events and the
            // lift reach a freed list.
            if (i == 5) gone.QueueFree();
            w += new Vector2(0, -15) * scale;
            Input.ParseInputEvent(new InputEventScreenDrag
                { Index = 0, Position = w, Relative = new Vector2(0, -15) * scale });
            await Frames(1);
        }
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = false });
        await Frames(6);
        Check("a list freed mid-drag: nothing breaks, no click", gonePresses == 0, $"presses {gonePresses}");

        // the race: a still press past half a second explains it and plans nothing, a tap plans it
        var tileAt = Center(tile);
        await Down(0, tileAt);
        // 0.6 seconds is past HoldTile's 500 ms explain threshold.
        await Seconds(0.6);
        await Up(0, tileAt);
        await Frames(4);
        Check("on a list that drags itself, a press held still 600 ms explains the race and plans nothing",
            tile.Told && tile.Planned == 0, $"told {tile.Told}, planned {tile.Planned}");
        await Tap(tileAt);
        await Frames(4);
        Check("on a list that drags itself, a tap plans the race", tile.Planned == 1, $"planned {tile.Planned}");

        sheet.QueueFree();
    }

    // the Settings sheet's close hint: a tap on it closes the sheet
    private async Task Settings()
    {
        // Layer 121 puts the sheet above this check's own layer 120, so the tap reaches it.
        var layer = new CanvasLayer { Layer = 121 };
        AddChild(layer);
        var sheet = new SettingsSheet();
        var closed = false;
        sheet.Closed += () => closed = true;
        layer.AddChild(sheet);
        // Half a second lets the sheet open before the hint is looked up.
        await Seconds(0.5);
        // The hint is the first HBoxContainer marked with touch_target metadata. First throws if
        // there is none, which Guarded reports as a failure.
        var hint = sheet.FindChildren("*", "HBoxContainer", true, false)
            .OfType<Control>().First(c => c.HasMeta("touch_target")).GetGlobalRect();
        await Tap(hint.GetCenter());
        await Seconds(0.4);
        Check("a tap on the Settings sheet's close hint closes it", closed, $"closed {closed}, hint {hint}");
    }

    // the fits of a phone and a tablet, over a window that actually changes size (not on a
    // headless run)
    private async Task Fits()
    {
        // A headless window never changes size, so a phone or tablet fit can't be seen there.
        if (DisplayServer.GetName() == "headless") return;
        var root = GetTree().Root;
        var first = root.Size;
        var prompt = All<SidewaysPrompt>(root).FirstOrDefault();
        var phone = TouchDevice.OnPhone(root);
        var inches = phone ? "phone" : "tablet";
        Check(
            $"a {inches} at {first}: its fit",
            TouchDevice.Form(root) == (phone ? DeviceForm.Phone : DeviceForm.Tablet)
            && root.ContentScaleAspect == (phone ? Window.ContentScaleAspectEnum.Expand : Window.ContentScaleAspectEnum.Keep)
            && prompt is { Showing: false },
            $"form {TouchDevice.Form(root)}, aspect {root.ContentScaleAspect}, prompt {prompt?.Showing}");
        // With no prompt in the tree, the rotation checks have nothing to observe.
        if (prompt == null) return;

        // a phone turned upright over a screen that can be played upright: the prompt stays down,
        // and it comes up the moment no screen that can be played upright is left. "Can be played
        // upright" is the screens' own group, so the two checks move the screens out of it and back.
        if (phone)
        {
            // Swapping width and height turns the window upright.
            await Resize(root, new Vector2I(first.Y, first.X));
            prompt.Check();
            var uprights = Uprights();
            Check("a phone turned upright over an upright screen (the menu): no prompt",
                TouchDevice.Upright(root) && !prompt.Showing && uprights.Count > 0,
                $"upright {TouchDevice.Upright(root)}, prompt {prompt.Showing}, upright screens {uprights.Count}");
            // The screens are taken out of the group and put back straight away; Release isn't
            // used here because this case puts them back itself.
            foreach (var n in uprights)
                n.RemoveFromGroup("plays_upright");
            prompt.Check();
            Check("a phone turned upright over a screen with no upright layout: the prompt",
                prompt.Showing, $"prompt {prompt.Showing}");
            foreach (var n in uprights)
                n.AddToGroup("plays_upright");
            await OverTheMenu(prompt);
            await TurnUnderAQuestion(root, first, prompt);
            // From here on the group is emptied through Release, so the screens are restored at
            // the end of Fits.
            Release(Uprights());
            await Resize(root, first);
            prompt.Check();
            Check("turned back sideways: the prompt goes", !prompt.Showing && root.ContentScaleAspect == Window.ContentScaleAspectEnum.Expand,
                $"prompt {prompt.Showing}, aspect {root.ContentScaleAspect}");
        }
        else
        {
            // an iPad's window in Split View: a phone's width, but nothing here can be played
            // upright, so it lays out as a phone's and never brings the prompt
            Release(Uprights());
            // Width 500 at full height stands in for a Split View column.
            await Resize(root, new Vector2I(500, first.Y));
            prompt.Check();
            Check("an iPad's window in Split View: laid out as a phone's, never the prompt",
                TouchDevice.Form(root) == DeviceForm.Phone && root.ContentScaleAspect == Window.ContentScaleAspectEnum.Expand
                && !TouchDevice.Upright(root) && !prompt.Showing,
                $"form {TouchDevice.Form(root)}, aspect {root.ContentScaleAspect}, upright {TouchDevice.Upright(root)}, prompt {prompt.Showing}");
            await Resize(root, first);
            Check("back to full screen: letterboxed again",
                TouchDevice.Form(root) == DeviceForm.Tablet
                && root.ContentScaleAspect == Window.ContentScaleAspectEnum.Keep,
                $"form {TouchDevice.Form(root)}, aspect {root.ContentScaleAspect}");
        }

        // the screens this run set apart are put back in their group
        foreach (var n in _released)
            if (GodotObject.IsInstanceValid(n) && !n.IsInGroup("plays_upright"))
                n.AddToGroup("plays_upright");
    }

    /// <summary>
    /// A question (a Chansey's) opened while the phone is upright over something playable brings
    /// no prompt, turning sideways keeps it over the menu, and closing it from there leaves the
    /// menu built for sideways.
    /// </summary>
    private async Task TurnUnderAQuestion(Window root, Vector2I sideways, SidewaysPrompt prompt)
    {
        var menu = All<MenuScreen>(root).FirstOrDefault();
        // A null ask, either no menu or no question, fails the check instead of throwing.
        var ask = menu == null ? null : GuideStart.Ask(menu, true);
        if (ask == null)
        {
            Check("upright: Chansey's question opens", false, "no menu or no question");
            return;
        }
        await Frames(3);
        prompt.Check();
        var upright = prompt.Showing;
        await Resize(root, sideways);
        await Frames(3);
        var stack = ask.GetParent();
        // The question must be the last child of its parent, which means drawn on top.
        var over = GodotObject.IsInstanceValid(ask) && ask.GetIndex() == stack.GetChildCount() - 1;
        // the question covers the menu: one menu root in the tree
        var homes = stack.GetChildren().OfType<Control>().Count(c =>
            c != ask && c.IsInGroup("plays_upright") && !c.IsQueuedForDeletion());
        menu.CloseModal();
        await Seconds(0.6);
        // After closing, the menu's page scale must match the sideways sheet scale, showing it was
        // rebuilt for sideways.
        var menuSideways = SheetScale.For(menu).InPoints().Wide == menu.PageScale.Wide;
        Check("upright: Chansey's question brings no prompt; turned sideways, it stays over Home, and Home is built for sideways once it closes",
            !upright && over && homes == 1 && menuSideways,
            $"prompt {upright}, on top {over}, menu roots {homes}, Home sideways {menuSideways}");
        // the state the rest of the checks expect
        await Resize(root, new Vector2I(sideways.Y, sideways.X));
        prompt.Check();
    }

    // the screens that can be played upright, and taking them out of that group, kept to put back
    private List<Node> Uprights() => GetTree().GetNodesInGroup("plays_upright").OfType<Node>().ToList();

    private void Release(List<Node> nodes)
    {
        foreach (var n in nodes)
            n.RemoveFromGroup("plays_upright");
        // _released keeps the nodes so the end of Fits can put them back.
        _released.AddRange(nodes);
    }

    private readonly List<Node> _released = new();

    /// <summary>
    /// Opened on top of the menu while the phone is upright: a screen that can't be played upright
    /// brings the prompt, one that can doesn't, and closing either takes the prompt away.
    /// </summary>
    private async Task OverTheMenu(SidewaysPrompt prompt)
    {
        var menu = All<MenuScreen>(GetTree().Root).FirstOrDefault();
        if (menu == null) { Check("upright: the menu is up", false, "no menu"); return; }
        // A bare full-rect control is in no upright group, so it plays the part of a sideways-only
        // screen.
        var sideways = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        sideways.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        menu.OpenModal(sideways);
        await Frames(3);
        prompt.Check();
        var withSideways = prompt.Showing;
        menu.CloseModal();
        // 0.6 seconds lets the close finish before the prompt is checked again.
        await Seconds(0.6);
        prompt.Check();
        Check("upright, the menu up: a sideways-only screen opened over it brings the prompt, closing it takes it away",
            withSideways && !prompt.Showing, $"with it {withSideways}, after {prompt.Showing}");

        // the Guidebook
        var book = GuidebookScreen.Show(null, null);
        await Frames(3);
        prompt.Check();
        var shownForBook = prompt.Showing;
        book?.Close();
        // The wait is 0.8 seconds here, not 0.6, before the Guidebook's close is checked.
        await Seconds(0.8);
        prompt.Check();
        Check("upright: the Guidebook over the menu brings the prompt, closing it takes it away",
            book != null && shownForBook && !prompt.Showing,
            $"book {book != null}, with it {shownForBook}, after {prompt.Showing}");

        // the Dex is a side panel, sideways only
        menu.OpenDex();
        await Frames(3);
        prompt.Check();
        var dexOnTop = prompt.Showing;
        menu.CloseModal();
        await Seconds(0.6);
        prompt.Check();
        Check("upright: the Dex (a side panel, sideways only) over the menu brings the prompt, closing it takes it away",
            dexOnTop && !prompt.Showing, $"with it {dexOnTop}, after {prompt.Showing}");

        // the changelog is one column upright too, and it brings no prompt
        menu.OpenWhatsNew();
        await Frames(3);
        prompt.Check();
        var newsOnTop = prompt.Showing;
        menu.CloseModal();
        await Seconds(0.6);
        prompt.Check();
        Check("upright: What's new (one column upright) over the menu brings no prompt",
            !newsOnTop && !prompt.Showing, $"with it {newsOnTop}, after {prompt.Showing}");
    }

    private async Task Resize(Window root, Vector2I size)
    {
        root.Size = size;
        // The wait is capped at 60 frames in case the window never reaches the requested size, so
        // the run can't hang here.
        for (var i = 0; i < 60 && root.Size != size; i++)
            await Frames(1);
        // Extra frames let the layout and the fit settle after the size change.
        await Frames(6);
    }

    /// <summary>
    /// This walks the whole tree depth first, the node itself included, so it finds any node of
    /// type T however deep it sits.
    /// </summary>
    private static IEnumerable<T> All<T>(Node n) where T : Node
    {
        if (n is T hit) yield return hit;
        foreach (var child in n.GetChildren())
            foreach (var inner in All<T>(child))
                yield return inner;
    }

    private void Finish()
    {
        GD.Print($"TouchCheck: {_passed} passed, {_failed} failed");
        GetTree().Quit(_failed != 0 ? 1 : 0);
    }

    private int Sum() => _pressed.Values.Sum();

    private Button FindRowAt(Vector2 at) => _buttons.Find(b => b.GetGlobalRect().HasPoint(at));

    private void Check(string what, bool ok, string detail)
    {
        if (ok) _passed++; else _failed++;
        GD.Print($"TouchCheck: {(ok ? "PASS" : "FAIL")} {what} ({detail})");
    }

    private static Vector2 Center(Control c) => c.GetGlobalRect().GetCenter();

    /// <summary>
    /// Positions are computed in canvas space but events are read in window space. The root's final
    /// transform converts between them when the window is stretched.
    /// </summary>
    private Vector2 ToWindow(Vector2 canvas) => GetTree().Root.GetFinalTransform() * canvas;

    private async Task Down(int index, Vector2 at)
    {
        Input.ParseInputEvent(new InputEventScreenTouch { Index = index, Position = ToWindow(at), Pressed = true });
        await Frames(1);
    }

    private async Task Up(int index, Vector2 at)
    {
        Input.ParseInputEvent(new InputEventScreenTouch { Index = index, Position = ToWindow(at), Pressed = false });
        await Frames(1);
    }

    private async Task Tap(Vector2 at)
    {
        var w = ToWindow(at);
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = true });
        await Frames(2);
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = false });
        await Frames(3);
    }

    private async Task Drag(Vector2 from, Vector2 by, int steps, double stepSeconds)
    {
        var w = ToWindow(from);
        var scale = GetTree().Root.GetFinalTransform().Scale;
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = true });
        await Frames(1);
        for (var i = 1; i <= steps; i++)
        {
            // Each step is scaled to window space, and Relative and ScreenRelative get the same
            // value.
            var step = by * scale / steps;
            w += step;
            Input.ParseInputEvent(new InputEventScreenDrag
                { Index = 0, Position = w, Relative = step, ScreenRelative = step });
            // The wait between steps is by time, not frames, so the drag's speed stays the same
            // whatever the frame rate.
            await Seconds(stepSeconds);
        }
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = w, Pressed = false });
        await Frames(1);
    }

    private async Task Frames(int n)
    {
        for (var i = 0; i < n; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    private async Task Seconds(double s)
    {
        // The loop always waits at least one frame, even when s is zero.
        var end = Time.GetTicksMsec() + (ulong)(s * 1000);
        do
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        while (Time.GetTicksMsec() < end);
    }

    // a row that clicks on the press itself, not on the lift
    private partial class PressRow : ColorRect
    {
        public int Clicks;

        public override void _Ready() => Color = new Color(0.3f, 0.5f, 0.8f);

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                Clicks++;
                // Accepting the event stops it from spreading further, so only this row counts the
                // press.
                AcceptEvent();
            }
        }
    }

    // a tile that reads its own presses: held half a second it explains, a tap plans
    private partial class HoldTile : ColorRect
    {
        public bool Told;
        public int Planned;
        private bool _down;
        private ulong _downMs;

        public override void _Ready() => Color = new Color(0.7f, 0.4f, 0.6f);

        public override void _Process(double delta)
        {
            // Told turns on 500 ms into a still press, checked every frame while the finger is
            // down.
            if (_down && !Told && Time.GetTicksMsec() - _downMs >= 500)
                Told = true;
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton button || button.ButtonIndex != MouseButton.Left)
                return;
            if (button.Pressed)
            {
                _down = true;
                // A fresh press clears Told, so a later tap can plan again.
                Told = false;
                _downMs = Time.GetTicksMsec();
            }
            else if (_down)
            {
                _down = false;
                if (!Told)
                    Planned++;
            }
            AcceptEvent();
        }
    }
}
