using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using TorsaTec.Career;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;

namespace TorsaTec.Game;

/// <summary>
/// A Pokémon's battle sprite with its Texture Packer placement data. The art ships trimmed:
/// each frame is a Rect2 on the sheet plus the corner it held in the untrimmed sprite, and
/// it is drawn mirrored unless asked to read from the left.
/// </summary>
public sealed class BattleSprite
{
	/// <summary>The same silhouette in plain white, for flashes.</summary>
	readonly Texture2D _white;
	/// <summary>The sheet as loaded.</summary>
	readonly Texture2D _sheet;
	/// <summary>Each pixel's identity colour, before any recolour touched it.</summary>
	readonly byte[] _keys = [];
	/// <summary>The skin's lit frames and particles, when the sprite was loaded with one.</summary>
	SkinRun? _skin;
	/// <summary>Each frame's Rect2 on the sheet and the spriteSourceSize corner holding it.</summary>
	readonly (Rect2 Source, Vector2 Corner)[] _frames;
	/// <summary>The sheet's pixels as RGBA8.</summary>
	readonly byte[] _pixels = [];
	/// <summary>The sheet's width in pixels, for indexing into the pixel data.</summary>
	readonly int _width;
	public readonly Vector2I Size;
	public int Count => _frames.Length;
	/// <summary>Reads the sheet's pixels; <paramref name="keys"/> carries identity colours over
	/// from the sprite this one was made from when they match in length.</summary>
	BattleSprite(Texture2D sheet, (Rect2 Source, Vector2 Corner)[] frames, Vector2I size, byte[]? keys = null)
	{
		(_sheet, _frames, Size) = (sheet, frames, size);
		var image = sheet.GetImage();
		// With no readable image, _pixels and _keys stay empty and _white stays unset. Draw then
		// returns early when asked for white, and the pixel queries answer null.
		if (image == null) return;
		image.Decompress(); image.Convert(Image.Format.Rgba8);
		_pixels = image.GetData();
		// Carried keys are used only when they have the same length as this sheet. Otherwise the
		// sheet's own bytes serve as keys. Sharing the array is fine because every method that
		// writes clones _pixels first, so the shared array never changes.
		_keys = keys != null && keys.Length == _pixels.Length ? keys : _pixels;
		_width = image.GetWidth();
		// The white copy keeps every pixel's alpha, so it covers exactly the silhouette.
		var white = (byte[])_pixels.Clone();
		for (int i = 0; i < white.Length; i += 4) { white[i] = white[i + 1] = white[i + 2] = 255; }
		_white = ImageTexture.CreateFromImage(Image.CreateFromData(_width, image.GetHeight(), false, Image.Format.Rgba8, white));
	}
	/// <summary>The battle sheet for a dex number from content/pokemon/battle (or its shiny
	/// folder), dressed in <paramref name="skin"/> when one is given. Null without the png or
	/// its frame json.</summary>
	public static BattleSprite? Load(int dex, bool shiny = false, Skin? skin = null)
	{
		var dir = shiny ? "res://content/pokemon/battle/shiny" : "res://content/pokemon/battle";
		var spr = $"{dir}/{dex}.png";
		// A missing png or json returns null before anything is loaded.
		if (!ResourceLoader.Exists(spr) || Frames(dir, dex) is not { } found) return null;
		var (frames, size) = found;
		var sprite = new BattleSprite(GD.Load<Texture2D>(spr), frames, size);
		if (skin == null) return sprite;
		// A skin paints its own sheet off the plain battle art, cut along the plain frames;
		// without the plain art or a painting the undressed sprite stands.
		var plain = $"res://content/pokemon/battle/{dex}.png";
		// The skin is painted from the plain art even for a shiny sprite, so the plain frames are
		// read. Without them the undressed sprite is returned.
		if (Frames("res://content/pokemon/battle", dex) is not { } plainFound)
			return sprite;
		var (plainFrames, plainSize) = plainFound;
		var cut = plainFrames.Select(f => ((int)f.Source.Position.X, (int)f.Source.Position.Y,
			(int)f.Source.Size.X, (int)f.Source.Size.Y)).ToList();
		// The painting is cut along the plain frames' sheet rects as (x, y, w, h).
		var dressed = SkinArt.Paint(plain, $"res://content/pokemon/battle/shiny/{dex}.png", dex.ToString("0000"), skin, SkinSurface.Battle, null, (_, _) => cut, "battle");
		if (dressed == null) return sprite;
		// Keys from the undressed sprite line up only when both sheets share frame rects and size.
		// Otherwise the painted sheet keys itself.
		var similar = plainSize == size && plainFrames.SequenceEqual(frames);
		var run = new BattleSprite(dressed.Texture, plainFrames, plainSize, similar ? sprite._pixels : null);
		// The skin's cutaway effect, when it has one, lights the painted frames and runs its particles.
		if (SkinFx.For(skin, dex.ToString("0000"), "cutaway") is { } fx)
			run._skin = new SkinRun(fx, dressed.Fx, run);
		return run;
	}

