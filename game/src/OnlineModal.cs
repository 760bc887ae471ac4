/*
 * Builds a full-screen modal with a dimmed backdrop and one centred card that holds a content
 * column. `_Ready` calls the subclass's `Fill` first and then `AddButtons`. `Buttons` is still
 * null during `Fill`, and because the row is added to `Column` after that content, it always sits
 * below it. `Button` adds a centred, ExpandFill `MenuCard` to `Buttons` or to a given row, and
 * `Close` dismisses the modal through `MenuSheet`.
 */
using System;
using Godot;

namespace TorsaTec.Game
{
// Same card as the other modals and the sign-in sheet: a dimmed backdrop,
// one card, a column of content and a row of buttons under it.
public abstract partial class OnlineModal : Control
{
	protected VBoxContainer Column;
	protected HBoxContainer Buttons;

	PanelContainer _card;

	protected static Color Bad => MenuStyle.BadText;

	protected abstract void Fill();
	protected abstract void AddButtons();

	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Stop on the full-rect root swallows clicks outside the card, since the backdrop and
		// centring container ignore the mouse and pass those clicks up to the root.
		MouseFilter = MouseFilterEnum.Stop;

		var dim = new ColorRect { Color = new Color(0, 0, 0, 0.4f), MouseFilter = MouseFilterEnum.Ignore };
		dim.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(dim);

		var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		center.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(center);

		_card = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(580, 0) };
		_card.AddThemeStyleboxOverride("panel", MenuStyle.Card(padX: 30, padY: 24, stripe: true));
		center.AddChild(_card);

		Column = MenuStyle.VBox(14);
		_card.AddChild(Column);
		Fill();

		Buttons = MenuStyle.HBox(14);
		Column.AddChild(Buttons);
		AddButtons();

		MenuSheet.Open(_card, dim);
	}

	protected MenuCard Button(string text, bool accent, Action chosen, Container row = null)
	{
		var card = new MenuCard { CustomMinimumSize = new Vector2(0, 58), SizeFlagsHorizontal = SizeFlags.ExpandFill, Stripe = false, PadY = 10, Cursor = false };
		var label = MenuStyle.Title(text, 22, accent ? MenuStyle.AccentText : MenuStyle.Ink);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		card.AddChild(label);
		card.Chosen += chosen;
		(row ?? Buttons).AddChild(card);
		return card;
	}

	protected void Close()
	{
		// Returns quietly if the node is already queued for deletion or carries the "closing"
		// meta, so a repeated Close plays no second back sound.
		if (IsQueuedForDeletion() || HasMeta("closing")) return;
		MenuSound.Play("back");
		MenuSheet.Dismiss(this);
	}
}
}
