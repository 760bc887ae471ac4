using System.Globalization;
using System.Linq;
using TorsaTec.Art;
using TorsaTec.Career;
using Godot;
using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The menu. Splash → home → Play / Collection / Trainer, each its own page. Blur + fade, out
/// and back, through <see cref="MenuTabs"/>.
/// </summary>
public partial class MenuScreen : Node
{
    private string? _passwordArg, _tabArg, _shotDir, _courseArg, _skinArg, _dexPick, _dexShow, _friendsFake, _liveFake, _liveJoin, _homeFake, _keysArg, _keywordArg, _skinsArg, _skinsTabArg, _racerArg, _racerLookArg, _albumArg;
    private bool _albumFlip;
    private int? _hallArg;
    private bool _bagArg;
    private ulong? _seedArg;
    private int _swapArg = -1, _teamSlotArg = -1, _focusArg = -1;   // -1: not given
    private double _shotAt, _quitAt = -1;            // a quit time of 0 or below is unset; below 0 quits after the shot
    private bool _settingsArg, _accountArg, _trainerArg, _homePickArg, _pickerArg, _dexArg, _freeArg, _goArg, _teamArg, _teamTabOnly, _friendsArg, _revealArg, _guideArg;
    private string? _settingsRowArg, _tourArg;       // "root"/"sound"/"look" · splash/look/wild/boss/profile
    private bool _tourWhole, _tourRace, _tourBook;   // single-shot extras (the book open, the race mid-run)
    private static bool _keysDone;                   // the command runs on the first open only
    private TitleStill? _still;
    private ContentPack? _pack;
    private CanvasLayer? _blurLayer;                     // the blur sits under the page, so the cards stay sharp
    private ShaderMaterial? _blurH, _blurV;
    private float _blur;
    private Tween? _blurTween;
    private CanvasLayer? _uiLayer;
    private Control? _root, _title, _home;
    private Label? _bug;
    private MenuTabs? _tabs;
    private Control? _pageHolder;
    private MenuCard? _chip;
    private int _tab;
    private readonly List<MenuPage> _pages = new();  // one a tab, in MenuTabs.All order
    private bool _atTitle = true;                    // the title shows, not a tab's page
    private float _bugRoom;                          // the portrait title's width for the bug and the language card
    private readonly System.Random _rng = new();
    private MenuWipe? _wipe;
    private ColorRect? _fade;
    private ColorRect? _dip;
    private SettingsSheet? _settings;
    private ReportSheet? _report;
    private bool _reportOpening;
    private Control? _modal;
    private bool _opened, _leaving, _changingRace;
    private const double CalloutDelay = 0.6;
    private bool _signedIn;                          // last state we saw on the cloud line
    private bool _newVersion;
    private bool _refreshWanted;
    private string? _wantCourse;
    private double _clock, _readyAt;
    private bool _shotTaken;
    private (float Music, float Sfx, float Cries) _bank;

    private const string TitleRegion = "kanto";      // the region that stars on the splash

