/*
 * Shows one racer's sprite art with each pixel colour tinted by the part it belongs to. A colour
 * can be picked by clicking it and then moved into another part, into a new part, or have its part
 * renamed, and one part can be lit on a frame of each of the racer's pictures. Show loads the
 * racer and its picture list, PickPicture works out the frames, and Repaint builds the tinted and
 * blinking textures that _Process swaps on the canvas; Chips and Across rebuild their buttons from
 * the current parts. A colour here is a pair of normal and shiny RGB values, so one normal colour
 * with two shiny colours counts as two colours. Every edit goes through Edit, which writes the
 * racer's parts file and the shared parts.json in one labelled workspace edit and shows any
 * failure in the error label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;
using SC = TorsaTec.Design.Skins.SkinColour;
using SP = TorsaTec.Design.Skins.SkinParts;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The middle pane. Flat colours are invisible as colours: once one part
/// paints the shirt the body and the jacket are the same pink and nothing
/// anyone does can ever mean the body. So the parts are drawn here, in a
/// colour of their own, and a colour is moved by clicking it and then the
/// part it should be in.
///
/// A move writes the racer's parts file and tools/skins/parts.json, so the next
/// bake paints it that way and every skin of this racer follows.
/// </summary>
public partial class SkinPartsView : VBoxContainer
{
	/// <summary>
	/// The app whose workspace takes the edits and whose toasts report them; it must be set before
	/// any edit, since MoveTo, Rename and Edit use it without a null check.
	/// </summary>
	public DesignerApp? App { get; set; }

	private OptionButton _picture = null!;
	private Label _frame = null!;
	private Label _info = null!;
	private CheckButton _tint = null!;
	private PartCanvas _canvas = null!;
	private Label _paintedHeading = null!;
	private TextureRect _painted = null!;
	private HFlowContainer _parts = null!;
	private HFlowContainer _acrossParts = null!;
	private HFlowContainer _thumbs = null!;
	private Label _across = null!;
	/// <summary>
	/// Index of the part lit on every picture; -1 means none is chosen yet, and Across then falls
	/// back to the biggest colour part.
	/// </summary>
	private int _focus = -1;
	/// <summary>
	/// One frame of each picture for the across view, each with a short label; it is rebuilt only
	/// when the racer changes.
	/// </summary>
	private List<(string Key, SkinPicture Picture, (int, int, int, int) Cell)> _all = new();
	/// <summary>
	/// Pixel counts per part index, then per picture label, as returned by SkinPartsAcross.Count.
	/// </summary>
	private Dictionary<int, Dictionary<string, int>> _allCounts = new();
	private SkinBook _book = new([]);
	private Label _error = null!;
	private LineEdit _newName = null!;
	private LineEdit _rename = null!;
	private Button _start = null!;
	private Button _renameButton = null!;

	private SkinSources? _art;
	private Species? _species;
	private Skin? _skin;
	private SkinParts? _partsOf;
	/// <summary>
	/// Pixel count of each colour pair over all of the racer's race sheets. It is shown in the info
	/// line and passed to the move and rename edits, and is refreshed only when the racer changes.
	/// </summary>
	private Dictionary<ulong, int> _race = new();
	/// <summary>
	/// Pixel counts of each colour pair in the current picture only.
	/// </summary>
	private Dictionary<ulong, int> _counts = new();
	private SkinPicture? _pic;
	private readonly List<string> _pictures = [];
	/// <summary>
	/// The frames of the current picture that have something drawn, or all of them when none do;
	/// _cell indexes into this list.
	/// </summary>
	private List<(int X, int Y, int W, int H)> _cells = new();
	private int _cell;
	/// <summary>
	/// The picked colour pair, null until a body pixel is clicked and cleared again when the racer
	/// changes.
	/// </summary>
	private ulong? _pair;
	/// <summary>
	/// The tinted frame, plus the same frame with the picked colour inverted; _Process alternates
	/// between the two.
	/// </summary>
	private Texture2D? _still;
	private Texture2D? _blink;
	private double _blinkTime;

	// The tints the parts are drawn in; lines and neutrals get their own.
	private static readonly Color[] Tints =
	[
		new("e6194b"), new("3cb44b"), new("4363d8"), new("f58231"), new("911eb4"), new("42d4f4"),
		new("f032e6"), new("bfef45"), new("469990"), new("9a6324"), new("ffe119"), new("800000"),
	];

	private static readonly Color LineTint = new("2b2d42");
	private static readonly Color NeutralTint = new("c8ccd4");
	/// <summary>
	/// A name is one lower-case letter followed by up to 23 letters, digits or hyphens, so 1 to 24
	/// characters in all. Input is trimmed and lower-cased before the test, so " Chest" passes as
	/// "chest", while "2arm" and "left arm" fail.
	/// </summary>
	private static readonly Regex PartName = new(@"^[a-z][a-z0-9-]{0,23}$", RegexOptions.Compiled);

	public override void _Ready()
	{
		AddThemeConstantOverride("separation", 10);

		// A row of pictures: every race sheet, the portrait, the cutaway emotions.
		var pick = new HBoxContainer();
		pick.AddThemeConstantOverride("separation", 8);
		_picture = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "Which picture of the racer to look at" };
		// Show's Add fills the picture list and the option items in the same order, so the
		// selected index is also the index into _pictures.
		_picture.ItemSelected += _ => PickPicture(_pictures[_picture.Selected]);
		pick.AddChild(_picture);
		pick.AddChild(Small("◀", () => Step(-1), "The frame before"));
		_frame = DesignerTheme.Text("", DesignerTheme.Semi, 14, DesignerTheme.Soft);
		_frame.VerticalAlignment = VerticalAlignment.Center;
		pick.AddChild(_frame);
		pick.AddChild(Small("▶", () => Step(1), "The next frame"));
		_tint = new CheckButton
		{
			Text = "Tint parts", ButtonPressed = true, FocusMode = Control.FocusModeEnum.None,
			TooltipText = "Each part in a colour of its own; colours no part knows checkered",
		};
		_tint.Toggled += _ => Repaint();
		pick.AddChild(_tint);
		AddChild(pick);

		// The picture as found, and the same picture painted.
		var pictures = new HBoxContainer();
		pictures.AddThemeConstantOverride("separation", 12);

		_canvas = new PartCanvas { CustomMinimumSize = new Vector2(400, 400), SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_canvas.Hovered += p => ShowInfo(p);
		_canvas.Clicked += Pick;
		pictures.AddChild(_canvas);

		var side = new VBoxContainer();
		_paintedHeading = DesignerTheme.Heading("");
		side.AddChild(_paintedHeading);
		_painted = new TextureRect
		{
			CustomMinimumSize = new Vector2(200, 200),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
		};
		side.AddChild(_painted);
		pictures.AddChild(side);
		AddChild(pictures);

		_info = DesignerTheme.Wrap("", DesignerTheme.Semi, 14, DesignerTheme.Ink);
		AddChild(_info);

		AddChild(DesignerTheme.Heading("Move the picked colour to"));
		_parts = DesignerTheme.Flow(6);
		AddChild(_parts);

		// A part on its own: a name for it starts it, a name for the picked
		// colour's part renames it.
		var take = new GridContainer { Columns = 2 };
		take.AddThemeConstantOverride("h_separation", 8);
		take.AddThemeConstantOverride("v_separation", 6);
		_newName = new LineEdit { PlaceholderText = "new part name, like chest", SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_newName.TextSubmitted += _ => StartPart();
		take.AddChild(_newName);
		_start = Small("Start a part with it", StartPart, "Moves the picked colour into a new part of that name");
		take.AddChild(_start);
		_rename = new LineEdit { PlaceholderText = "a new name for its part", SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_rename.TextSubmitted += _ => Rename();
		take.AddChild(_rename);
		_renameButton = Small("Rename its part", Rename, "Gives the picked colour's part a new name");
		take.AddChild(_renameButton);
		AddChild(take);

		_error = DesignerTheme.Wrap("", DesignerTheme.Semi, 14, DesignerTheme.Bad);
		AddChild(_error);
		AddChild(DesignerTheme.Wrap(
			"Click a pixel to pick its colour, then a part to move it there. A fix changes this racer's parts file and tools/skins/parts.json together, so the next bake keeps it. Undo takes it back.",
			DesignerTheme.Medium, 13, DesignerTheme.Muted));

		// The same thing over a whole skin: every picture one part lights up on,
		// so a shirt is seen to be left only off the arms rather than read as all
		// of them or none of them.
		AddChild(DesignerTheme.Heading("A part on every picture"));
		AddChild(DesignerTheme.Wrap(
			"Pick a part to see it lit on each of the racer's pictures. A skin paints a part the same everywhere, so it should be the same bit of the body on each.",
			DesignerTheme.Medium, 13, DesignerTheme.Muted));
		_acrossParts = DesignerTheme.Flow(4);
		AddChild(_acrossParts);
		_thumbs = DesignerTheme.Flow(10);
		AddChild(_thumbs);
		_across = DesignerTheme.Wrap("", DesignerTheme.Semi, 14, DesignerTheme.Ink);
		AddChild(_across);
	}

	public Control Thumbs => _thumbs;

	/// <summary>A chip for picking a part to light up on every picture.</summary>
	public Button? AcrossChip(string part) =>
		_acrossParts.GetChildren().OfType<Button>().FirstOrDefault(b => !b.IsQueuedForDeletion() && b.Text == part);

	public PartCanvas Canvas => _canvas;
	public Control Painted => _painted;

	/// <summary>A part's chip, for the dry checks; colours live on them too.</summary>
	public Button? ChipFor(string part) => _parts.GetChildren().OfType<Button>()
		.FirstOrDefault(b => !b.IsQueuedForDeletion() && b.Text.StartsWith(part + " ", StringComparison.Ordinal));

	/// <summary>Where on the canvas a part is, for a check that can only be done by eye.</summary>
	public Vector2? PointOf(string part)
	{
		// Returns null when there is no picture, no part of that name, or no frame to search.
		if (_pic is null || _partsOf?.Named(part) is not { } want || _cells.Count == 0)
		{
			return null;
		}

		// The pixels of the part whose four neighbours are of it too; the one
		// nearest their middle is the point.
		var (cx, cy, cw, ch) = _cells[_cell];
		// Only interior pixels are tested. The one-pixel margin inside the frame keeps each of the
		// four neighbour tests within the cell.
		var centre = new List<Vector2I>();
		for (var y = cy + 1; y < cy + ch - 1; y++)
		{
			for (var x = cx + 1; x < cx + cw - 1; x++)
			{
				bool Of(int x, int y) => OnBody(new(x, y)) && _partsOf.PartOf.TryGetValue(PairAt(x, y), out var p) && p == want.Index;

				if (Of(x, y) && Of(x + 1, y) && Of(x - 1, y) && Of(x, y + 1) && Of(x, y - 1))
				{
					centre.Add(new(x, y));
				}
			}
		}

		if (centre.Count == 0)
		{
			return null;
		}

		// The mean of the interior pixels can fall outside a curved or split part, so the interior
		// pixel nearest to it is returned instead. For interior pixels (2,2), (3,2) and (10,2) the
		// mean is (5,2), and (3,2) becomes the point.
		var mid = centre.Aggregate(Vector2.Zero, (a, p) => a + p) / centre.Count;
		return _canvas.PointAt(centre.MinBy(p => ((Vector2)p).DistanceSquaredTo(mid)));
	}

	private static Button Small(string text, Action pressed, string tip)
	{
		var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, TooltipText = tip };
		b.Pressed += pressed;
		return b;
	}

	// -- the picture --

	public void Show(SkinSources art, Species species, Skin? skin, SkinBook book)
	{
		// A new racer is one whose key differs from the last, which includes the first call while
		// _species is still null. Only then are the picture list, the race-sheet counts and the
		// pick reset.
		var race = _species?.Key != species.Key;
		_art = art;
		_species = species;
		_skin = skin;
		_book = book;
		// Parts are reloaded on every call, even for the same racer, so a move or rename shows up
		// the next time Show runs.
		_partsOf = art.Parts(species.Sprite);
		if (race)
		{
			_race = art.RaceCounts(species.Sprite);
			_pair = null;
			_pictures.Clear();
			_picture.Clear();
			// The list is built in a set order: race sheets, then the portrait, then the cutaway
			// emotions the racer has in SkinSweep's order, then battle art. A picture the racer
			// lacks simply gets no entry.
			foreach (var (e, _, _) in art.RaceSheets(species.Sprite))
			{
				Add("race:" + e, "Race: " + e);
			}

			if (art.Portrait(species.Sprite) is not null)
			{
				Add("portrait", "Portrait");
			}

			foreach (var e in SkinSweep.CutawayEmotions.Where(e => art.Emotions(species.Sprite).Contains(e)))
			{
				Add("emotion:" + e, "Cutaway: " + e);
			}

			if (art.Battle(species.Id, null) is not null)
			{
				Add("battle", "Cutaway art");
			}

			// Opens on the walk sheet. When there is none, IndexOf gives -1 and Max turns it into
			// the first picture.
			var i = Math.Max(0, _pictures.IndexOf("race:Walk"));
			_picture.Select(i);
			PickPicture(_pictures.Count > 0 ? _pictures[i] : "");
		}
		else
		{
			// The same racer keeps its picture and frame; a Selected of -1 falls back to the first
			// picture.
			PickPicture(_pictures.Count > 0 ? _pictures[Math.Max(0, _picture.Selected)] : "", keepCell: true);
		}

		// Chips and Across run after the picture is chosen. _focus is reset before Across so that
		// a new racer starts on its own biggest colour part rather than on an index left from the
		// last racer.
		Chips();
		if (race)
		{
			_focus = -1;
		}

		Across(race);

		void Add(string key, string label)
		{
			_pictures.Add(key);
			_picture.AddItem(label);
		}
	}

	private void PickPicture(string name, bool keepCell = false)
	{
		if (_species is null)
		{
			return;
		}

		// Each key carries its picture after a prefix: "race:Walk" loads the Walk sheet, and
		// "emotion:" is stripped as eight characters. An unknown or empty key leaves no picture,
		// and Repaint then blanks the canvas.
		_pic = name switch
		{
			"portrait" => _art!.Portrait(_species.Sprite),
			"battle" => _art!.Battle(_species.Id, null),
			_ when name.StartsWith("race:") => _art!.Race(_species.Sprite, name[5..]),
			_ when name.StartsWith("emotion:") => _art!.Emotion(_species.Sprite, name[8..]),
			_ => null,
		};
		_counts = _pic is null ? new Dictionary<ulong, int>() : SkinPainter.Count(_pic);

		// A picture's frames are its cells, or the whole of it when it has none.
		// Frames with nothing drawn in them are skipped unless every one is empty.
		var cells = _pic?.Cells is { Count: > 0 } made ? made.ToList() : _pic is not null ? [(0, 0, _pic.Width, _pic.Height)] : new List<(int, int, int, int)>();
		_cells = cells.Where(Drawn).ToList();
		if (_cells.Count == 0)
		{
			_cells = cells;
		}
		if (!keepCell)
		{
			_cell = 0;
		}
		// Clamping keeps a kept frame index valid when the new picture has fewer frames; with no
		// frames it becomes 0 and Repaint blanks the canvas.
		_cell = Math.Clamp(_cell, 0, Math.Max(0, _cells.Count - 1));
		Repaint();
	}

	private bool Drawn((int X, int Y, int W, int H) cell)
	{
		// A cell counts as drawn when any pixel in it, clipped to the picture, has an alpha of at
		// least 128, the same threshold OnBody uses.
		for (var y = cell.Y; y < cell.Y + cell.H && y < _pic!.Height; y++)
		{
			for (var x = cell.X; x < cell.X + cell.W && x < _pic.Width; x++)
			{
				if (_pic.Normal[(y * _pic.Width + x) * 4 + 3] >= 128)
				{
					return true;
				}
			}
		}

		return false;
	}

	private void Step(int by)
	{
		if (_cells.Count == 0)
		{
			return;
		}

		// Wraps in both directions, and the extra add and modulo keep a negative remainder in
		// range. With 4 frames, stepping back from frame 0 gives ((-1 % 4) + 4) % 4 = 3.
		_cell = ((_cell + by) % _cells.Count + _cells.Count) % _cells.Count;
		Repaint();
	}

	// The picked colour blinks on the canvas so it can be found.
	public override void _Process(double delta)
	{
		// Blinks only while a colour is picked and the view is shown.
		if (!_pair.HasValue || !IsVisibleInTree())
		{
			return;
		}

		_blinkTime += delta;
		// Swaps textures every 0.4 seconds. At 0.5 s, 0.5 / 0.4 = 1.25 truncates to 1, which is
		// odd, so the lit frame shows.
		_canvas.Texture = (int)(_blinkTime / 0.4) % 2 == 0 ? _still : _blink;
		_canvas.QueueRedraw();
	}

	private void Repaint()
	{
		if (_pic is null || _cells.Count == 0 || _partsOf is null)
		{
			// With nothing to show, all three textures are dropped so that _Process cannot bring
			// an old frame back.
			_canvas.Texture = _still = _blink = null;
			_canvas.QueueRedraw();
			_frame.Text = "";
			return;
		}

		var cell = _cells[_cell];
		_frame.Text = $"Frame {_cell + 1} of {_cells.Count}";
		_still = Texture(cell, false);
		// Without a pick the lit frame would equal the still one, so it is not built a second
		// time.
		_blink = _pair.HasValue ? Texture(cell, true) : _still;
		_canvas.Texture = _still;
		_canvas.Cell = cell;
		_canvas.QueueRedraw();

		_paintedHeading.Text = _skin is null ? "" : "IN " + _skin.Name.ToUpperInvariant();
		_painted.Visible = _skin is not null;
		if (_skin is not null)
		{
			// The skin is painted over the whole picture and then cropped to the frame, so the
			// preview lines up with the frame on the canvas.
			var painted = new SkinImage(SkinPainter.Paint(_skin.Recipe, _partsOf, _pic!), _pic!.Width, _pic.Height).Crop(cell);
			_painted.Texture = ImageTexture.CreateFromImage(
				Image.CreateFromData(painted.Width, painted.Height, false, Image.Format.Rgba8, painted.Rgba));
		}

		// A hole is a colour pair in this picture that no part claims; holes are drawn checkered.
		var holes = _counts.Keys.Count(p => !_partsOf.PartOf.ContainsKey(p));
		if (_pair.HasValue)
		{
			// With a pick, the info line describes the picked colour instead of giving the hole
			// count.
			ShowInfo(null);
		}
		else
		{
			_info.Text = holes == 0
				? "Every colour in this picture has a part. Click a pixel to pick its colour."
				: $"{holes} colours in this picture have no part (checkered). Click one to give it a part.";
		}
	}

	/// <summary>The picture, one frame of it, with its parts tinted.</summary>
	private Texture2D Texture((int X, int Y, int W, int H) cell, bool lit)
	{
		// Pixels outside the picture stay transparent, and transparent or backdrop pixels keep
		// their own colour.
		var p = _pic!;
		var rgba = new byte[cell.W * cell.H * 4];
		for (var y = 0; y < cell.H; y++)
		{
			for (var x = 0; x < cell.W; x++)
			{
				var sx = cell.X + x;
				var sy = cell.Y + y;
				var i = (sy * p.Width + sx) * 4;
				var o = (y * cell.W + x) * 4;
				if (sx >= p.Width || sy >= p.Height)
				{
					continue;
				}

				var c = new Color(p.Normal[i] / 255f, p.Normal[i + 1] / 255f, p.Normal[i + 2] / 255f, p.Normal[i + 3] / 255f);
				if (c.A8 >= 128 && p.Backdrop?[sx, sy] != true)
				{
					var mine = PairAt(sx, sy);
					if (!_partsOf.PartOf.TryGetValue(mine, out var part))
					{
						// A colour no part knows is checkered when tinting is on. It is also
						// checkered when it is the picked colour with tinting off, so a picked
						// hole can still be seen.
						if (_tint.ButtonPressed || mine == _pair)
						{
							c = (x + y) % 2 == 0 ? Colors.White : Colors.Black;
						}
					}
					else if (_tint.ButtonPressed)
					{
						// Known colours are blended 65% toward their part's tint, which keeps a
						// trace of the shading; the picked colour takes the tint in full.
						c = c.Lerp(Tint(_partsOf.Parts[part]), mine == _pair ? 1f : 0.65f);
					}

					if (mine == _pair && lit)
					{
						// In the lit frame the picked colour turns black on light pixels and white
						// on dark ones, so it stands out whatever tint is under it.
						c = c.Luminance > 0.5f ? Colors.Black : Colors.White;
					}
				}

				rgba[o] = (byte)c.R8;
				rgba[o + 1] = (byte)c.G8;
				rgba[o + 2] = (byte)c.B8;
				rgba[o + 3] = (byte)c.A8;
			}
		}

		return ImageTexture.CreateFromImage(
			Image.CreateFromData(cell.W, cell.H, false, Image.Format.Rgba8, rgba));
	}

	private ulong PairAt(int x, int y)
	{
		var i = (y * _pic!.Width + x) * 4;
		// Packs the normal and shiny RGB at a pixel into 24-bit values and joins them with
		// SkinPainter.Pair; that pair keys PartOf, _counts and _race. ShowInfo reads the normal
		// colour back from bits 24 to 47 and the shiny colour from the low 24 bits.
		var n = (uint)(_pic.Normal[i] << 16 | _pic.Normal[i + 1] << 8 | _pic.Normal[i + 2]);
		var s = (uint)(_pic.Shiny[i] << 16 | _pic.Shiny[i + 1] << 8 | _pic.Shiny[i + 2]);
		return SkinPainter.Pair(n, s);
	}

	/// <summary>
	/// Line and neutral parts get set tints. Other parts cycle through the twelve tints by index,
	/// so parts 0 and 12 share a colour.
	/// </summary>
	private static Color Tint(SkinPart part) => part.Role switch
	{
		"line" => LineTint,
		"neutral" => NeutralTint,
		_ => Tints[part.Index % Tints.Length],
	};

	/// <summary>
	/// A body pixel is inside the picture, at least half opaque and not marked as backdrop. Only
	/// body pixels are described on hover or can be picked.
	/// </summary>
	private bool OnBody(Vector2I at) =>
		_pic is not null && at.X >= 0 && at.Y >= 0 && at.X < _pic.Width && at.Y < _pic.Height &&
		_pic.Normal[(at.Y * _pic.Width + at.X) * 4 + 3] >= 128 && _pic.Backdrop?[at.X, at.Y] != true;

	// -- picking --

	private void ShowInfo(Vector2I? hover)
	{
		if (_partsOf is null || _pic is null)
		{
			return;
		}

		// A hover over the body describes that colour; otherwise, including off the body, the
		// picked colour is described.
		var c = hover is { } h && OnBody(h) ? PairAt(h.X, h.Y) : _pair;
		if (c is not { } colour)
		{
			_info.Text = _pair.HasValue ? "" : "Click a pixel to pick its colour.";
			return;
		}

		var n = $"#{colour >> 24 & 0xFFFFFF:x6}";
		var s = $"#{colour & 0xFFFFFF:x6}";
		var part = _partsOf.PartOf.TryGetValue(colour, out var i) ? _partsOf.Parts[i].Name : "no part";
		// Both counts default to 0 for a colour that the picture or the race sheets lack.
		var here = _counts.GetValueOrDefault(colour);
		var sheets = _race.GetValueOrDefault(colour);
		_info.Text =
			$"{(colour == _pair ? "Picked" : "Under the mouse")}: {n}, shiny {s} · {part} · {here} px here, {sheets} px in the race sheets";
	}

	private void Pick(Vector2I at)
	{
		if (!OnBody(at))
		{
			return;
		}

		// Resetting the blink time makes the blink start on the still frame.
		_pair = PairAt(at.X, at.Y);
		_blinkTime = 0;
		_error.Text = "";
		Repaint();
		Chips();
		// A picked colour that already has a part also focuses that part in the across view; a
		// hole leaves the focus as it was.
		if (_partsOf is not null && _partsOf.PartOf.TryGetValue(_pair.Value, out var part))
		{
			_focus = part;
			Across(false);
		}
	}

	/// <summary>One part on every picture the racer has, so a part can be seen
	/// once instead of one picture at a time: a shirt left off an arm on the
	/// race sheets is where an adult base would show through on a child racer,
	/// and nothing in one picture says so.</summary>
	private void Across(bool newRacer)
	{
		if (_species is null || _partsOf is null)
		{
			return;
		}

		// One frame of each picture: for the walk sheet the first drawn frame of
		// its third row, for cutaway art its first drawn cell.
		if (newRacer || _all.Count == 0)
		{
			// The set of pictures is kept between calls for the same racer; only the counts below
			// are worked out again.
			_all.Clear();
			if (_art!.Race(_species.Sprite, "Walk") is { } walk && walk.Cells is { Count: > 0 } cells)
			{
				var size = cells[0].H;
				// The third row of the walk sheet is found by y, using the first cell's height as
				// the row height, so with 32-pixel cells it is the cells at y = 64. When no cell
				// in that row is drawn, the first cell is used.
				var pick = cells.Where(c => c.Y == 2 * size).ToList();
				var interesting = pick.FirstOrDefault(c => Drawn(walk, c), cells[0]);
				_all.Add(("Race", walk, interesting));
			}

			if (_art.Portrait(_species.Sprite) is { } portrait)
			{
				_all.Add(("Portrait", portrait, (0, 0, portrait.Width, portrait.Height)));
			}

			foreach (var e in SkinSweep.CutawayEmotions.Where(e => _art.Emotions(_species.Sprite).Contains(e)))
			{
				if (_art.Emotion(_species.Sprite, e) is { } p)
				{
					_all.Add((e, p, (0, 0, p.Width, p.Height)));
				}
			}

			if (_art.Battle(_species.Id, null) is { } battle)
			{
				// Cutaway art with cells uses its first drawn cell, or else its first cell;
				// cutaway art without cells is one whole frame.
				var cell = battle.Cells is { Count: > 0 } c ? c.FirstOrDefault(x => Drawn(battle, x), c[0]) : (0, 0, battle.Width, battle.Height);
				_all.Add(("Cutaway art", battle, cell));
			}
		}
		// Counts are redone on every call, because a move changes which part each colour belongs
		// to even when the pictures stay the same.
		_allCounts = SkinPartsAcross.Count(_partsOf, _all.Select(a => (a.Key, a.Picture)));

		if (_focus < 0 || _focus >= _partsOf.Parts.Count)
		{
			// A focus out of range, from a new racer or a shorter part list, falls back to the
			// colour-role part with the largest share, or to index 0 when there is none.
			_focus = _partsOf.Parts.Where(p => p.Role == "colour").OrderByDescending(p => p.Share)
					.Select(p => p.Index).DefaultIfEmpty(0).First();
		}

		foreach (var child in _acrossParts.GetChildren())
		{
			// QueueFree removes the old buttons only at the end of the frame, which is why the
			// chip lookups skip nodes queued for deletion.
			child.QueueFree();
		}
		// Line parts get no chip in the across view.
		foreach (var part in _partsOf.Parts.Where(p => p.Role != "line"))
		{
			var colour = Tint(part);
			var button = new Button
			{
				Text = part.Name,
				Icon = SkinControls.Strip(SkinRamp.Even([SC.Parse(colour.ToHtml(false))]), 12, 12),
				ToggleMode = true,
				ButtonPressed = part.Index == _focus,
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = "Light " + part.Name + " on every picture",
			};
			// Copies the index into a local so each button's handler keeps its own part.
			var at = part.Index;
			button.Pressed += () =>
			{
				_focus = at;
				Across(false);
			};
			_acrossParts.AddChild(button);
		}

		foreach (var child in _thumbs.GetChildren())
		{
			child.QueueFree();
		}
		foreach (var (key, p, cell) in _all)
		{
			var holder = new VBoxContainer();
			holder.AddThemeConstantOverride("separation", 2);
			var picture = new TextureRect
			{
				CustomMinimumSize = new Vector2(120, 120),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
				Texture = Lit(p, cell, _focus),
				TooltipText = key,
			};
			var frame = new PanelContainer();
			frame.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Well, 6, 4, 4));
			frame.AddChild(picture);
			holder.AddChild(frame);
			// A focus part with no entry, or a picture it has no pixels on, shows "not on it" in
			// the warning colour.
			var count = _allCounts.TryGetValue(_focus, out var counts) ? counts.GetValueOrDefault(key) : 0;
			holder.AddChild(DesignerTheme.Text(key + " · " + (count == 0 ? "not on it" : $"{count} px"),
				DesignerTheme.Semi, 13, count == 0 ? DesignerTheme.Bad : DesignerTheme.Soft));
			_thumbs.AddChild(holder);
		}

		// For each part that SkinPartsAcross.Missing reports, the summary names the pictures it is
		// absent from, lower-cased and joined with "or".
		var missing = SkinPartsAcross.Missing(_partsOf, _allCounts);
		_across.Text = missing.Count == 0
			? "Every part shows on every picture."
			: string.Join("\n", missing.Select(m => m.Part.Name + ": not on the " + string.Join(" or ", m.Missing.Select(x => x.ToLowerInvariant())))) +
				"\nA part can be hidden on a picture (a tail behind the body). If it's there but in another part, pick it on that picture above and move it.";
	}

	/// <summary>A cell with its body in it, not the blank held frame a race sheet
	/// keeps below its two walk rows.</summary>
	private static bool Drawn(SkinPicture p, (int X, int Y, int W, int H) cell)
	{
		for (var y = cell.Y; y < cell.Y + cell.H && y < p.Height; y++)
		{
			for (var x = cell.X; x < cell.X + cell.W && x < p.Width; x++)
			{
				if (p.Normal[(y * p.Width + x) * 4 + 3] >= 128)
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>The picture with one part lit and everything else dimmed, a
	/// frame at a time.</summary>
	private Texture2D Lit(SkinPicture p, (int X, int Y, int W, int H) cell, int focus)
	{
		// Only body pixels are written, at full alpha; transparent, backdrop and out-of-picture
		// pixels stay transparent.
		var rgba = new byte[cell.W * cell.H * 4];
		for (var y = 0; y < cell.H; y++)
		{
			for (var x = 0; x < cell.W; x++)
			{
				var sx = cell.X + x;
				var sy = cell.Y + y;
				var o = (y * cell.W + x) * 4;
				if (sx >= p.Width || sy >= p.Height)
				{
					continue;
				}

				var i = (sy * p.Width + sx) * 4;
				if (p.Normal[i + 3] < 128 || p.Backdrop?[sx, sy] == true)
				{
					continue;
				}

				var n = (uint)(p.Normal[i] << 16 | p.Normal[i + 1] << 8 | p.Normal[i + 2]);
				var s = (uint)(p.Shiny[i] << 16 | p.Shiny[i + 1] << 8 | p.Shiny[i + 2]);
				var lit = _partsOf.PartOf.TryGetValue(SkinPainter.Pair(n, s), out var part) && part == focus;
				var c = new Color(p.Normal[i] / 255f, p.Normal[i + 1] / 255f, p.Normal[i + 2] / 255f, 1);
				if (!lit)
				{
					// Unlit pixels become a dark slate, lifted toward white by 35% of their own
					// luminance. A white pixel lands 35% of the way to white, and a black one
					// stays slate.
					c = new Color(0.16f, 0.17f, 0.20f, 1).Lerp(Colors.White, c.Luminance * 0.35f);
				}

				(rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3]) = ((byte)c.R8, (byte)c.G8, (byte)c.B8, (byte)255);
			}
		}

		return ImageTexture.CreateFromImage(
			Image.CreateFromData(cell.W, cell.H, false, Image.Format.Rgba8, rgba));
	}
	private void Chips()
	{
		foreach (var child in _parts.GetChildren())
		{
			child.QueueFree();
		}

		if (_partsOf is null)
		{
			return;
		}

		// The index of the part holding the picked colour, or -1 when nothing is picked or the
		// colour is a hole.
		var here = _pair is { } c && _partsOf.PartOf.TryGetValue(c, out var i) ? i : -1;
		foreach (var part in _partsOf.Parts)
		{
			var colour = Tint(part);
			var button = new Button
			{
				Text = $"{part.Name} · {Math.Round(part.Share * 100, 1)}%",
				FocusMode = Control.FocusModeEnum.None,
				Disabled = !_pair.HasValue || part.Index == here,
				TooltipText = part.Index == here
					? "The picked colour is in this part"
					: $"Move the picked colour to {part.Name} ({part.Role} part)",
			};
			// Each chip is drawn in its part's tint, lighter on hover and darker when pressed. The
			// disabled style passes the ink colour only for the picked colour's current part.
			button.AddThemeStyleboxOverride("normal", DesignerTheme.Box(colour, 6, 9, 3));
			button.AddThemeStyleboxOverride("hover", DesignerTheme.Box(colour.Lightened(0.15f), 6, 9, 3));
			button.AddThemeStyleboxOverride("pressed", DesignerTheme.Box(colour.Darkened(0.15f), 6, 9, 3));
			button.AddThemeStyleboxOverride("disabled",
				DesignerTheme.Box(colour, 6, 9, 3, part.Index == here ? DesignerTheme.Ink : null, 3));
			foreach (var key in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_disabled_color" })
			{
				// DesignerTheme.TextOn picks the text colour against the chip colour, and the same
				// colour is used in every button state.
				button.AddThemeColorOverride(key, DesignerTheme.TextOn(colour));
			}

			var name = part.Name;
			// The handler binds the part's name, since the move edits take a part name.
			button.Pressed += () => MoveTo(name);
			_parts.AddChild(button);
		}

		// Starting a part needs only a pick, while renaming needs the picked colour to be in a
		// part.
		_start.Disabled = !_pair.HasValue;
		_renameButton.Disabled = here < 0;
		_rename.PlaceholderText = here < 0 ? "a new name for its part" : "a new name for " + _partsOf.Parts[here].Name;
	}

	// -- the edits --

	private void MoveTo(string part)
	{
		// Does nothing without a racer or a pick. The part may be an existing name or, when called
		// from StartPart, a new one.
		if (_species is not { } species || _pair is not { } pair)
		{
			return;
		}

		var file = SkinSources.PartsFile(species.Sprite);
		// Both files are read and written inside one workspace edit under one label, so the
		// racer's file and parts.json change together.
		Edit($"{species.Name}: {SkinPartsEdit.Named(pair)} to {part}", () =>
		{
			App!.Workspace.Write(file, SkinPartsEdit.Move(App.Workspace.Read(file), pair, part, _race));
			App.Workspace.Write("tools/skins/parts.json",
				SkinPartsEdit.RecordMove(App.Workspace.Read("tools/skins/parts.json"), species.Id, pair, part));
		});
	}

	private void StartPart()
	{
		// The name is cleaned first, so the checks and the new part see the same text.
		var name = _newName.Text.Trim().ToLowerInvariant();
		if (!_pair.HasValue || _partsOf is null)
		{
			return;
		}

		if (!PartName.IsMatch(name))
		{
			_error.Text = "A part's name is a short word in small letters (digits and - are fine), like chest.";
			return;
		}

		// An existing name is refused, because moving a colour into that part is what its chip
		// already does.
		if (_partsOf.Named(name) is not null)
		{
			_error.Text = "There already is a part called " + name + ": click its chip to move the colour there.";
			return;
		}

		// The box is cleared before the edit runs, even if the edit then fails.
		_newName.Text = "";
		MoveTo(name);
	}

	private void Rename()
	{
		if (_species is not { } species || _partsOf is null || _pair is not { } pair || !_partsOf.PartOf.TryGetValue(pair, out var here))
		{
			return;
		}

		var from = _partsOf.Parts[here].Name;
		var to = _rename.Text.Trim().ToLowerInvariant();
		if (!PartName.IsMatch(to))
		{
			_error.Text = "A part's name is a short word in small letters (digits and - are fine), like chest.";
			return;
		}

		if (_partsOf.Named(to) is not null)
		{
			_error.Text = "There already is a part called " + to + ".";
			return;
		}

		// A part that any skin in the book names cannot be renamed. The message lists those skins,
		// reading "A and B paint x" or "A paints x".
		var skins = SkinPartsEdit.NamedBy(_book.Skins, species.Id, from);
		if (skins is { Count: > 0 })
		{
			_error.Text = string.Join(" and ", skins.Select(s => s.Name)) + " paint" + (skins.Count == 1 ? "s " : " ") +
				from + " by name, so it keeps its name. Move colours in or out of it instead.";
			return;
		}

		var file = SkinSources.PartsFile(species.Sprite);
		// The parts as they stand now are held in a local for the parts.json record, so the lambda
		// keeps them even if _partsOf is replaced before it runs.
		var parts = _partsOf;
		_rename.Text = "";
		Edit($"{species.Name}: {from} called {to}", () =>
		{
			App!.Workspace.Write(file, SkinPartsEdit.Rename(App.Workspace.Read(file), from, to));
			App.Workspace.Write("tools/skins/parts.json",
				SkinPartsEdit.RecordRename(App.Workspace.Read("tools/skins/parts.json"), species.Id, from, to, parts, _race));
		});
	}

	private void Edit(string label, Action change)
	{
		_error.Text = "";
		// App.Try reports whether the edit went through. On success a toast shows its label; on
		// failure the error label shows the problem, or nothing when there is none.
		if (App!.Try(() => App.Workspace.Edit(label, change), out var problem))
		{
			App.Toast(label);
		}
		else
		{
			_error.Text = problem ?? "";
		}
	}
}
