/*
 * Paints a skin onto every racer it fits and shows one tile per racer with its pictures and
 * grouped problem flags. Run reads each racer's parts file on the calling thread, then Start hands
 * the sweep to a background task. _Process polls that task every frame and, once it finishes,
 * publishes the results. While a sweep runs, a newer request waits in a single slot and starts
 * when the current one ends. The filter rebuilds the tiles from the stored results, and the save
 * button writes those same results as a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>
/// Every racer the skin fits, painted, with the problems found. One pass in
/// a background thread, then the tiles appear; filters narrow what is shown;
/// the page a skinner can send is the same data.
/// </summary>
public partial class SkinSweepView : VBoxContainer
{
    /// <summary>Open this racer, so a red flag leads straight to the fix.</summary>
    public System.Action<int>? Open;

    private Label? _status;
    private OptionButton? _filter;
    private Button? _save;
    private HFlowContainer? _tiles;
    private Task<IReadOnlyList<SweepTile>>? _running;
    /// <summary>
    /// Only the newest request is kept, because each Run overwrites this slot; earlier waiting
    /// requests are dropped.
    /// </summary>
    private (Skin Skin, SkinSources Art, List<(int Dex, string Key, string Name)> Roster)? _wanted;
    private Skin? _runningSkin;
    private IReadOnlyList<SweepTile> _shown = Array.Empty<SweepTile>();
    /// <summary>
    /// This is set from _runningSkin only when a sweep succeeds, so the tiles, status and saved
    /// page always name the skin their results came from.
    /// </summary>
    private Skin? _shownSkin;
    private string _root = "";

    /// <summary>True while a sweep runs or waits to run.</summary>
    public bool Busy => _running is not null || _wanted is not null;
    /// <summary>
    /// ShowTiles removes old tiles with QueueFree, and they stay children until the frame ends, so
    /// queued ones are skipped here.
    /// </summary>
    public Control? FirstTile => _tiles!.GetChildren().OfType<Control>().FirstOrDefault(c => !c.IsQueuedForDeletion());

    private static readonly string[] Filters = { "Every racer", "To fix", "To look at", "Nothing found" };

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 10);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        _status = DesignerTheme.Text("", DesignerTheme.Semi, 15, DesignerTheme.Soft);
        _status.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_status);
        _filter = new OptionButton { FocusMode = FocusModeEnum.None, TooltipText = "Which racers to show" };
        foreach (string f in Filters) _filter.AddItem(f);
        _filter.ItemSelected += _ => ShowTiles();
        head.AddChild(_filter);
        _save = new Button { Text = "Save review page", FocusMode = FocusModeEnum.None,
            TooltipText = "Writes this sweep as one page (build/skins/<skin>.html) and opens it" };
        _save.Pressed += SavePage;
        head.AddChild(_save);
        AddChild(head);

        AddChild(DesignerTheme.Wrap(
            "Red: something to fix (two parts turn the same colour, the outline fades, colours no part " +
            "knows). Amber: worth a look, like parts that look the same to colour-blind players. Click " +
            "a racer to open it.", DesignerTheme.Medium, 13, DesignerTheme.Muted));

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill };
        _tiles = DesignerTheme.Flow(10);
        _tiles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(_tiles);
        AddChild(scroll);
    }

    public void Run(Skin skin, SkinSources art, IEnumerable<Species> roster, Func<string, string?> read, string root)
    {
        _root = root;
        var racers = roster.Where(s => skin.Fits(s.Id))
            .Select(s => (Dex: s.Id, Sprite: s.Sprite, Name: s.Name)).ToList();
        // The text is read here, before the task starts, so the background sweep only does
        // dictionary lookups; a path with no entry resolves to null.
        var texts = racers.ToDictionary(r => SkinSources.PartsFile(r.Sprite), r => read(SkinSources.PartsFile(r.Sprite)));
        _wanted = (skin, art.With(p => texts.GetValueOrDefault(p)), racers);
        // If a sweep is running, this request waits, and _Process starts it once the current task
        // completes.
        if (_running is null) Start();
        else _status!.Text = $"{skin.Name}: checking again once this sweep ends…";
    }

    private void Start()
    {
        if (_wanted is not { } wanted) return;
        var (skin, art, racers) = wanted;
        // The slot is cleared before the task is created, so Busy stays true through _running
        // alone.
        _wanted = null;
        _runningSkin = skin;
        _status!.Text = $"Painting {skin.Name} on {racers.Count} racers…";
        _running = Task.Run(() => SkinSweep.Run(art, skin, racers));
    }

    public override void _Process(double delta)
    {
        var done = _running;
        // Result is read only after IsCompleted, so this per-frame poll never blocks the main
        // thread.
        if (done is null || !done.IsCompleted) return;
        _running = null;
        // On failure the tiles and _shownSkin from the last good sweep stay as they were.
        if (done.IsFaulted) _status!.Text = "The sweep stopped: " + done.Exception?.GetBaseException().Message;
        else
        {
            _shown = done.Result;
            _shownSkin = _runningSkin;
            ShowTiles();
        }
        // This starts any request that arrived during the sweep, and does nothing when the slot is
        // empty.
        Start();
    }

    private void ShowTiles()
    {
        foreach (Node child in _tiles!.GetChildren()) child.QueueFree();
        // Before the first sweep finishes, the panel stays empty and the status keeps its painting
        // message.
        if (_shownSkin is null) return;
        int bad = _shown.Count(t => t.Bad);
        int soft = _shown.Count(t => !t.Bad && t.Flags.Count > 0);
        _status!.Text = $"{_shownSkin.Name} on {_shown.Count} racers: {bad} to fix, {soft} to look at";
        foreach (var t in _shown)
        {
            // The indexes follow the order of Filters. A tile with flags that is not Bad counts as
            // "to look at", so the bad, soft and clean filters split the racers with no overlap.
            bool shown = _filter!.Selected switch
            {
                1 => t.Bad,
                2 => !t.Bad && t.Flags.Count > 0,
                3 => t.Flags.Count == 0,
                _ => true,
            };
            if (shown) _tiles!.AddChild(Tile(t));
        }
    }

    private Control Tile(SweepTile t)
    {
        var card = new PanelContainer
        {
            CustomMinimumSize = new Vector2(250, 0),
            MouseDefaultCursorShape = CursorShape.PointingHand,
            TooltipText = "Open " + t.Name,
        };
        var style = DesignerTheme.Card(10, t.Flags.Count > 0);
        if (t.Flags.Count > 0) style.BorderColor = t.Bad ? DesignerTheme.Bad : DesignerTheme.Warn;
        card.AddThemeStyleboxOverride("panel", style);
        card.GuiInput += e =>
        {
            // Only a left-button press opens the racer; the child controls ignore the mouse, so
            // the click anywhere on the card reaches this handler.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) Open?.Invoke(t.Dex);
        };

        var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 6);
        card.AddChild(stack);
        stack.AddChild(DesignerTheme.Text($"#{t.Dex} {t.Name}", DesignerTheme.Bold, 15));

        var pictures = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        pictures.AddThemeConstantOverride("separation", 6);
        // The battle picture may be up to 80 pixels and the others up to 64; missing or zero-sized
        // images are skipped.
        foreach (var (image, most) in new (SkinImage? Image, int Most)[] { (t.Before, 64), (t.Race, 64), (t.Portrait, 64), (t.Battle, 80) })
            if (image is not null && image.Width > 0 && image.Height > 0)
                pictures.AddChild(Picture(image, most));
        stack.AddChild(pictures);

        foreach (var f in SkinSweep.Grouped(t.Flags))
        {
            var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 4);
            // A flag with no swatches gets a row with just its text.
            foreach (uint packed in f.Swatches ?? Array.Empty<uint>())
                row.AddChild(new ColorRect
                {
                    Color = new Color(SkinColour.Hex(packed)), CustomMinimumSize = new Vector2(12, 12),
                    MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter,
                });
            var text = DesignerTheme.Wrap($"{f.Picture}: {f.Text}", DesignerTheme.Medium, 12, f.Bad ? DesignerTheme.Bad : DesignerTheme.Warn);
            text.CustomMinimumSize = new Vector2(150, 0);
            row.AddChild(text);
            stack.AddChild(row);
        }
        if (t.Flags.Count == 0) stack.AddChild(DesignerTheme.Text("Nothing found", DesignerTheme.Medium, 12, DesignerTheme.Good));
        return card;
    }

    private static TextureRect Picture(SkinImage image, int most)
    {
        // A 20x16 image with a limit of 64 gets k = 64/20 = 3, giving 60x48. A 100x50 image gets k
        // = 1, giving 100x50, which is over the limit and shrinks by 64/100 to 64x32.
        int k = Math.Max(1, most / Math.Max(image.Width, image.Height));
        var size = new Vector2(image.Width, image.Height) * k;
        if (size.X > most || size.Y > most) size *= most / Math.Max(size.X, size.Y);
        return new TextureRect
        {
            Texture = ImageTexture.CreateFromImage(Image.CreateFromData(image.Width, image.Height, false,
                Image.Format.Rgba8, image.Rgba)),
            CustomMinimumSize = size, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
    }

    private void SavePage()
    {
        // Saving does nothing until a sweep has produced at least one tile.
        if (_shownSkin is null || _shown.Count == 0) return;
        string dir = System.IO.Path.Combine(_root, "build", "skins");
        System.IO.Directory.CreateDirectory(dir);
        // The page is named after the skin's Key, so saving the same skin again overwrites its
        // earlier page.
        string file = System.IO.Path.Combine(dir, _shownSkin.Key + ".html");
        System.IO.File.WriteAllText(file, SkinSweep.Page(_shownSkin, _shown));
        OS.ShellOpen(file);
    }
}