	/// <summary>A pokemon's sheet from ANY folder (shiny/, flavor/, a scenario's): its sidecar
	/// json packs it the same trimmed way. Null without the png or its json.</summary>
	public static BattleSprite? LoadFrom(string dir, int dex)
	{
		var spr = $"{dir}/{dex}.png";
		return ResourceLoader.Exists(spr) && Frames(dir, dex) is { } found
			? new BattleSprite(GD.Load<Texture2D>(spr), found.Item1, found.Item2)
			: null;
	}

	/// <summary>Texture Packer's frame list with each frame's place AS IS on the sheet (`frame`)
	/// and the corner in the sprite its source rect once held, sorted by frame name.
	/// null without a json or without frames.</summary>
	static ((Rect2 Source, Vector2 Corner)[], Vector2I)? Frames(string dir, int dex)
	{
		var json = $"{dir}/{dex}.json";
		if (!FileAccess.FileExists(json)) return null;
		using var doc = System.Text.Json.JsonDocument.Parse(FileAccess.GetFileAsString(json));
		var made = new System.Collections.Generic.List<(string, Rect2, Vector2)>();
		Vector2I size = default;
		var root = doc.RootElement;
		// Two json layouts are read: a multi-pack "textures" array, where only the first texture's
		// frames are used, or a top-level "frames" array.
		var list = root.TryGetProperty("textures", out var textures) ? textures[0].GetProperty("frames") : root.GetProperty("frames");
		foreach (var item in list.EnumerateArray())
		{
			var box = item.GetProperty("frame");
			var trim = item.GetProperty("spriteSourceSize");
			var whole = item.GetProperty("sourceSize");
			made.Add((item.GetProperty("filename").GetString() ?? "",
				new(Int(box, "x"), Int(box, "y"), Int(box, "w"), Int(box, "h")),
				new(Int(trim, "x"), Int(trim, "y"))));
			// All frames are taken to share one sourceSize, and the last frame read sets it.
			size = new(Int(whole, "w"), Int(whole, "h"));
			static int Int(System.Text.Json.JsonElement e, string k) => e.GetProperty(k).GetInt32();
		}
		// Frames are ordered by filename with ordinal comparison, so frame numbers follow the
		// names and not the order in the json.
		made.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
		// With no frames this returns null, so every loaded sprite has a Count of at least 1 and
		// PosMod below never divides by zero.
		return made.Count == 0 ? null : (made.ConvertAll(f => (f.Item2, f.Item3)).ToArray(), size);
	}