    // The blur: a horizontal pass then a vertical one, each a 15-tap blur of whatever is behind
    // it. The wash and the dim are painted here too, over the top.
    private const string BlurShader = """
        shader_type canvas_item;
        uniform sampler2D screen : hint_screen_texture, filter_linear;
        uniform vec2 dir = vec2(1.0, 0.0);
        uniform float amount = 0.0;     // 0 sharp, 1 the full blur
        uniform float radius = 2.6;     // pixels per tap at the full blur
        uniform bool wash = false;
        uniform vec4 wash_color : source_color = vec4(0.914, 0.933, 0.969, 1.0);
        uniform float dark = 0.0;       // the Stadium look dims the race too
        void fragment() {
            vec2 step = dir * SCREEN_PIXEL_SIZE * radius * amount;
            vec3 sum = vec3(0.0);
            float w = 0.0;
            for (int i = -7; i <= 7; i++) {
                float k = exp(-float(i * i) / 24.0);
                sum += texture(screen, SCREEN_UV + step * float(i)).rgb * k;
                w += k;
            }
            vec3 c = sum / w;
            if (wash) {
                // Pale (or dark) behind the cards on the left and the tabs at the bottom.
                float x = SCREEN_UV.x, y = SCREEN_UV.y;
                float side = x < 0.38 ? mix(0.62, 0.2, x / 0.38) : mix(0.2, 0.0, clamp((x - 0.38) / 0.17, 0.0, 1.0));
                float low = mix(0.0, 0.55, clamp((y - 0.7) / 0.3, 0.0, 1.0));
                float a = 1.0 - (1.0 - side) * (1.0 - low);
                a = mix(a, max(a, 0.35), dark);
                c = mix(c, wash_color.rgb, a * amount);
                c *= 1.0 - 0.4 * dark * amount;
            }
            COLOR = vec4(c, 1.0);
        }
        """;
    // The edges get their own navy on top of the blur.
    private const string VignetteShader = """
        shader_type canvas_item;
        void fragment() {
            vec2 v = (UV - vec2(0.55, 0.4)) / vec2(0.8, 0.7);
            float edge = smoothstep(0.55, 1.0, length(v)) * 0.35;
            float low = (1.0 - smoothstep(0.55, 1.0, UV.y)) ;
            float bottom = (1.0 - low) * 0.55;
            COLOR = vec4(0.06, 0.1, 0.22, max(edge, bottom));
        }
        """;
    public const float MusicDuckDb = 3f;
    private bool _guideHomeTried;
    private const float RailWidth = 76;      // the fold rail at a side edge
    private const float RailTabHeight = 64;  //   the rail's chips are this tall
    private const float RailGapPoints = 6;   //   the gap between two of them, in points
    private const float RailGear = 52;       //   the settings chip at its foot
    private const float RailEdge = 8;        //   the margin from the chips to the screen's top and bottom

    // Preview/review only: show the opening line again.
    private bool _welcomeArg;
    private bool _welcome;       // the first-run welcome is showing
    private MenuCard? _play;         // "Start a team": the same card at the title and on the page, so we keep it once
    private Control? _bugBox;
    private Control? _bugLang;
    private Control? _bugCard;               // the welcome bubble's tail lands on this card
    private float _bugRight;
    private LineEdit? _nameField;
    private Label? _nameHint;

    private (string trainer, bool kept)? _welcomeBefore;

    public RaceView? Race { get; private set; }                 // the title scene only
    public ContentPack? Pack => Race?.Pack ?? _pack;
    public CareerContent? Content { get; private set; }
    public CareerSummary? Career { get; private set; }
    public CourseInfo? Featured { get; set; }                   // the one the attract runs

    public RacePage? RaceTab => _pages.OfType<RacePage>().FirstOrDefault();
    public SheetScale PageScale { get; private set; }           // what every page lays out to
    public bool Upright => !PageScale.Wide;                     // a tall tab strip; elsewhere the strip runs along the bottom
    public bool Rail => PageScale.Phone && PageScale.Wide;      // a phone landscape: the strip folds into its left side

    // A flag on the command line that is neither ours nor the viewer's hands the run to the race scene.
    public static bool ViewerCommandLine(string[] args)
    {
        var goArg = args.Contains("--menu-freerace-go");
        // Any "--" flag this menu does not own hands the run to the race scene. When
        // "--menu-freerace-go" is present, the viewer's own flags are let through too, so a free
        // race can be set up here and then started with race options.
        return args.Any(a => a.StartsWith("--", System.StringComparison.Ordinal) && !OwnArgs.Contains(a) && (!goArg || !ViewerArgs.Contains(a)));
    }

    public override void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        if (ViewerCommandLine(args))
        {
            // Hand over to the race scene and stay idle.
            ProcessMode = ProcessModeEnum.Disabled;
            // Deferred, because changing scene from inside _Ready would swap the tree while this
            // node is still being added to it.
            GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/Race.tscn");
            return;
        }

