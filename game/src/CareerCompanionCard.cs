using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The fellow card: a partner's painting (its habitat scene with the species standing in it),
/// framed in its facility's stat colour, with its name, bond level and training bonus along the
/// foot. With no <see cref="Info"/> it is an open slot; with <see cref="Locked"/> it is a slot the
/// trainer's rank has not reached. A clickable card raises <see cref="Pressed"/>.
/// </summary>
public partial class CareerCompanionCard : Control
{
    private CompanionCardInfo _info;
    private LockedSlot _locked;
    private bool _clickable;
    private bool _hover;
    private double _time;

    /// <summary>What the card paints; null leaves an open slot.</summary>
    public CompanionCardInfo Info { get => _info; set { _info = value; QueueRedraw(); } }
    public LockedSlot Locked { get => _locked; set { _locked = value; QueueRedraw(); } }
    /// <summary>What an open slot says.</summary>
    public string EmptyText = "";
    /// <summary>Takes presses and focus.</summary>
    public bool Clickable
    {
        get => _clickable;
        set
        {
            _clickable = value;
            FocusMode = value ? FocusModeEnum.All : FocusModeEnum.None;
            MouseDefaultCursorShape = value ? CursorShape.PointingHand : CursorShape.Arrow;
            QueueRedraw();
        }
    }
    /// <summary>Below 220 pixels high only the name is written.</summary>
    public bool CompactWhenSmall;
    /// <summary>The painting alone, as a photo: no foot, no frame.</summary>
    public bool Snapshot;
    /// <summary>How large the species stands in its painting.</summary>
    public float ArtScale = 1;
    /// <summary>Offsets the card's idle bob from its neighbours'.</summary>
    public int Phase;
    /// <summary>Whether the species bobs.</summary>
    public bool Animate = true;

    public event Action Pressed;

    public override void _Ready()
    {
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
        FocusEntered += QueueRedraw;
        FocusExited += QueueRedraw;
    }

    public override void _Process(double delta)
    {
        if (!Animate || _info == null) return;
        _time += delta;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (!_clickable) return;
        if (Taps.Up(e) || e.IsActionPressed("ui_accept"))
        {
            AcceptEvent();
            MenuSound.Play("select");
            Pressed?.Invoke();
        }
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        if (_locked != null) { DrawLocked(r); return; }
        if (_info == null) { DrawEmpty(r); return; }

        var edge = CareerTheme.StatColors[(int)_info.Facility.Stat];
        var foot = Snapshot ? 0f : Mathf.Min(Size.Y * 0.3f, CompactSize ? 30f : 64f);
        var art = new Rect2(r.Position, new Vector2(r.Size.X, r.Size.Y - foot));
        DrawRect(art, CareerTheme.Inset);
        var habitat = CompanionCardArt.Habitat(_info.Facility.Key);
        var scene = habitat != null ? CompanionCardArt.Scene(habitat, CompanionCardArt.Moment(_info.Species)) : null;
        if (scene != null) DrawTextureRect(scene, art, false);
        var portrait = CareerArt.Portrait(_info.Species, _info.ShinyLook ?? _info.Shiny, _info.Skin);
        if (portrait != null)
        {
            // The species stands where the habitat puts it (a spot in the scene's own pixels), or in
            // the middle; it bobs a little when animated.
            var at = habitat?.Spot is { Length: >= 2 } spot && scene != null
                ? art.Position + new Vector2(spot[0] / (float)scene.GetWidth() * art.Size.X, spot[1] / (float)scene.GetHeight() * art.Size.Y)
                : art.GetCenter();
            var side = Mathf.Min(art.Size.X, art.Size.Y) * 0.6f * ArtScale;
            var bob = Animate ? Mathf.Sin((float)_time * 2.4f + Phase * 0.1f) * 2f : 0f;
            DrawTextureRect(portrait, new Rect2(at - new Vector2(side / 2, side / 2 - bob), new Vector2(side, side)), false);
        }
        if (Snapshot) return;

        var band = new Rect2(r.Position.X, r.Size.Y - foot, r.Size.X, foot);
        DrawRect(band, CareerTheme.FrameDark);
        var name = GameText.Name(_info.Species).ToUpperInvariant();
        var size = CompactSize ? 14 : 18;
        DrawString(CareerTheme.Display, new Vector2(band.Position.X, band.Position.Y + size + 4), name, HorizontalAlignment.Center, band.Size.X, size, Colors.White);
        if (!CompactSize)
        {
            var line = $"{GameText.Get("album.bond")} {_info.BondLevel}/{_info.BondLevelMax} · +{_info.TrainingBonus}%";
            DrawString(CareerTheme.Label, new Vector2(band.Position.X, band.Position.Y + size + 26), line, HorizontalAlignment.Center, band.Size.X, 14, new Color(1, 1, 1, 0.85f));
        }
        Frame(r, edge);
    }

    private bool CompactSize => CompactWhenSmall && Size.Y < 220;

    private void DrawEmpty(Rect2 r)
    {
        DrawStyleBox(MenuStyle.ChipBox(new Color(CareerTheme.Inset, 0.6f), 0, 0, 12), r);
        if (_clickable) DrawTextureRect(MenuStyle.Icon("plus"), new Rect2(r.GetCenter() - new Vector2(24, 40), new Vector2(48, 48)), false, CareerTheme.Muted);
        DrawString(CareerTheme.Label, new Vector2(8, r.Size.Y / 2 + 32), EmptyText.ToUpperInvariant(), HorizontalAlignment.Center, r.Size.X - 16, 14, CareerTheme.Muted);
        Frame(r, CareerTheme.FrameMid);
    }

    private void DrawLocked(Rect2 r)
    {
        DrawStyleBox(MenuStyle.ChipBox(CareerTheme.FrameDark, 0, 0, 12), r);
        DrawTextureRect(MenuStyle.Icon("lock"), new Rect2(r.GetCenter() - new Vector2(24, 64), new Vector2(48, 48)), false, _locked.Color);
        var y = r.Size.Y / 2 + 8;
        foreach (var (text, size, ink) in new[] { (_locked.Head, 13, CareerTheme.Muted), (_locked.Title, 20, _locked.Color), (_locked.More, 13, CareerTheme.Muted) })
        {
            DrawString(CareerTheme.Label, new Vector2(8, y + size), text, HorizontalAlignment.Center, r.Size.X - 16, size, ink);
            y += size + 8;
        }
        Frame(r, _locked.Color);
    }

    private void Frame(Rect2 r, Color edge)
    {
        var frame = new StyleBoxFlat { DrawCenter = false, BorderColor = edge, AntiAliasing = true };
        frame.SetBorderWidthAll(HasFocus() || (_hover && _clickable) ? 5 : 3);
        frame.SetCornerRadiusAll(12);
        DrawStyleBox(frame, r);
    }
}