	/// <summary>One frame at its corner in the sprite, mirrored unless <paramref name="left"/>,
	/// optionally white, and cropped to the sprite rows between <paramref name="top"/> and
	/// <paramref name="bottom"/>.</summary>
	/// The scenes' named looks come down to these: <paramref name="flip"/> reads from the other side,
	/// the white looks (silhouette, flash, sheen, bright, additive, cutout) draw the white silhouette,
	/// <paramref name="outline"/> draws it one pixel out on every side, and each row limit (above,
	/// yRest, offcrop, crop) is a bottom.
	public void Draw(CanvasItem canvas, int frame, Vector2 at, Color? modulate = null, bool white = false,
		int top = 0, int bottom = int.MaxValue, bool left = false, bool flip = false, bool outline = false,
		bool silhouette = false, bool flash = false, bool sheen = false, bool bright = false, bool additive = false,
		bool cutout = false, bool arms = false, int above = int.MaxValue, int yRest = int.MaxValue,
		int offcrop = int.MaxValue, int crop = int.MaxValue)
	{
		var shade = modulate ?? Colors.White;
		left ^= flip;
		white |= silhouette || flash || sheen || bright || additive || cutout || outline;
		bottom = Math.Min(bottom, Math.Min(Math.Min(above, yRest), Math.Min(offcrop, crop)));
		if (outline)
		{
			foreach (var step in new[] { Vector2.Left, Vector2.Right, Vector2.Up, Vector2.Down })
				Draw(canvas, frame, at + step, shade, true, top, bottom, left);
			return;
		}
		// Any frame number wraps into range. For example, -1 picks the last frame and Count picks
		// frame 0.
		frame = Mathf.PosMod(frame, Count);
		var (source, corner) = _frames[frame];
		Texture2D? texture;
		Vector2 draw;
		if (!white && _skin is { } run)
			(texture, draw) = run.Sheet(frame);
		else
			(texture, draw) = (white ? _white : _sheet, Vector2.Zero);
		if (texture == null) return;
		// from and until are rows inside the frame. With corner.Y 8, top 12, bottom 40 and a frame
		// 50 tall, rows 4 to 32 are drawn. If the crop leaves nothing, nothing is drawn.
		int from = Mathf.Max(0, top - (int)corner.Y), until = Mathf.Min((int)source.Size.Y, bottom - (int)corner.Y);
		if (until <= from) return;
		// Skin particles only come along when the whole frame is drawn.
		var motes = !white && _skin != null && from == 0 && until == (int)source.Size.Y;
		if (from > 0 || until < (int)source.Size.Y)
		{
			source = new Rect2(source.Position.X, source.Position.Y + from, source.Size.X, until - from);
			corner.Y += from;
		}
		// A lit frame is a texture of its own, so its region is offset back to its origin.
		var region = new Rect2(source.Position - draw, source.Size);
		if (left)
		{
			canvas.DrawTextureRectRegion(texture, new Rect2(at.Floor() + corner, source.Size), region, shade, false, true);
			if (motes) _skin!.Particles(canvas, frame, at.Floor() + corner, true, shade);
		}
		else
		{
			// Mirrored: the corner is measured from the sprite's other side.
			var end = at.Floor() + new Vector2(Size.X - corner.X - source.Size.X, corner.Y);
			canvas.DrawTextureRectRegion(texture, new Rect2(end, new Vector2(-source.Size.X, source.Size.Y)),
				region, shade, false, true);
			if (motes) _skin!.Particles(canvas, frame, end, false, shade);
		}
	}
	/// <summary>Draws a frame turned about a fixed point: the transform is set on the canvas
	/// and reset on the way out.</summary>
	public void DrawTurned(CanvasItem canvas, int frame, Vector2 at, Color modulate,
		float angle, Vector2 pivot, bool white = false, bool silhouette = false, bool additive = false,
		bool frontOutline = false, bool horizontal = false)
	{
		white |= silhouette || additive || frontOutline;
		if (horizontal) angle = -angle;
		// Near-zero angles skip the transform, so the sprite stays pixel-aligned.
		if (Mathf.Abs(angle) < 0.01f) { Draw(canvas, frame, at, modulate, white); return; }
		var centre = pivot.Floor();
		// at is re-expressed relative to the pivot, because the canvas origin now sits on the
		// pivot.
		canvas.DrawSetTransform(centre, angle);
		Draw(canvas, frame, at.Floor() - centre, modulate, white);
		// The transform is reset so later draws on this canvas are not turned.
		canvas.DrawSetTransform(Vector2.Zero);
	}
	/// <summary>Draws a mirrored frame inside a clip rectangle given in the same space as
	/// <paramref name="at"/>.</summary>
	public void DrawClipped(CanvasItem canvas, int frame, Vector2 at, Color modulate,
		Rect2 clip, bool white = false, bool flash = false, bool frontOutline = false)
	{
		white |= flash || frontOutline;
		frame = Mathf.PosMod(frame, Count);
		var (source, corner) = _frames[frame];
		Texture2D? texture;
		Vector2 draw;
		if (!white && _skin is { } run)
			(texture, draw) = run.Sheet(frame);
		else
			(texture, draw) = (white ? _white : _sheet, Vector2.Zero);
		if (texture == null) return;
		var end = at.Floor() + new Vector2(Size.X - corner.X - source.Size.X, corner.Y);
		var box = new Rect2(end, source.Size);
		// The clip is floored so the part stays on whole pixels.
		var part = box.Intersection(new Rect2(clip.Position.Floor(), clip.Size.Floor()));
		// Less than one pixel of overlap draws nothing.
		if (part.Size.X < 1 || part.Size.Y < 1) return;
		// Drawn mirrored, the clipped part's right edge lines up with the frame's left column on
		// the sheet. With end.X 10, a frame 20 wide and a part spanning x 15 to 25, the region
		// starts 10 + 20 - 25 = 5 columns into the source rect.
		var src = new Rect2(source.Position.X + end.X + source.Size.X - part.End.X - draw.X,
			source.Position.Y + part.Position.Y - end.Y - draw.Y, part.Size);
		canvas.DrawTextureRectRegion(texture, new Rect2(part.Position, new Vector2(-part.Size.X, part.Size.Y)),
			src, modulate, false, true);
	}
	/// <summary>The same sprite with each distinct pixel colour mapped once. Transparency
	/// survives the map untouched, whatever the function says.</summary>
	public BattleSprite Recolored(Func<Color, Color> map)
	{
		var pixels = (byte[])_pixels.Clone();
		var made = new System.Collections.Generic.Dictionary<uint, Color>();
		for (int i = 0; i + 3 < pixels.Length; i += 4)
		{
			if (pixels[i + 3] == 0) continue;
			// The key packs RGB into 24 bits and ignores alpha, so pixels that differ only in
			// alpha share one mapped colour. Their alpha byte is never written.
			var key = (uint)pixels[i] << 16 | (uint)pixels[i + 1] << 8 | pixels[i + 2];
			if (!made.TryGetValue(key, out var to))
				made[key] = to = map(Color.Color8(pixels[i], pixels[i + 1], pixels[i + 2]));
			pixels[i] = (byte)to.R8; pixels[i + 1] = (byte)to.G8; pixels[i + 2] = (byte)to.B8;
		}
		// Height comes from the byte count; a 64-pixel-wide sheet of 16384 bytes is 64 tall. An
		// empty sheet returns this sprite unchanged.
		int height = _width == 0 ? 0 : pixels.Length / 4 / _width;
		return height == 0 ? this : new BattleSprite(
			ImageTexture.CreateFromImage(Image.CreateFromData(_width, height, false, Image.Format.Rgba8, pixels)), _frames, Size, _keys);
	}