        MenuLaunch.Active = true;
        ParseArgs(args);
        // The look has to be chosen before Build and the blur read MenuStyle. A "--skin" from the
        // command line overrides the saved look.
        GameSettings.UseLook(_skinArg ?? GameSettings.Look);   // before anything builds; a preview's skin wins
        GameSettings.ApplyDisplay();
        // The attract course is drawn at random from the title region's non-showcase courses,
        // unless "--menu-course" names one.
        var course = _courseArg ?? Pick(CourseInfo.All.Where(c => !c.Showcase && c.Region == TitleRegion).ToList()).Key;
        if (GameSettings.InBrowser)
        {
            // The browser build never runs the race's own logic; the title shows a still instead.
            _pack = GameContent.LoadPack(true);
            _still = new TitleStill { First = _courseArg };
            AddChild(_still);
            _still.Changed += UpdateBug;
        }
        else
        {
            Race = new RaceView { Attract = true, CourseKey = course, Seed = _seedArg ?? NewSeed() };
            Race.UsePlaytest();
            AddChild(Race);
        }
        Content = CareerFiles.LoadContent();
        Career = CareerSummary.Read(Pack, Content, "current");
        // Featured is the first hit in this order: the "--menu-course" course, the last free-race
        // course, the attract course, the first shown course, and finally the first course of all.
        Featured = (_courseArg is not null ? CourseInfo.Get(_courseArg) : CourseInfo.GetShown(FreeRaceFile.Load().Course ?? ""))
            ?? CourseInfo.GetShown(course) ?? CourseInfo.Shown.FirstOrDefault() ?? CourseInfo.All[0];
        var bank = SoundBank.Load();
        _bank = (bank.MusicDb, bank.SfxDb, bank.CriesDb);
        BuildBlur();

