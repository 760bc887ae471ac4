namespace TorsaTec.Game;

// The gate: a web build served from any host but the game's own, a copied page included, is
// stopped on arrival and replaced by a farewell with a link home.

using Godot;

public partial class SiteLock : Node
{
   private static readonly string[] Hosts = { "racing-game.example", "www.racing-game.example", "localhost" };
   public const string Home = "https://racing-game.example";

   public override void _Ready()
   {
      // Non-web builds and the listed hosts pass straight through. The page host is lowercased
      // before it is compared.
      if (!OS.HasFeature("web") || System.Array.IndexOf(Hosts, PageHost()) >= 0) return;
      // Everything stops and the sound goes quiet before the farewell takes over.
      ProcessMode = ProcessModeEnum.Always;
      // This node was just set to process always, so it keeps running once the tree is paused.
      GetTree().Paused = true;
      // Bus 0 is the master bus, so every sound goes quiet.
      AudioServer.SetBusMute(0, true);
      // The takeover is deferred, so the other nodes are freed outside _Ready.
      CallDeferred(MethodName.TakeOver);
   }

   /// <summary>The web page's hostname, lowercased ("" anywhere but a browser).</summary>
   private static string PageHost()
   {
      var location = JavaScriptBridge.GetInterface("location");
      // A missing location gives an empty host, which matches no entry, so the gate closes.
      return location is null ? "" : location.Get("hostname").AsString().ToLowerInvariant();
   }

   /// <summary>The farewell: the tree swapped for one card with a link home.</summary>
   private void TakeOver()
   {
      // Every root child but this node goes. The card is built under this node, so it survives.
      foreach (Node child in GetTree().Root.GetChildren(false))
         if (child != this) child.QueueFree();
      // Layer 128 draws above the usual canvas layers.
      var layer = new CanvasLayer { Layer = 128 };
      AddChild(layer);
      var backdrop = new ColorRect { Color = new Color("1f2a44") };
      backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
      layer.AddChild(backdrop);
      var center = new CenterContainer();
      center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
      backdrop.AddChild(center);
      var column = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
      column.AddThemeConstantOverride("separation", 18);
      center.AddChild(column);
      var title = MenuStyle.Title("TorsaTec", 56, Colors.White);
      title.HorizontalAlignment = HorizontalAlignment.Center;
      column.AddChild(title);
      var text = MenuStyle.Body("Play it free at racing-game.example", 22, new Color("dfe6f5"));
      text.HorizontalAlignment = HorizontalAlignment.Center;
      column.AddChild(text);
      var go = new Button { Text = "Go to racing-game.example", CustomMinimumSize = new Vector2(320, 56) };
      go.AddThemeFontOverride("font", MenuStyle.Semi);
      go.AddThemeFontSizeOverride("font_size", 22);
      go.Pressed += () => OS.ShellOpen(Home);
      column.AddChild(go);
      WebPage.Ready();
   }
}
