using System;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game
{
// A short code to type on the other machine. The sign-in token never leaves
// this one: the code is all the shareable proof sign-in takes.
public partial class LinkCodeModal : OnlineModal
{
	Label _code, _text;

	protected override void Fill()
	{
		Column.AddChild(MenuStyle.Caps(GameText.Get("online.link.title"), 13, MenuStyle.AccentText));
		_code = MenuStyle.Number("…", 64, MenuStyle.Ink);
		_code.HorizontalAlignment = HorizontalAlignment.Center;
		Column.AddChild(_code);
		_text = MenuStyle.Para(GameText.Get("online.link.waiting"));
		Column.AddChild(_text);
		// Not awaited: Fill returns at once and the code and text fill in when the reply comes.
		Make();
	}

	protected override void AddButtons()
	{
		Button(GameText.Get("online.done"), true, Close).CallDeferred(Control.MethodName.GrabFocus);
	}

	async Task Make()
	{
		var session = OnlineService.Instance;
		if (session == null) return;
		var (reply, error) = await session.MakeLinkCode();
		// The dialog may have been closed while waiting; touching freed labels would throw.
		if (!IsInstanceValid(this)) return;
		if (reply == null)
		{
			_code.Text = "—";
			_text.Text = error ?? GameText.Get("online.link.failed");
			_text.AddThemeColorOverride("font_color", Bad);
			return;
		}
		_code.Text = reply.Code;
		// Rounded and floored at one so a nearly spent code still says one minute; 89 seconds left
		// shows 1, 91 shows 2.
		var minutes = Math.Max(1, (int)Math.Round((reply.Expires - DateTimeOffset.UtcNow).TotalMinutes));
		_text.Text = GameText.Format("online.link.help", minutes);
	}
}
}