        // Layer order: the page dim at 25, the pages at 30, and the still, fade and wipes at 40,
        // so a transition always covers every sheet.
        _uiLayer = new CanvasLayer { Layer = 30 };
        AddChild(_uiLayer);
        var overLayer = new CanvasLayer { Layer = 40 };            // the wipes and the fade, over every screen and sheet
        AddChild(overLayer);
        // Under the tabs only: a quiet dim while a page is up.
        var barsLayer = new CanvasLayer { Layer = 25 };
        AddChild(barsLayer);
        _dip = new ColorRect { Color = new Color("0c1226", 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _dip.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        barsLayer.AddChild(_dip);
        _fade = new ColorRect { Color = new Color(MenuStyle.Navy, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _fade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        overLayer.AddChild(_fade);
        if (MenuLaunch.TakeFadeIn(out var still))
        {
            // The way in came over the top: the last screen's still fades out to reveal this one.
            var intro = CreateTween();
            if (still is not null)
            {
                var over = new TextureRect { Texture = still, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = Control.MouseFilterEnum.Ignore };
                over.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                overLayer.AddChild(over);
                // Index 0 puts the carried-over still under the fade and the wipe, which are added
                // to the same layer.
                overLayer.MoveChild(over, 0);
                intro.TweenProperty(over, "modulate:a", 0f, 0.8).SetDelay(0.15);
                intro.TweenCallback(Callable.From(over.QueueFree));
            }
            else
            {
                // No recorded still: fade in from black.
                _fade.Color = Colors.Black;
                intro.TweenProperty(_fade, "color:a", 0f, 0.6).SetDelay(0.1);
                // After a fade from black, the fade goes back to transparent navy, the colour
                // every later transition expects.
                intro.TweenCallback(Callable.From(() => _fade.Color = new Color(MenuStyle.Navy, 0f)));
            }
        }
        _wipe = new MenuWipe();
        overLayer.AddChild(_wipe);

        var back = MenuLaunch.TakeReturnTab() ?? _tabArg;
        // The first-run welcome shows only on a cold open at the title, never when coming back to
        // a tab.
        _welcome = back is null && (_welcomeArg || FirstLaunch);
        if (back is not null)
        {
            _atTitle = false;
            _tab = MenuTabs.Index(back);
            // Coming back to the trainer tab reopens the trainer sheet through the same path as
            // "--menu-trainer".
            if (back == "trainer")
            {
                _trainerArg = true;
            }
            // A return to a page starts fully blurred, so the race never shows sharp behind the
            // page for a frame.
            SetBlur(1, 0);
        }
        Build();
        if (!_atTitle)
        {
            Duck(true);
            // This matches _pages[i] to MenuTabs.All[i], so the pages must be built in the same
            // order as the tab list.
            for (int i = 0; i < _pages.Count; i++)
            {
                // Restores the card that had focus on each page before the menu was left.
                if (MenuLaunch.LastCards.TryGetValue(MenuTabs.All[i].Key, out var last))
                {
                    _pages[i].LastCard = last;
                }
            }
            // false passes ShowTab's second argument as false for this first show.
            ShowTab(_tab, false);
            if (_pickerArg)
            {
                (_pages[_tab] as RacePage)?.OpenPicker();
            }
            if (_freeArg)
            {
                (_pages[_tab] as RacePage)?.OpenSetup(_swapArg, _goArg);
            }
            if (_teamArg)
            {
                // _teamTabOnly is the framing shot: the tab, nothing over it.
                if (RaceTab is { } t)
                {
                    // The sample team is used whichever tab is up. The sheet opens only when the
                    // race page is the current one and this is not the tab-only framing shot.
                    t.UseTeamSample(_pages[_tab] == t);
                    if (!_teamTabOnly && _pages[_tab] == t)
                    {
                        t.OpenTeam(_teamSlotArg);
                    }
                }
            }
            if (_friendsArg)
            {
                (_pages[_tab] as RacePage)?.OpenFriends(_friendsFake);
            }
            if (_liveFake is not null)
            {
                (_pages[_tab] as RacePage)?.OpenLive(false, false, _liveFake);
            }
            if (_liveJoin is not null)
            {
                if (_pages[_tab] is RacePage r)
                {
                    JoinLive(r, _liveJoin);
                }
            }
            if (_homeFake is not null)
            {
                // The home fake always goes to page 0, whichever tab is showing.
                if (_pages[0] is HomePage h)
                {
                    h.UseFake(_homeFake);
                }
            }
            if (_focusArg >= 0)
            {
                _pages[_tab].FocusCard(_focusArg);
            }
            if (_settingsArg)
            {
                OpenSettings(_settingsRowArg);   // a tour shot fronts its sheet's row
            }
            if (_guideArg)
            {
                GuideStart.Ask(this, true);
            }
            if (_accountArg)
            {
                OpenAccount();
            }
            if (_passwordArg is not null)
            {
                PasswordModal.OpenForStill(this, _passwordArg);
            }
            // Skipped when a "--menu-keys" run has already happened in this process, so the keys
            // drive the trainer instead of reopening it.
            if (_trainerArg && !_keysDone)
            {
                OpenTrainer();
            }
            if (_homePickArg)
            {
                OpenHomePick();
            }
            if (_dexArg)
            {
                OpenDex(_dexPick, _dexShow);
            }
            if (_skinsArg is not null)
            {
                // An empty "--menu-skins" value means the flag was given with no name, and is
                // passed on as null.
                OpenSkins(_skinsArg.Length > 0 ? _skinsArg : null, _skinsTabArg);
            }
            if (_racerArg is not null)
            {
                OpenRacer(_racerArg, _racerLookArg);
            }
            if (_albumArg is not null)
            {
                (_pages[_tab] as CollectionPage)?.OpenAlbum(_albumArg.Length > 0 ? _albumArg : null, _albumFlip);
            }
            if (_hallArg is { } hall)
            {
                (_pages[_tab] as CollectionPage)?.OpenHall(hall > 0 ? hall : null);
            }
            if (_bagArg)
            {
                (_pages[_tab] as CollectionPage)?.OpenBag();
            }
            if (_revealArg)
            {
                // A screenshot of the reveal runs it now. Otherwise it waits a frame, until the
                // page and any sheets opened above exist.
                Reveal(true);
            }
            else
            {
                Callable.From(() => Reveal(false)).CallDeferred();
            }
            Callable.From(GuideHome).CallDeferred();
            if (_keywordArg is not null)
            {
                ShowKeyword(_keywordArg);
            }
        }
        if (_keysArg is not null && !_keysDone)
        {
            PressKeys(_keysArg);
        }
        // Static and set after the keys are started, so a later open of the menu in the same run
        // never replays them.
        _keysDone |= _keysArg is not null;

        // Available size changed (the device rotated): rebuild at the new scale.
        GetViewport().SizeChanged += () =>
        {
            // Rebuilds only when the layout class changes. Upright also watches canvas size, and
            // Rail also watches pixel scale. A change under 0.01 is treated as noise.
            var now = SheetScale.For(this).InPoints();
            if (now.Wide != PageScale.Wide || now.Phone != PageScale.Phone
                || (Upright && now.Canvas != PageScale.Canvas)
                || (Rail && (now.Canvas != PageScale.Canvas || Mathf.Abs(now.Px - PageScale.Px) > 0.01f)))
            {
                RefreshSoon();
            }
        };
        var online = OnlineService.Instance;
        if (online is not null)
        {
            online.Pulled += OnPulled;
            online.Changed += OnOnlineChanged;
            // Subscribed before MenuOpened, so a pull or change it triggers is not missed.
            online.MenuOpened();
        }

        WebPage.Ready();
        _opened = true;

        if (_atTitle)
        {
            // Only from the title. A return to a page announces nothing.
            AnnounceTitle();
        }
        if (_tourArg is not null)
        {
            GuideTour.Begin(this, _tourArg, _tourWhole, _tourRace, _tourBook);   // after the open, so the reveal is done
        }
    }

    private void ParseArgs(string[] args)
    {
        var inv = CultureInfo.InvariantCulture;
        for (int i = 0; i < args.Length; i++)
        {
            // A flag at the end with no value gets "". Reading a value moves i past it, so values
            // are never taken as flags.
            string Next() => i + 1 < args.Length ? args[++i] : "";
            switch (args[i])
            {
                case "--menu-tab":
                    // Order matters. Flags using ??= keep an earlier "--menu-tab", while the race
                    // flags assign outright and win over it.
                    _tabArg = Next();
                    break;
                case "--menu-welcome":
                    _welcomeArg = true;
                    break;
                case "--menu-settings":
                    _settingsArg = true;
                    _tabArg ??= "home";
                    break;
                case "--menu-account":
                    _accountArg = true;
                    _tabArg ??= "home";
                    break;
                case "--menu-password":                      // the sign-in sheet (the picture-only shot)
                    _passwordArg = Next();
                    _tabArg ??= "home";
                    break;
                case "--menu-trainer":
                    _trainerArg = true;
                    _tabArg ??= "home";
                    break;
                case "--menu-homepick":
                    _homePickArg = true;
                    _tabArg ??= "home";
                    break;
                case "--menu-picker":
                    _pickerArg = true;
                    _tabArg = "race";
                    break;
                case "--menu-dex":
                    _dexArg = true;
                    _tabArg ??= "collection";
                    break;
                case "--menu-skins":
                    // The value is optional. The next argument is taken only if it is not another
                    // flag. "" means given with no name, and null means not given at all.
                    _skinsArg = i + 1 < args.Length && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal) ? Next() : "";
                    _tabArg ??= "collection";
                    break;
                case "--menu-skins-tab":
                    _skinsTabArg = Next();
                    _skinsArg ??= "";
                    _tabArg ??= "collection";
                    break;
                case "--menu-racer":
                    _racerArg = Next();
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal))
                    {
                        // The look is optional in the same way. "--menu-racer X --skin Y" takes no
                        // look.
                        _racerLookArg = Next();
                    }
                    _tabArg ??= "collection";
                    break;
                case "--menu-album":
                    _albumArg = i + 1 < args.Length && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal) ? Next() : "";
                    _tabArg ??= "collection";
                    break;
                case "--menu-album-flip":                    // the flip animation itself
                    _albumFlip = true;
                    _albumArg ??= "";
                    _tabArg ??= "collection";
                    break;
                case "--menu-album-code":                    // a code in, the album's look-up
                    {
                        var p = Next().Split(':');
                        _albumArg ??= "";
                        // "code:3" gives ("code", 3, album). A number that is missing or
                        // unreadable gives 0. The album name is used only if "--menu-album" came
                        // earlier on the line.
                        CareerPostcard.Demo = (p[0], p.Length > 1 && int.TryParse(p[1], out var v) ? v : 0, _albumArg.Length > 0 ? _albumArg : null);
                        _tabArg ??= "collection";
                        break;
                    }
                case "--menu-hall":
                    // "--menu-hall 2" opens hall 2. A bare "--menu-hall" stores 0, which opens
                    // with no hall chosen. A value that is not a number throws here.
                    _hallArg = i + 1 < args.Length && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal) ? int.Parse(Next(), inv) : 0;
                    _tabArg ??= "collection";
                    break;
                case "--menu-hall-code":                     // a visitor's code in, the look-up
                    {
                        var p = Next().Split(':');
                        CareerHallPage.Demo = (p[0], p.Length > 1 && int.TryParse(p[1], out var v) ? v : 0);
                        // A visitor's code opens hall 1 unless a hall was already given.
                        _hallArg ??= 1;
                        _tabArg ??= "collection";
                        break;
                    }
                case "--menu-bag":
                    _bagArg = true;
                    _tabArg ??= "collection";
                    break;
                case "--menu-reveal":                        // the brand reveal on a screenshot
                    _revealArg = true;
                    _tabArg ??= "home";
                    break;
                case "--menu-guide":
                    _guideArg = true;
                    _tabArg ??= "home";
                    break;
                case "--menu-settings-row":                  // the sheet opens on this row
                    _settingsRowArg = Next();
                    _settingsArg = true;
                    _tabArg ??= "home";
                    break;
                case "--guide-tour":                         // the guided tour standing one of its points
                    _tourArg = Next();
                    break;
                case "--guide-tour-whole":
                    _tourWhole = true;
                    break;
                case "--guide-tour-race":
                    _tourRace = true;
                    break;
                case "--guide-tour-book":
                    _tourBook = true;
                    break;
                case "--menu-dex-pick":
                    _dexPick = Next();
                    _dexArg = true;
                    _tabArg ??= "collection";
                    break;
                case "--menu-dex-show":
                    _dexShow = Next();
                    _dexArg = true;
                    _tabArg ??= "collection";
                    break;
                case "--menu-freerace":
                    _freeArg = true;
                    _tabArg = "race";
                    break;
                case "--menu-freerace-go":
                    _freeArg = _goArg = true;
                    _tabArg = "race";
                    break;
                case "--menu-freerace-swap":
                    _freeArg = true;
                    _tabArg = "race";
                    // int.Parse throws on a missing or non-numeric value, because Next gives ""
                    // there.
                    _swapArg = int.Parse(Next(), inv);
                    break;
                case "--menu-teamtrials":
                    _teamArg = true;
                    _tabArg = "race";
                    break;
                case "--menu-teamtrials-tab":
                    _teamArg = _teamTabOnly = true;
                    _tabArg = "race";
                    break;
                case "--menu-teamtrials-slot":
                    _teamArg = true;
                    _tabArg = "race";
                    _teamSlotArg = int.Parse(Next(), inv);
                    break;
                case "--menu-friends":
                    _friendsArg = true;
                    _tabArg = "race";
                    break;
                case "--menu-friends-fake":
                    _friendsArg = true;
                    _tabArg = "race";
                    _friendsFake = Next();
                    break;
                case "--menu-live-fake":                      // a named live race
                    _tabArg = "race";
                    _liveFake = Next();
                    break;
                case "--menu-live-join":                      // joining a race by its code
                    _tabArg = "race";
                    _liveJoin = Next();
                    break;
                case "--menu-home-fake":                    // the home card's next race, a fake (a shot, no save)
                    _homeFake = Next();
                    _tabArg ??= "home";
                    break;
                case "--menu-focus":
                    _focusArg = int.Parse(Next(), inv);
                    break;
                case "--menu-keys":
                    _keysArg = Next();
                    break;
                case "--menu-keyword":
                    _keywordArg = Next();
                    break;
                case "--menu-shot":
                    _shotDir = Next();
                    break;
                case "--menu-shot-at":
                    _shotAt = double.Parse(Next(), inv);
                    break;
                case "--menu-quit-at":
                    _quitAt = double.Parse(Next(), inv);
                    break;
                case "--menu-course":
                    _courseArg = Next();
                    break;
                case "--menu-seed":
                    // The seed must be a non-negative integer within ulong range, or parsing
                    // throws.
                    _seedArg = ulong.Parse(Next(), inv);
                    break;
                case "--skin":
                    _skinArg = Next();
                    break;
            }
        }
        if (_shotDir is not null)
        {
            // Created up front so the shot can be written without checking the folder later.
            DirAccess.MakeDirRecursiveAbsolute(_shotDir);
        }
    }

    // --menu-keys: navigate the interface the way a player does, one key every 0.8s.
    private async System.Threading.Tasks.Task PressKeys(string keys)
    {
        foreach (var name in keys.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            // The true keeps the timer running while the tree is paused, so the keys still arrive
            // under a paused sheet.
            await ToSignal(GetTree().CreateTimer(0.8, true), SceneTreeTimer.SignalName.Timeout);
            // The menu may have been freed or changed scene during the wait.
            if (!IsInstanceValid(this))
            {
                return;
            }
            // "wait" spends one 0.8s step doing nothing. "up,wait,accept" presses ui_up, pauses,
            // then presses ui_accept 1.6s after ui_up.
            if (name == "wait")
            {
                continue;
            }
            // A press and release pair, so handlers that act on the release also fire.
            Input.ParseInputEvent(new InputEventAction { Action = "ui_" + name, Pressed = true });
            Input.ParseInputEvent(new InputEventAction { Action = "ui_" + name, Pressed = false });
        }
    }

    // --menu-keyword: open a card's keyword link after a second.
    private async System.Threading.Tasks.Task ShowKeyword(string spec)
    {
        await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
        if (!IsInstanceValid(this))
        {
            return;
        }
        if (!KeywordDemo.Run(this, spec))
        {
            GD.Print($"--menu-keyword: no link to \"{spec}\" on this screen");
        }
    }

    private T Pick<T>(System.Collections.Generic.IReadOnlyList<T> list) => list[_rng.Next(list.Count)];

    // A fresh race every time the menu opens.
    private ulong NewSeed() => (ulong)_rng.NextInt64(1, 1000000);

    private void Build()
    {
        ((Node?)_root)?.QueueFree();
        _pages.Clear();
        _root = new Control { Theme = UiTheme.Build(), MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddToGroup("plays_upright");
        _uiLayer!.AddChild(_root);
        // Index 0 keeps the pages under the sheets and modals already on this layer.
        _uiLayer.MoveChild(_root, 0);
        _title = BuildTitle();
        _root.AddChild(_title);
        _home = BuildHome();
        _root.AddChild(_home);
        _title.Visible = _atTitle;
        _home.Visible = !_atTitle;
        // At the title: take the keyboard to the play card.
        Callable.From(() => { if (_atTitle && _settings is null && _modal is null && _play is not null && IsInstanceValid(_play)) { _play.GrabFocus(); } }).CallDeferred();
        // The wash matches the look: pale in the light look, the dark colour otherwise.
        _blurV!.SetShaderParameter("wash_color", MenuStyle.Skin.Light ? new Color("e9eef7") : MenuStyle.Dark);
        // The dark look dims the race under the blur too.
        _blurV.SetShaderParameter("dark", MenuStyle.Skin.Light ? 0.0f : 1.0f);
        UpdateBug();

        // Remember the state the indicator shows, so the open checks have something to compare
        _signedIn = OnlineService.Instance?.SignedIn ?? false;
        _newVersion = OnlineService.Instance?.NewVersion ?? false;
    }
}
