/*
 * Shows a settings modal whose pages come from the Tabs list. Build lays out the dim backdrop,
 * panel, tab chips, scrolling row column, help line and close hint, then ShowTab fills the column
 * with fresh rows from Rows for the chosen tab. Each row carries its own getter and setter
 * lambdas, so a change is stored through GameSettings, AudioSettings and the like as soon as it is
 * made, while look, language and text-size changes are also passed up through LookChanged. Rows is
 * called as well just to learn a tab's ids, which decides which chips show and which tab opens for
 * FocusRow. Close runs once, hands focus back, raises Closed and frees the sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game;

/// <summary>
/// The settings modal, over the menu or the pause sheet: one tab a page (race, sound, display,
/// language, guide, controls), each a column of SettingRows and ControlRows that save as they
/// change. Esc, the close hint or a tap outside closes it; Q and E turn the tabs.
/// </summary>
public partial class SettingsSheet : Control
{
    /// <summary>The row to open on, by id; its tab opens with it.</summary>
    public string FocusRow;
    /// <summary>The look and camera rows; off where no race view or menu can take a new look.</summary>
    public bool ShowLook = true;

    /// <summary>
    /// Raised from Close, at most once, before the sheet is queued for freeing.
    /// </summary>
    public event Action Closed;
    /// <summary>A new look (or language) was chosen, by its key; the screen behind rebuilds.</summary>
    public event Action<string> LookChanged;
    /// <summary>A new camera was chosen.</summary>
    public event Action<CameraMode> CameraChanged;

    /// <summary>
    /// The order here is the chip order and the order Q and E step through; each id also names its
    /// chip's text and its case in Rows.
    /// </summary>
    private static readonly string[] Tabs = ["race", "sound", "display", "language", "guide", "controls"];

    private SheetScale _s;
    /// <summary>
    /// Index into Tabs of the page now shown.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Set by the first Close, so a second close request, or input arriving while the sheet waits
    /// to be freed, does nothing.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Whatever held focus when the sheet opened, given focus again on close if it still exists and
    /// is visible.
    /// </summary>
    private Control _returnFocus;
    private PanelContainer _panel;
    private VBoxContainer _rows;
    private Label _help;
    /// <summary>
    /// Parallel to Tabs: chip i belongs to Tabs[i]; ShowTab reads their Visible flags to know which
    /// tabs can be reached.
    /// </summary>
    private readonly List<SettingChip> _tabChips = new();

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // Opened from the pause sheet, where the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // FocusRow must be set before the sheet enters the tree, since both the returning focus
        // and the opening tab are fixed here.
        _returnFocus = GetViewport().GuiGetFocusOwner();
        // Each tab's rows are built and freed until one holds FocusRow; FindIndex gives -1 when
        // none does, which Math.Max turns into the first tab.
        _tab = FocusRow != null ? Math.Max(0, Array.FindIndex(Tabs, t => RowIds(t).Contains(FocusRow))) : 0;
        Build();
        MenuSound.Play("select");
    }

    /// <summary>Builds the sheet again in the look now in use, on the same tab and row.</summary>
    public void Restyle()
    {
        // Read before the children go, since focus is lost with them; when nothing inside has
        // focus the earlier FocusRow is kept.
        FocusRow = FocusedRowName() ?? FocusRow;
        foreach (var child in GetChildren())
        {
            // Removing at once takes the old nodes out of the tree now, while QueueFree only frees
            // them later, so the old and new builds never sit side by side.
            RemoveChild(child);
            child.QueueFree();
        }
        Build();
    }

    /// <summary>The id of the row that has focus, or null.</summary>
    public string FocusedRowName() => GetViewport()?.GuiGetFocusOwner() is { } focus && IsAncestorOf(focus) ? RowId(focus) : null;

    public void Close()
    {
        // The dim backdrop, the close button, the hint and Esc can each call this.
        if (_closing) return;
        _closing = true;
        MenuSound.Play("back");
        // The old focus may have been freed or hidden while the sheet was up, and GrabFocus is
        // only tried when it is neither.
        if (_returnFocus != null && IsInstanceValid(_returnFocus) && _returnFocus.IsVisibleInTree())
            _returnFocus.GrabFocus();
        Closed?.Invoke();
        QueueFree();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (_closing) return;
        // Only these three actions are marked handled; any other input falls through to the else
        // return and stays unhandled.
        if (e.IsActionPressed("ui_cancel")) Close();
        else if (Controls.Pressed(e, "tab-prev")) ShowTab(_tab - 1, true);
        else if (Controls.Pressed(e, "tab-next")) ShowTab(_tab + 1, true);
        else return;
        GetViewport().SetInputAsHandled();
    }

    private void Build()
    {
        Theme = UiTheme.Build();
        _s = SheetScale.For(this);
        var dim = new ColorRect { Color = new Color(MenuStyle.Navy, 0.6f) };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        // A tap on the dim area around the panel closes the sheet.
        MenuSheet.TapToClose(dim, Close);
        // Ignores the mouse so taps beside the panel pass through to the dim rect, while the panel
        // itself stops them.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(center);
        _panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        _panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 26, 20));
        center.AddChild(_panel);
        var column = MenuStyle.VBox(12);
        // Fits the canvas with margins, capped at 760 by 620; a 640 by 360 canvas gives 600 by
        // 280.
        column.CustomMinimumSize = new Vector2(Math.Min(_s.Canvas.X - 40f, 760f), Math.Min(_s.Canvas.Y - 80f, 620f));
        _panel.AddChild(column);

        var head = MenuStyle.HBox(12);
        column.AddChild(head);
        var title = MenuStyle.Title(GameText.Get("menu.trainer.settings-title"), _s.T(30));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        head.AddChild(MenuSheet.CloseButton(_s, Close));

        var tabs = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        tabs.AddThemeConstantOverride("h_separation", 6);
        column.AddChild(tabs);
        _tabChips.Clear();
        for (var i = 0; i < Tabs.Length; i++)
        {
            // A copy per pass, so each chip's click handler keeps its own index rather than the
            // shared loop variable.
            var index = i;
            // A tab whose Rows gives nothing, such as race when ShowLook is off, gets a hidden
            // chip and is skipped by ShowTab.
            var chip = new SettingChip { Text = GameText.Get("settings.tab." + Tabs[i]), Visible = RowIds(Tabs[i]).Count > 0 };
            chip.Clicked += () => ShowTab(index, false);
            tabs.AddChild(chip);
            _tabChips.Add(chip);
        }

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true, SizeFlagsVertical = SizeFlags.ExpandFill };
        column.AddChild(scroll);
        _rows = MenuStyle.VBox(4);
        _rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(_rows);

        _help = MenuStyle.Para("", _s.T(14), MenuStyle.Muted);
        column.AddChild(_help);

        // The close hint: its key where keys show, and a tap on it closes the sheet on any screen.
        var hint = TouchTargets.Grow(MenuStyle.HBox(6));
        hint.MouseFilter = MouseFilterEnum.Stop;
        hint.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        hint.AddChild(MenuStyle.Key("Esc"));
        hint.AddChild(MenuStyle.IconRect("close", MenuStyle.Muted, 18));
        hint.AddChild(MenuStyle.Caps(GameText.Get("menu.hint.back"), _s.T(12)));
        // AcceptEvent keeps the tap from reaching the controls beneath.
        hint.GuiInput += e => { if (Taps.Up(e)) { hint.AcceptEvent(); Close(); } };
        column.AddChild(hint);

        // Called with focus false so it always rebuilds, plays no tab sound and leaves the first
        // focus to the lines below.
        ShowTab(_tab, false);
        // The row whose id is FocusRow, any first row when FocusRow is null, or else the tab's
        // first row.
        var first = _rows.GetChildren().OfType<Control>().FirstOrDefault(c => FocusRow == null || RowId(c) == FocusRow)
            ?? _rows.GetChildren().OfType<Control>().FirstOrDefault();
        first?.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void ShowTab(int tab, bool focus)
    {
        // Tabs with no rows here (a single language) are stepped over.
        var shown = Enumerable.Range(0, Tabs.Length).Where(i => _tabChips.Count <= i || _tabChips[i].Visible).ToList();
        if (!shown.Contains(tab))
        {
            // Past either end the call does nothing, so Q on the first tab and E on the last do
            // not wrap.
            if (tab < 0 || tab >= Tabs.Length) return;
            // A hidden target moves on to the nearest shown tab in the direction of travel, or
            // stays put if none: shown 0, 1, 2, 4, 5 with _tab 2 and E pressed gives 3, then 4.
            tab = tab < _tab ? shown.LastOrDefault(i => i < tab, _tab) : shown.FirstOrDefault(i => i > tab, _tab);
        }
        // A keyed turn that found nowhere to go returns here, with no sound and no rebuild; clicks
        // always rebuild.
        if (focus && tab == _tab) return;
        _tab = tab;
        for (var i = 0; i < _tabChips.Count; i++) _tabChips[i].On = i == tab;
        foreach (var child in _rows.GetChildren())
        {
            _rows.RemoveChild(child);
            child.QueueFree();
        }
        foreach (var row in Rows(Tabs[tab]))
        {
            switch (row)
            {
                case SettingRow setting:
                    setting.Focused += () => _help.Text = setting.Help;
                    break;
                case ControlRow control:
                    control.Focused += () => _help.Text = control.Help;
                    // A null message puts the row's own help text back.
                    control.Says += said => _help.Text = said ?? control.Help;
                    break;
            }
            _rows.AddChild(row);
        }
        // Cleared so the last tab's help never shows until a new row takes focus.
        _help.Text = "";
        if (focus)
        {
            MenuSound.Play("tab");
            _rows.GetChildOrNull<Control>(0)?.CallDeferred(Control.MethodName.GrabFocus);
        }
    }

    private static string RowId(Node row) => row switch
    {
        SettingRow s => s.Id,
        ControlRow c => c.Id,
        _ => null,
    };

    /// <summary>The ids of a tab's rows; the rows made to ask are freed at once.</summary>
    private List<string> RowIds(string tab)
    {
        var rows = Rows(tab);
        var ids = rows.Select(RowId).ToList();
        // These rows were never added to the tree, so they can be freed at once.
        foreach (var row in rows) row.Free();
        return ids;
    }

    private SettingRow Row(string id, string[] choices, Func<int> get, Action<int> set) =>
        new(GameText.Get("settings." + id)) { Id = id, Help = GameText.Find("settings." + id + ".help") ?? "", Choices = choices, Get = get, Set = set, Sheet = _s };

    private SettingRow Slider(string id, Func<int> get, Action<int> set)
    {
        // No choice labels; the Slider flag makes the row a slider.
        var row = Row(id, [], get, set);
        row.Slider = true;
        return row;
    }

    /// <summary>The subtitle settings Announcer reads, in the row's order.</summary>
    private static readonly string[] Subtitles = ["auto", "on", "off"];

    private static string[] Words(params string[] keys) => keys.Select(k => GameText.Get("settings." + k)).ToArray();

    /// <summary>A tab's rows, made afresh each time the tab shows.</summary>
    private List<Control> Rows(string tab)
    {
        var rows = new List<Control>();
        switch (tab)
        {
            case "race":
                if (ShowLook)
                    rows.Add(Row("camera", Words("camera.dynamic", "camera.hybrid", "camera.side"), () => (int)GameSettings.Camera, v =>
                    {
                        GameSettings.SetCamera((CameraMode)v);
                        CameraChanged?.Invoke((CameraMode)v);
                    }));
                break;
            case "sound":
                rows.Add(Slider("sound", () => AudioSettings.Volume, v => AudioSettings.Set(volume: v)));
                rows.Add(Slider("music", () => AudioSettings.MusicLevel, v => AudioSettings.Set(musicLevel: v)));
                rows.Add(Slider("effects", () => AudioSettings.EffectsLevel, v => AudioSettings.Set(effects: v)));
                rows.Add(Slider("cries", () => AudioSettings.CriesLevel, v => AudioSettings.Set(cries: v)));
                if (Announcer.Languages.Count > 0)
                {
                    rows.Add(Slider("announcer", () => AudioSettings.AnnouncerLevel, v => AudioSettings.Set(announcerLevel: v)));
                    // The voice: off, or one of the languages that ship a bank and lines.
                    var voices = Announcer.Languages.ToList();
                    // Choice 0 is off and voice i sits at choice i + 1; the getter's IndexOf gives
                    // -1 for off or an unknown voice, which lands on 0.
                    rows.Add(Row("announcer-voice", [GameText.Get("settings.off"), .. voices.Select(v => Languages.Find(v)?.Name ?? v)],
                        () => voices.IndexOf(AudioSettings.AnnouncerVoice) + 1, v => AudioSettings.Set(announcer: v == 0 ? "off" : voices[v - 1])));
                    // The words follow the Subtitles order; an unknown stored value shows as auto.
                    rows.Add(Row("subtitles", Words("subtitles.auto", "on", "off"), () => Math.Max(0, Array.IndexOf(Subtitles, AudioSettings.Subtitles)),
                        v => AudioSettings.Set(subtitles: Subtitles[v])));
                }
                // An unknown stored track shows as the first one.
                rows.Add(Row("menu-music", MenuSound.MenuTracks.Select(t => GameText.Get("settings.menu-music." + t)).ToArray(),
                    () => Math.Max(0, Array.IndexOf(MenuSound.MenuTracks, AudioSettings.MenuMusic)), v => AudioSettings.Set(menuMusic: MenuSound.MenuTracks[v])));
                rows.Add(Row("guiding-light", MenuSound.GuidingLightVersions.Select(g => GameText.Get("settings.guiding-light." + g.Id)).ToArray(),
                    () => Math.Max(0, Array.FindIndex(MenuSound.GuidingLightVersions, g => g.Id == AudioSettings.GuidingLight)),
                    v => AudioSettings.Set(guidingLight: MenuSound.GuidingLightVersions[v].Id)));
                break;
            case "display":
                rows.Add(Row("graphics", Words("graphics.full", "graphics.lighter"), () => GameSettings.Lighter ? 1 : 0, v => GameSettings.SetLighter(v == 1)));
                if (ShowLook)
                    rows.Add(Row("look", UiSkins.All.Select(u => u.Name).ToArray(),
                        () => Math.Max(0, Array.FindIndex(UiSkins.All, u => u.Key == GameSettings.Look)), v =>
                        {
                            GameSettings.SetLook(UiSkins.All[v].Key);
                            LookChanged?.Invoke(UiSkins.All[v].Key);
                        }));
                // Labels are the scales as percents, so 1.25 reads 125%; LookChanged is raised
                // with the current look so the screen behind rebuilds at the new size.
                rows.Add(Row("text-size", GameSettings.TextScales.Select(t => $"{t * 100:0}%").ToArray(), () => GameSettings.TextSize, v =>
                {
                    GameSettings.SetTextSize(v);
                    LookChanged?.Invoke(GameSettings.Look);
                }));
                // Window rows only off the browser build.
                if (!GameSettings.InBrowser)
                {
                    rows.Add(Row("fullscreen", Words("off", "on"), () => GameSettings.Fullscreen ? 1 : 0, v => GameSettings.SetFullscreen(v == 1)));
                    // Sizes are taken once when the tab builds; a window size not in the list
                    // shows as the first choice.
                    var sizes = GameSettings.SizesThatFit();
                    rows.Add(Row("window", sizes.Select(z => $"{z.X}×{z.Y}").ToArray(),
                        () => Math.Max(0, Array.IndexOf(sizes, GameSettings.WindowSize)), v => GameSettings.SetWindowSize(sizes[v])));
                    rows.Add(Row("vsync", Words("off", "on"), () => GameSettings.VSync ? 1 : 0, v => GameSettings.SetVSync(v == 1)));
                }
                break;
            case "language":
                var offered = GameText.Offered;
                // With nothing to choose, the tab has no rows and its chip is hidden.
                if (GameText.Choosable)
                    rows.Add(Row("language", offered.Select(l => l.Name).ToArray(),
                        () => Math.Max(0, offered.ToList().IndexOf(GameText.Language)), v =>
                        {
                            GameSettings.SetLanguage(offered[v].Code);
                            // Raised with the unchanged look so the screen behind rebuilds in the
                            // new language.
                            LookChanged?.Invoke(GameSettings.Look);
                        }));
                break;
            case "guide":
                // On is choice 0 and off choice 1, the reverse of Quiet.
                rows.Add(Row("guide", Words("on", "off"), () => CareerGuide.Now.Quiet ? 1 : 0, v => CareerGuide.Hush(v == 1)));
                break;
            case "controls":
                // One choice, never on: choosing it puts every binding back.
                rows.Add(Row("controls-reset", Words("controls-reset.do"), () => -1, _ => Controls.Reset()));
                // One row for each binding in Controls.All.
                rows.AddRange(Controls.All.Select(c => new ControlRow(c.Id)));
                break;
        }
        return rows;
    }
}