	/// <summary>Pixels where <paramref name="keep"/> says so survive; the rest go clear. The
	/// predicate sees the frame, the pixel's place in the sprite's own orientation and its
	/// identity colour.</summary>
	public BattleSprite Where(Func<int, Vector2I, uint, bool> keep)
		=> Painted((f, p, c) => keep(f, p, c) ? null : Colors.Transparent);

	/// <summary>Repaint the sprite one opaque pixel at a time, in the sprite's own orientation
	/// ((0,0) top-left), by frame and identity colour. The caller's Color is written straight
	/// in, alpha and all (null: leave it). Returns this unchanged when the sheet is empty.</summary>
	public BattleSprite Painted(Func<int, Vector2I, uint, Color?> paint)
	{
		var pixels = (byte[])_pixels.Clone();
		for (int frame = 0; frame < Count; frame++)
		{
			var (source, corner) = _frames[frame];
			for (int fy = 0; fy < source.Size.Y; fy++)
				for (int fx = 0; fx < source.Size.X; fx++)
				{
					int index = (((int)source.Position.Y + fy) * _width + (int)source.Position.X + fx) * 4;
					// Transparency is read from the unpainted pixels, so the callback never sees a
					// pixel it cleared earlier in this loop.
					if (index + 3 >= pixels.Length || _pixels[index + 3] == 0) continue;
					// The point is mirrored on x so callers see the sprite as it is drawn by
					// default. x = Size.X - 1 - (corner.X + fx).
					var point = new Vector2I(Size.X - 1 - ((int)corner.X + fx), (int)corner.Y + fy);
					// The callback is given the identity key, not the current colour, so body
					// parts are still found after a recolour.
					var key = (uint)_keys[index] << 16 | (uint)_keys[index + 1] << 8 | _keys[index + 2];
					if (paint(frame, point, key) is { } to)
					{
						pixels[index] = (byte)to.R8; pixels[index + 1] = (byte)to.G8;
						pixels[index + 2] = (byte)to.B8; pixels[index + 3] = (byte)to.A8;
					}
				}
		}
		int height = _width == 0 ? 0 : pixels.Length / 4 / _width;
		return height == 0 ? this : new BattleSprite(
			ImageTexture.CreateFromImage(Image.CreateFromData(_width, height, false, Image.Format.Rgba8, pixels)), _frames, Size, _keys);
	}

