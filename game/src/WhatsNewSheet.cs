/*
 * Builds a modal news sheet: a full-screen control dims everything behind it and centers a card
 * holding a title row with a close button, followed by the bulletin body. Both the close button
 * and a tap on the dimmed area hand the owning menu's CloseModal to MenuSheet helpers.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>The "what's new" bulletin as a sheet over a dimmed backdrop. Tap-outside or Close
/// dismisses it.</summary>
public partial class WhatsNewSheet : Control
{
    readonly MenuScreen _menu;

    public WhatsNewSheet(MenuScreen menu) => _menu = menu;

    public override void _Ready()
    {
        AddToGroup("plays_upright");
        var scale = SheetScale.For(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;                  // nothing behind leaks through
        // The dim is lighter (0.3 alpha) on a light skin than otherwise (0.5), and it stops clicks
        // so that TapToClose can catch them.
        var dim = new ColorRect { Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        // Ignoring input here lets clicks beside the panel fall through to the dim.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var keepOut = MenuSheet.KeepSafe(center, this, scale);
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };          // swallows clicks on the sheet itself
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(padX: 20, padY: 20, radius: 26));
        center.AddChild(panel);
        var box = MenuStyle.VBox(12);
        // Width is the canvas less 40 and the keep-out margin, capped at 600 or 1000; for example,
        // canvas 720 and margin 0 in portrait give min(680, 1000) = 680.
        box.CustomMinimumSize = new Vector2(Math.Min(scale.Canvas.X - 40f - keepOut.X, scale.Wide ? 600 : 1000), 0);  // wide: narrower; portrait: roomy
        panel.AddChild(box);
        var head = MenuStyle.HBox(12);
        box.AddChild(head);
        var title = MenuStyle.Title(GameText.Get("menu.news.title"), scale.T(30));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = MenuSheet.CloseButton(scale, _menu.CloseModal);
        head.AddChild(close);
        WhatsNew.FillSheet(box, scale);

        close.FocusMode = FocusModeEnum.All;                 // gamepad/keyboard can dismiss
        // Deferred so the focus grab runs after _Ready returns.
        close.CallDeferred(Control.MethodName.GrabFocus);
        MenuSheet.TapToClose(dim, _menu.CloseModal);
        MenuSheet.Open(panel, dim);
    }
}
