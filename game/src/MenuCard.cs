using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// One tile in a chooser: a slab that lights up under the focus ring
/// and pops when chosen.
/// </summary>
public partial class MenuCard : PanelContainer
{
    public MenuCard()
    {
        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Stop;
    }

    public float Alpha = 1f;

    public bool Stripe = true;

    public int PadX = 16;
    public int PadY = 12;

    /// <summary>The ▶ drawn beside the left edge while the card holds focus.</summary>
    public bool Cursor = true;

    /// <summary>Drawn sunken toward the inset and answered with the deny sound when chosen.</summary>
    public bool Dim;

    /// <summary>Dressed but mute: a heads-up, not a decision.</summary>
    public bool Quiet;

    public event Action? Chosen;

    public event Action? Focused;

    public override void _Ready()
    {
        var box = MenuStyle.Card(Alpha, PadX, PadY, Stripe);
        // Only the padding is kept from the card style; the slab itself is painted in _Draw so the
        // halo can sit beneath it.
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty
        {
            ContentMarginLeft = box.ContentMarginLeft,
            ContentMarginRight = box.ContentMarginRight,
            ContentMarginTop = box.ContentMarginTop,
            ContentMarginBottom = box.ContentMarginBottom,
        });

        FocusEntered += () =>
        {
            _hot = true;
            // Restarting the clock on each focus starts the pulse and the pointer bounce from the
            // same phase every time.
            _t = 0;
            MenuSound.Play("move");
            Focused?.Invoke();
            QueueRedraw();
        };
        FocusExited += () =>
        {
            _hot = false;
            QueueRedraw();
        };
        // Hover moves the ring like a pointer would — but only when the
        // pointer is what moved last; a card rushing the pointer while
        // the stick walks the ring would steal focus back every press.
        MouseEntered += () =>
        {
            if (!HasFocus() && IsVisibleInTree() && MenuInput.PointerMoved)
            {
                GrabFocus();
            }
        };
        // The pop scales around the centre only if the pivot follows the size.
        Resized += () => PivotOffset = Size / 2f;
    }

    public override void _GuiInput(InputEvent e)
    {
        // The left button and the accept action both end here, so pointer, keyboard and pad all
        // choose through one path.
        if ((e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) ||
            e.IsActionPressed("ui_accept"))
        {
            AcceptEvent();
            Choose();
        }
    }

    /// <summary>Plays the choose sound, pops the card and raises <see cref="Chosen"/>.</summary>
    public void Choose()
    {
        // Quiet cards still pop and raise Chosen; only the sound is skipped.
        if (!Quiet)
        {
            MenuSound.Play(Dim ? "deny" : "select");
        }

        // Ending any running pop first keeps two tweens from fighting over the scale when chosen
        // twice quickly.
        _pop?.Kill();
        // The card starts slightly shrunk and springs back to full size over 0.16 seconds,
        // overshooting a little.
        Scale = new Vector2(0.97f, 0.97f);
        _pop = CreateTween();
        _pop.TweenProperty(this, "scale", Vector2.One, 0.16)
            .SetTrans(Tween.TransitionType.Back)
            .SetEase(Tween.EaseType.Out);
        Chosen?.Invoke();
    }

    double _t;
    bool _hot;
    Tween? _pop;

    public override void _Process(double delta)
    {
        if (!_hot)
        {
            return; // redraw every frame only under the ring
        }

        _t += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var local = new Rect2(Vector2.Zero, Size);
        var accent = MenuStyle.Accent;

        if (_hot)
        {
            // a halo, not a border: the ring already has the border slot
            float pulse = 0.5f + (0.5f * Mathf.Sin((float)_t * 4f));
            var halo = new StyleBoxFlat
            {
                BgColor = new Color(accent, 0f),
                ShadowColor = new Color(accent, 0.38f + (0.2f * pulse)),
                ShadowSize = (int)(12f + (10f * pulse)),
                AntiAliasing = true,
            };
            halo.SetCornerRadiusAll(MenuStyle.Radius);
            DrawStyleBox(halo, local);
        }

        var card = MenuStyle.Card(Alpha, PadX, PadY, Stripe);
        if (Dim)
        {
            card.BgColor = card.BgColor.Lerp(MenuStyle.Inset, 0.5f);
        }
        DrawStyleBox(card, local);

        if (_hot)
        {
            var ring = new StyleBoxFlat
            {
                DrawCenter = false,
                BorderColor = accent,
                AntiAliasing = true,
            };
            ring.SetBorderWidthAll(3);
            ring.SetCornerRadiusAll(MenuStyle.Radius + 1);
            // Grown one pixel with a one-pixel larger radius, the ring sits just outside the
            // slab's edge.
            DrawStyleBox(ring, local.Grow(1f));

            if (Cursor)
            {
                float bounce = 4f * Mathf.Sin((float)_t * 5.7f);
                // The pointer sits at mid-height but no lower than 44 pixels, so tall cards keep
                // it near their top.
                float cy = Mathf.Min(Size.Y / 2f, 44f);
                // The tip lies 6 pixels left of the card and swings 4 pixels either way.
                var tip = new Vector2(-6f + bounce, cy);
                DrawColoredPolygon(
                    [tip + new Vector2(-16, -12), tip + new Vector2(-16, 12), tip],
                    accent);
                DrawPolyline(
                    [
                        tip + new Vector2(-16, -12), tip + new Vector2(-16, 12),
                        tip, tip + new Vector2(-16, -12),
                    ],
                    new Color(0, 0, 0, 0.18f), 1.5f, true);
            }
        }
    }
}