	/// <summary>The colour at (<paramref name="frame"/>, <paramref name="x"/>,
	/// <paramref name="y"/>) in the sprite's own orientation.
	/// Null when nothing of the monster sits there.</summary>
	public Color? ColorAt(int frame, int x, int y)
		=> Pixel(Mathf.PosMod(frame, Count), Size.X - 1 - x, y) is { A8: > 0 } c ? c : null;

	/// <summary>The frame's box in the sprite's own orientation.</summary>
	public Rect2 Bounds(int frame = 0)
	{
		var (source, corner) = _frames[Mathf.PosMod(frame, Count)];
		return new(Size.X - corner.X - source.Size.X, corner.Y, source.Size);
	}

	/// <summary>Opaque pixels only, in the monster's own orientation.</summary>
	public bool Solid(int frame, int x, int y)
		=> Pixel(Mathf.PosMod(frame, Count), Size.X - 1 - x, y) is { A8: > 0 };
	/// <summary>The silhouette's outline for this frame: every opaque pixel with an open
	/// neighbour (the frame's edge counts as open), paired with the normalized sum of the
	/// directions to its open neighbours. Own orientation.</summary>
	public (Vector2I At, Vector2 Normal)[] Edge(int frame)
	{
		frame = Mathf.PosMod(frame, Count);
		var bounds = Bounds(frame);
		var edge = new System.Collections.Generic.List<(Vector2I, Vector2)>();
		for (int y = (int)bounds.Position.Y; y < (int)bounds.End.Y; y++)
			for (int x = (int)bounds.Position.X; x < (int)bounds.End.X; x++)
			{
				if (!Solid(frame, x, y)) continue;
				var normal = Vector2.Zero; bool straight = false;
				for (int dy = -1; dy <= 1; dy++)
					for (int dx = -1; dx <= 1; dx++)
						if ((dx != 0 || dy != 0) && !Solid(frame, x + dx, y + dy))
						{
							normal += new Vector2(dx, dy);
							straight |= dx == 0 || dy == 0;
						}
				// Only pixels with an up/down/left/right neighbour open count: one open only
				// diagonally stays inside.
				if (straight && normal != Vector2.Zero)
					edge.Add((new(x, y), normal.Normalized()));
			}
		return [.. edge];
	}

