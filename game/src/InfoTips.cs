using Godot;
using System;

namespace TorsaTec.Game;

/// <summary>A hover tip: title, body, optional accent edge and optional footer.</summary>
public sealed record Tip(string Title, string Body, Color? Edge = null, string Foot = null)
{
	/// <summary>
	/// A foot passed here replaces the text's own footer; null keeps it.
	/// </summary>
	public static Tip From(CampTipText t, string foot = null) =>
		new(t.Title, t.Body, t.Accent, foot ?? t.Foot);
}

/// <summary>Wires a Tip to any control through the shared camp tip card. The tip is
/// built each time it is shown, with its title upper-cased.</summary>
public static class InfoTips
{
	public static void Attach(Control c, Func<Tip> tip) =>
		CampTip.Attach(c, () => { var t = tip(); return new CampTipText(t.Title.ToUpperInvariant(), t.Body, t.Foot, t.Edge); });
	/// <summary>
	/// The tip has a fixed title and body and no footer.
	/// </summary>
	public static void Attach(Control c, string title, string body, Color? edge = null) =>
		Attach(c, () => new Tip(title, body, edge));
}
