using System;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>The Library page's Palettes tab.
///
/// Shared ramps: a palette lives once and every skin using it changes
/// together. The bar is the whole palette – its colours in order. Tabs say
/// where each skin applies it.</summary>
public partial class SkinPalettesView : HBoxContainer
{
    ItemList _list = null!;
    LineEdit _name = null!;
    SkinRampEditor _bar = null!;
    HFlowContainer _uses = null!, _looks = null!;
    Label _error = null!, _usedBy = null!;
    TextureRect _picture = null!;
    SpinBox _count = null!;
    Button _delete = null!, _fromPicture = null!;

    public SkinRampEditor Bar => _bar;
    public Button FromPictureButton => _fromPicture;
    public ItemList List => _list;
    public string? Picked => _picked;

    SkinBook _book = new([], null);
    string _text = "";
    string? _picked;
    double _writeAt = -1;
    /// <summary>The palette waiting on its write.</summary>
    SkinRamp? _pending;

    /// <summary>Applies an edit to the book's source, under a label.</summary>
    public Action<string, Func<string, string>> Write { get; set; } = (_, _) => { };
    /// <summary>The racer a skin is previewed on, if any.</summary>
    public Func<TorsaTec.Design.Skins.Skin, Species?> RacerFor { get; set; } = _ => null;
    /// <summary>Opens the skin with the given key.</summary>
    public Action<string> OpenSkin { get; set; } = _ => { };

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 14);

        var side = new VBoxContainer { CustomMinimumSize = new(240, 0) };
        side.AddThemeConstantOverride("separation", 6);
        side.AddChild(DesignerTheme.Heading("Library"));
        _list = new ItemList
        {
            SizeFlagsVertical = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.None,
            FixedIconSize = new(64, 14), CustomMinimumSize = new(0, 320),
        };
        _list.ItemSelected += i => Pick((string)_list.GetItemMetadata((int)i));
        side.AddChild(_list);
        side.AddChild(SkinControls.Line(6, SkinControls.Small("New palette",
            "A new palette to start from", NewPalette)));
        _count = new SpinBox
        {
            MinValue = 3, MaxValue = 8, Value = 5, Step = 1, Suffix = "colours",
            TooltipText = "How many colours to take from a picture",
            CustomMinimumSize = new(110, 0),
        };
        _fromPicture = SkinControls.Small("From a picture…",
            "A new palette of a picture's main colours, dark to light",
            () => AskPicture(this, FromPicture));
        side.AddChild(SkinControls.Line(6, _fromPicture, _count));
        AddChild(side);

        var edit = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        edit.AddThemeConstantOverride("separation", 10);
        _name = new LineEdit
        {
            CustomMinimumSize = new(220, 0),
            TooltipText = "Its name. Skins write it as @name; renaming changes them too.",
        };
        _name.TextSubmitted += Rename;
        _name.FocusExited += () => Rename(_name.Text);
        _delete = SkinControls.Small("Delete", "Removes the palette. Only once no skin uses it.", Delete);
        edit.AddChild(SkinControls.Line(8, DesignerTheme.Text("Name", DesignerTheme.Semi, 15, DesignerTheme.Soft),
            _name, _delete));

        _bar = new SkinRampEditor { CustomMinimumSize = new(420, 56) };
        // Keep only the latest ramp; earlier ones in the same drag are overwritten, never written.
        _bar.Changed += r => { _pending = r; _writeAt = 0.3; };
        edit.AddChild(_bar);
        edit.AddChild(SkinControls.Note("Drag a colour to move it along, click it to change it, double-click the bar to add one, right-click to take one out. Every skin using the palette changes with it."));

        _usedBy = DesignerTheme.Heading("Used by");
        edit.AddChild(_usedBy);
        _uses = DesignerTheme.Flow(6);
        edit.AddChild(_uses);
        _looks = DesignerTheme.Flow(10);
        edit.AddChild(_looks);

        var pic = new VBoxContainer();
        pic.AddChild(DesignerTheme.Heading("Picture"));
        _picture = new TextureRect
        {
            CustomMinimumSize = new(220, 140), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        pic.AddChild(_picture);
        pic.Visible = false;
        edit.AddChild(pic);

        _error = DesignerTheme.Wrap("", DesignerTheme.Semi, 14, DesignerTheme.Bad);
        edit.AddChild(_error);
        AddChild(edit);
    }

    public override void _Process(double delta)
    {
        // Edits from the bar are written 0.3 s after the last change; each change restarts the
        // wait, so a drag becomes one write. A negative _writeAt means nothing is waiting.
        if (_writeAt >= 0 && (_writeAt -= delta) < 0) WritePending();
    }

    /// <summary>Saves the drag-in-progress edit, if one is waiting on its write.</summary>
    void WritePending()
    {
        // Clear the timer first, so a write with no palette picked still ends the wait instead of
        // retrying every frame.
        _writeAt = -1;
        if (_pending is not { } ramp || _picked is not { } name) return;

        // Take the pending ramp before writing, since Write may call back into Show, which must
        // see no drag in flight.
        _pending = null;
        Write("Palette " + name, t => SkinPaletteEdit.Set(t, name, ramp));
    }

    /// <summary>Shows the palettes in the book being edited; text is its
    /// source, for the uses lists.</summary>
    public void Show(SkinBook book, string text)
    {
        // Before _Ready the controls are still null.
        if (!IsNodeReady()) return;

        _book = book;
        _text = text;
        // A drag in flight survives a round-trip through the source, or the
        // palettes.
        if (_writeAt >= 0) return;

        _list.Clear();
        foreach (var (name, ramp) in book.Palettes)
        {
            var at = _list.AddItem(name, SkinControls.Strip(ramp, 64, 14));
            _list.SetItemMetadata(at, name);
        }
        // A picked palette that vanished (deleted, renamed elsewhere) falls back to the first one,
        // or null when the book has none.
        if (_picked is null || !book.Palettes.ContainsKey(_picked))
            _picked = book.Palettes.Keys.FirstOrDefault();
        ShowPicked();
    }

    void Pick(string name)
    {
        // A colour dragged a moment ago lands before the palette changes.
        if (_writeAt >= 0) WritePending();
        _picked = name;
        ShowPicked();
    }

    void ShowPicked()
    {
        // Selecting from the ItemList retags nothing; highlight by hand.
        for (var i = 0; i < _list.ItemCount; i++)
            if ((string)_list.GetItemMetadata(i) == _picked) _list.Select(i, true);
        // Rebuilt from scratch on every show; QueueFree frees the old buttons at the end of the
        // frame, not now.
        foreach (var child in _uses.GetChildren().Concat(_looks.GetChildren())) child.QueueFree();

        var any = _picked is not null && _book.Palettes.ContainsKey(_picked);
        _bar.Visible = _delete.Visible = _name.Editable = any;
        _name.Text = _picked ?? "";
        _error.Text = any ? "" :
            "No palettes yet. Make one, or save one from a skin's palette (its Palette menu).";
        if (!any) return;

        _bar.Ramp = _book.Palettes[_picked!];
        var uses = SkinPaletteEdit.Uses(_text, _picked!);
        _usedBy.Text = uses.Count == 0 ? "USED BY NO SKIN YET" : "USED BY";
        // Delete stays off while any skin names the palette, so a removal never leaves skins
        // pointing at nothing.
        _delete.Disabled = uses.Count > 0;
        foreach (var u in uses)
        {
            var key = u.Key;
            var open = new Button
            {
                Text = u.Name + " · " + u.Where, FocusMode = FocusModeEnum.None,
                TooltipText = "Open this skin",
            };
            open.Pressed += () => OpenSkin(key);
            _uses.AddChild(open);
        }
        // Whole-skin previews of a few of them – the ramp as the skin sees it.
        foreach (var key in uses.Select(u => u.Key).Distinct().Take(6))
            if (_book.Find(key) is { } skin && RacerFor(skin) is { } racer)
            {
                var view = new SkinRacePreview { CustomMinimumSize = new(110, 110), Zoom = 3 };
                var slot = new VBoxContainer();
                slot.AddChild(view);
                slot.AddChild(DesignerTheme.Text(skin.Name, DesignerTheme.Semi, 13, DesignerTheme.Soft));
                _looks.AddChild(slot);
                // Shown after adding to the tree, so the preview is ready when it draws.
                view.Show(racer, skin, false);
            }
    }

    void NewPalette()
    {
        var name = SkinPaletteEdit.Name("palette", _book.Palettes.Keys);
        var ramp = SkinRamp.Parse(["#2a1a4a", "#7a4ab0", "#e0a0ff", "#fff4ff"]);
        // A colour dragged a moment ago lands on its own palette first.
        if (_writeAt >= 0) WritePending();
        // Picked before the write, so the Show the write leads to selects the new palette.
        _picked = name;
        Write("New palette " + name, t => SkinPaletteEdit.Set(t, name, ramp));
    }

    void Rename(string wanted)
    {
        // Blank or unchanged names are ignored; this also runs on every focus loss, so it must be
        // cheap to repeat.
        if (_picked is not { } from || wanted == from || wanted.Trim().Length == 0) return;

        // The palette's own old name is left out of the taken names, so a rename back to a
        // near-identical name isn't made unique against itself.
        var to = SkinPaletteEdit.Name(wanted, _book.Palettes.Keys.Where(k => k != from));
        // A drag waiting on its write still means the old name.
        if (_writeAt >= 0) WritePending();
        // Picked follows the new name before the write so Show finds it in the rewritten book.
        _picked = to;
        Write("Rename palette " + from + " to " + to, t => SkinPaletteEdit.Rename(t, from, to));
    }

    void Delete()
    {
        if (_picked is not { } name) return;

        // A drag waiting to write to a palette about to go is dropped, not written.
        _writeAt = -1;
        _pending = null;
        _picked = null;
        Write("Delete palette " + name, t => SkinPaletteEdit.Remove(t, name));
    }

    /// <summary>A new palette of a picture's main colours – dark to light,
    /// like a skin's own palette from a picture.</summary>
    public void FromPicture(string path)
    {
        // The spin box keeps the count between 3 and 8.
        var pic = Colours(path, (int)_count.Value);
        if (pic is not { } got) { _error.Text = "Couldn't read " + path + " as a picture."; return; }

        _picture.Texture = got.Texture;
        _picture.GetParent<Control>().Visible = true;
        // The file name, made unique among existing palettes, names the new palette; e.g.
        // "sunset.png" gives "sunset" or a variant if taken.
        var name = SkinPaletteEdit.Name(
            System.IO.Path.GetFileNameWithoutExtension(path), _book.Palettes.Keys);
        _picked = name;
        Write("Palette " + name + " from a picture",
            t => SkinPaletteEdit.Set(t, name, SkinRamp.Even(got.Colours)));
    }

    /// <summary>A picture's main colours, dark to light.</summary>
    public static (uint[] Colours, ImageTexture Texture)? Colours(string path, int count)
    {
        var image = Image.LoadFromFile(path);
        if (image is null || image.IsEmpty()) return null;
        // The texture is made before the convert and resize, so the preview shows the full picture
        // while the colours come from the small copy.
        var texture = ImageTexture.CreateFromImage(image);

        // Rgba8 fixes the layout to four bytes a pixel for the colour reader.
        image.Convert(Image.Format.Rgba8);
        // At most 160 pixels a side is plenty for a ramp and keeps a click cheap.
        var big = Math.Max(image.GetWidth(), image.GetHeight());
        // Scales the longer side to 160 and keeps the ratio; e.g. 1920×1080 becomes 160×90. Each
        // side is at least 1, so a very thin picture is never sized to zero.
        if (big > 160) image.Resize(Math.Max(1, image.GetWidth() * 160 / big), Math.Max(1, image.GetHeight() * 160 / big));

        return (SkinPalettes.FromPicture(image.GetData(), image.GetWidth(), image.GetHeight(), count), texture);
    }

    /// <summary>Asks for a picture on disk and passes its path on.</summary>
    public static void AskPicture(Node owner, Action<string> got)
    {
        var dialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenFile,
            Access = FileDialog.AccessEnum.Filesystem,
            Title = "Take colours from a picture",
            Filters = ["*.png, *.jpg, *.jpeg, *.webp ; Pictures"],
            UseNativeDialog = true,
        };
        // The dialog frees itself on either choice; a dialog left open stays a child of owner.
        dialog.FileSelected += path => { got(path); dialog.QueueFree(); };
        dialog.Canceled += dialog.QueueFree;
        owner.AddChild(dialog);
        dialog.PopupCentered(new(900, 600));
    }
}