	/// <summary>The pixel at (<paramref name="frame"/>, <paramref name="fx"/>, <paramref name="fy"/>)
	/// in sprite coordinates ((0,0) top-left of the untrimmed sprite); null off this frame's
	/// bounds.</summary>
	Color? Pixel(int frame, int fx, int fy)
	{
		var (source, corner) = _frames[frame];
		int x = fx - (int)corner.X, y = fy - (int)corner.Y;
		if (x < 0 || y < 0 || x >= source.Size.X || y >= source.Size.Y || _pixels.Length == 0) return null;
		int index = (((int)source.Position.Y + y) * _width + (int)source.Position.X + x) * 4;
		return Color.Color8(_pixels[index], _pixels[index + 1], _pixels[index + 2], _pixels[index + 3]);
	}

	/// <summary>The pixel's identity key (its original colour, so a recoloured sprite still
	/// finds its parts) in sprite coordinates ((0,0) top-left), null where nothing of the
	/// monster sits.</summary>
	uint? Key(int frame, int fx, int fy)
	{
		var (source, corner) = _frames[frame];
		int x = fx - (int)corner.X, y = fy - (int)corner.Y;
		if (x < 0 || y < 0 || x >= source.Size.X || y >= source.Size.Y || _pixels.Length == 0) return null;
		int index = (((int)source.Position.Y + y) * _width + (int)source.Position.X + x) * 4;
		return _pixels[index + 3] <= 0 ? null : (uint)_keys[index] << 16 | (uint)_keys[index + 1] << 8 | _keys[index + 2];
	}

	/// <summary>Where this sprite's pixels of the given identity colours sit inside
	/// <paramref name="region"/>, per frame, as a box in the sprite's own orientation; null
	/// per frame without one. patch keeps only the frame's biggest 8-connected piece, so a
	/// stray pixel doesn't stretch the box.</summary>
	public Rect2?[] Find(System.Collections.Generic.HashSet<uint> colors, Rect2I region, bool patch = false)
	{
		var boxes = new Rect2?[Count];
		var hits = new System.Collections.Generic.HashSet<Vector2I>();
		for (int f = 0; f < Count; f++)
		{
			var (source, corner) = _frames[f];
			hits.Clear();
			for (int fy = 0; fy < source.Size.Y; fy++)
				for (int fx = 0; fx < source.Size.X; fx++)
				{
					var p = new Vector2I((int)corner.X + fx, (int)corner.Y + fy);
					// Points are in unmirrored sprite space here; the box is mirrored once it is
					// built.
					if (region.HasPoint(p) && Key(f, p.X, p.Y) is { } k && colors.Contains(k))
						hits.Add(p);
				}
			if (patch) hits = Biggest(hits);
			if (hits.Count > 0)
			{
				int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
				foreach (var p in hits)
				{
					// q mirrors x into the sprite's own orientation, matching Bounds and ColorAt.
					int q = Size.X - 1 - p.X;
					left = Math.Min(left, q); right = Math.Max(right, q);
					top = Math.Min(top, p.Y); bottom = Math.Max(bottom, p.Y);
				}
				boxes[f] = new Rect2(left, top, right - left, bottom - top);
			}
		}
		return boxes;
	}
	/// <summary>Every 8-connected piece of the given identity colours inside
	/// <paramref name="region"/>, per frame, as boxes in the sprite's own orientation sorted
	/// left to right.</summary>
	public Rect2[][] Patches(System.Collections.Generic.HashSet<uint> colors, Rect2I region)
	{
		var all = new Rect2[Count][];
		for (int f = 0; f < Count; f++)
		{
			var (source, corner) = _frames[f];
			var hits = new System.Collections.Generic.HashSet<Vector2I>();
			for (int fy = 0; fy < source.Size.Y; fy++)
				for (int fx = 0; fx < source.Size.X; fx++)
				{
					var p = new Vector2I((int)corner.X + fx, (int)corner.Y + fy);
					if (region.HasPoint(p) && Key(f, p.X, p.Y) is { } k && colors.Contains(k))
						hits.Add(p);
				}
			var boxes = new System.Collections.Generic.List<Rect2>();
			while (hits.Count > 0)
			{
				// Pieces are taken largest first and removed from hits until none remain, so each
				// point lands in exactly one box.
				var piece = Biggest(hits);
				hits.ExceptWith(piece);
				int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
				foreach (var p in piece)
				{
					int q = Size.X - 1 - p.X;
					left = Math.Min(left, q); right = Math.Max(right, q);
					top = Math.Min(top, p.Y); bottom = Math.Max(bottom, p.Y);
				}
				boxes.Add(new Rect2(left, top, right - left, bottom - top));
			}
			// Boxes are sorted by their mirrored left edge.
			boxes.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
			all[f] = [.. boxes];
		}
		return all;
	}

	/// <summary>Only the pixels of these identity colours survive (the rest go clear): a
	/// sprite painted down to one body part.</summary>
	public BattleSprite Only(System.Collections.Generic.HashSet<uint> colors)
	{
		var pixels = (byte[])_pixels.Clone();
		for (int i = 0; i + 3 < pixels.Length; i += 4)
			if (!colors.Contains((uint)_keys[i] << 16 | (uint)_keys[i + 1] << 8 | _keys[i + 2])) pixels[i + 3] = 0;
		int height = _width == 0 ? 0 : pixels.Length / 4 / _width;
		return height == 0 ? this : new BattleSprite(
			ImageTexture.CreateFromImage(Image.CreateFromData(_width, height, false, Image.Format.Rgba8, pixels)), _frames, Size, _keys);
	}


	/// <summary>The connected cluster of points holding the most of them.</summary>
	static System.Collections.Generic.HashSet<Vector2I> Biggest(System.Collections.Generic.HashSet<Vector2I> points)
	{
		var best = new System.Collections.Generic.HashSet<Vector2I>();
		var seen = new System.Collections.Generic.HashSet<Vector2I>();
		var queue = new System.Collections.Generic.Stack<Vector2I>();
		foreach (var start in points)
		{
			// seen spans all starts, so each cluster is walked once. A start already reached from
			// an earlier cluster is skipped.
			if (!seen.Add(start)) continue;
			var piece = new System.Collections.Generic.HashSet<Vector2I> { start };
			queue.Push(start);
			while (queue.Count > 0)
			{
				var at = queue.Pop();
				for (int dy = -1; dy <= 1; dy++)
					for (int dx = -1; dx <= 1; dx++)
					{
						var step = at + new Vector2I(dx, dy);
						// The eight neighbours include diagonals. The centre step is already in
						// seen and adds nothing.
						if (points.Contains(step) && seen.Add(step)) { piece.Add(step); queue.Push(step); }
					}
			}
			// On equal sizes the cluster found first is kept.
			if (piece.Count > best.Count) best = piece;
		}
		// An empty input returns an empty set.
		return best;
	}

	/// <summary>The sprite's lightest real colour: among colours covering at least 1/250 of
	/// the opaque pixels, not near-white and not grey, the one with the highest luma; the
	/// commonest colour when none qualifies. Cached.</summary>
	public Color Lightest
	{
		get
		{
			if (_lightest is { } cached) return cached;
			var counts = new System.Collections.Generic.Dictionary<uint, int>();
			int total = 0;
			for (int i = 0; i + 3 < _pixels.Length; i += 4)
			{
				if (_pixels[i + 3] == 0) continue;
				var key = (uint)_pixels[i] << 16 | (uint)_pixels[i + 1] << 8 | _pixels[i + 2];
				counts[key] = counts.GetValueOrDefault(key) + 1;
				total++;
			}
			// The commonest colour stands when no colour qualifies.
			var best = Commonest;
			float bestLuma = -1f;
			foreach (var (key, count) in counts)
			{
				var color = Color.Color8((byte)(key >> 16), (byte)(key >> 8 & 255u), (byte)(key & 255u));
				float luma = 0.3f * color.R + 0.59f * color.G + 0.11f * color.B;
				float chroma = Math.Max(color.R, Math.Max(color.G, color.B)) - Math.Min(color.R, Math.Min(color.G, color.B));
				// A colour qualifies when it covers at least 1/250 of the opaque pixels; with 5000
				// opaque pixels it needs 20. luma above 0.93 counts as near-white, and chroma
				// below 0.08 counts as grey.
				if (count * 250 >= total && luma <= 0.93f && chroma >= 0.08f && luma > bestLuma)
				{
					best = color;
					bestLuma = luma;
				}
			}
			_lightest = best;
			return best;
		}
	}
	/// <summary>The sprite's most frequent opaque colour (white for an empty sheet). Cached.</summary>
	public Color Commonest
	{
		get
		{
			if (_commonest is { } cached) return cached;
			var counts = new System.Collections.Generic.Dictionary<uint, int>();
			for (int i = 0; i + 3 < _pixels.Length; i += 4)
			{
				if (_pixels[i + 3] == 0) continue;
				var key = (uint)_pixels[i] << 16 | (uint)_pixels[i + 1] << 8 | _pixels[i + 2];
				counts[key] = counts.GetValueOrDefault(key) + 1;
			}
			// An empty or fully clear sheet gives white.
			uint top = counts.Count == 0 ? 0xFFFFFFu : counts.MaxBy(kv => kv.Value).Key;
			var color = Color.Color8((byte)(top >> 16), (byte)(top >> 8 & 255u), (byte)(top & 255u));
			_commonest = color;
			return color;
		}
	}
	Color? _commonest, _lightest;
	/// <summary>A sprite dressed in one skin's effect: frames lit through the effect's material
	/// on the clock, and the effect's particles drawn beside the sprite.</summary>
	sealed class SkinRun
	{
		readonly SkinFx _fx;
		readonly byte[] _map;
		readonly BattleSprite _sprite;
		readonly ShaderMaterial? _look;
		readonly SkinParticles? _particles;
		static double Now => Time.GetTicksMsec() / 1000.0;
		public SkinRun(SkinFx fx, byte[] map, BattleSprite sprite)
		{
			_fx = fx;
			_map = map;
			_sprite = sprite;
			fx.Moments = SkinMoments.Only("signature", 1f);
			_look = fx.Material();
			if (fx.Particles.Length != 0)
				_particles = new SkinParticles(fx, 17, 1f);
		}
		/// <summary>The frame's sheet and the point its region starts from (zero unless lit).</summary>
		public (Texture2D? Texture, Vector2 Draw) Sheet(int frame)
		{
			var source = _sprite._frames[frame].Source;
			// A lit frame is its own texture starting at the frame's sheet position. Draw
			// subtracts that position to get back to the texture's origin.
			if (_look != null && SkinFrames.Frame(this, frame, _sprite._sheet, source, _look, (float)Now) is { } between)
				return (between, source.Position);
			return (_sprite._sheet, Vector2.Zero);
		}
		ulong _stepped; double _steppedAt;
		/// <summary>The skin's particles at the frame's corner, flipping like the sprite does.
		/// Steps on the process clock, not on each draw, so a frame drawn twice doesn't tick
		/// them twice.</summary>
		public void Particles(CanvasItem canvas, int frame, Vector2 corner, bool left, Color modulate)
		{
			if (_particles == null) return;
			var src = _sprite._frames[frame].Source;
			var source = ((int)src.Position.X, (int)src.Position.Y, (int)src.Size.X, (int)src.Size.Y);
			// Particles step once per process frame. Further draws in the same frame only paint
			// them.
			ulong now = Engine.GetProcessFrames();
			if (_stepped != now)
			{
				double at = Now;
				// The first step uses a zero delta, because _steppedAt has no earlier time yet.
				_particles.Step(_stepped == 0 ? 0 : (float)(at - _steppedAt), _map,
					_sprite._width, source);
				(_stepped, _steppedAt) = (now, at);
			}
			int frameW = (int)src.Size.X;
			// When mirrored, particle x is flipped within the frame width, the same way the sprite
			// is flipped.
			_particles.Draw((x, y, color) => canvas.DrawRect(new Rect2(corner +
				new Vector2(left ? x : frameW - 1 - x, y), Vector2.One), color * modulate, true));
		}
	}
}
