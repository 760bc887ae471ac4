using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

partial class CareerCamp
{
    /// <summary>Starts the next demo the command line asked for, each once: the scripted screens
    /// (paddock, races, info, cards, goal, shop, use, teach, bag, stages), the evolution, the
    /// coach's visit and the signature check, and the turn's follow-up (a pending teaching event or
    /// catch). The visit, check and follow-up come back here once the camp has settled.</summary>
    void StartDemos()
    {
        var demo = new DemoLaunch { owner = this };
        if (_demoEvolve != null)
        {
            var words = _demoEvolve.Split(',', StringSplitOptions.RemoveEmptyEntries);
            _demoEvolve = null;
            demo.stop = words.Contains("stop");
            demo.everstone = words.Contains("everstone");
            demo.names = words.Where(w => w != "stop" && w != "everstone").ToArray();
            if (demo.names.Length == 0) return;
            _busy = true;
            demo.PlayEvolution();
        }
        else if (_demoCoachVisit) { _demoCoachVisit = false; _busy = true; new DemoVisit { demo = demo, shown = DemoCoachVisit() }.Play(); }
        else if (_demoSignatureCheck) { _demoSignatureCheck = false; _busy = true; new DemoCheck { demo = demo, check = DemoSignatureCheck() }.Play(); }
        else if (_demoPartnerMove || _demoCatching) { _demoPartnerMove = _demoCatching = false; _busy = true; demo.PlayTurn(); }
        else if (_demoStages != null)
        {
            var list = _demoStages.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(':')).ToList();
            _demoStages = null;
            _busy = true;
            new DemoStages { demo = demo, list = list }.Play();
        }
        else if (_demoPaddock >= 0) { _demoPaddock = -1; PlayPaddockDemo(); }
        else if (_demoRaces >= 0) { _demoRaces = -1; PlayRacesDemo(); }
        else if (_demoInfo) { _demoInfo = false; PlayInfoDemo(); }
        else if (_demoCards) { _demoCards = false; PlayCardsDemo(); }
        else if (_demoGoal) { _demoGoal = false; PlayGoalDemo(); }
        else if (_demoShop) { _demoShop = false; PlayShopDemo(); }
        else if (_demoUse) { _demoUse = false; PlayUseDemo(); }
        else if (_demoTeach) { _demoTeach = false; new DemoTeach { demo = demo }.Play(); }
        else if (_demoBag) { _demoBag = false; DemoPointer(); PlayBagDemo(); }
    }

    /// <summary>One staged training of the stages demo: the named facility's stage with the gains
    /// its option shows (or a made-up 14 on its stat), its partners, failed when the step says
    /// "fail"; then the next, and quit after the last.</summary>
    void PlayDemoStage(List<string[]> list, int i)
    {
        var step = new DemoStageStep { owner = this, list = list, i = i, facilities = _content.Rules.Facilities, bond = _content.Partners.Bond };
        if (i >= list.Count) { DemoAfter(0.5, step.quit ??= step.Quit); return; }
        step.d = list[i];
        step.fi = Array.FindIndex(step.facilities, step.IsPicked);
        if (step.fi < 0) { step.PlayNext(); return; }
        step.o = _preview?.Options.FirstOrDefault(step.IsPickedTraining);
        step.stat = (int)step.facilities[step.fi].Stat;
        step.fail = step.d.Contains("fail");
        var partners = (step.o?.Partners.Select(p => p.Index) ?? Enumerable.Range(1, Math.Min(2, _run.Deck.Count - 1)))
            .Select(step.PartnerOf).ToList();
        var gains = Enumerable.Range(0, 5).Select(step.GainOf).ToArray();
        var mood = _run.State.Mood;
        var report = new TurnReport(_run.State.Turn, _run.Date(_run.State.Turn), CareerAction.Train(step.d[0]), step.fail,
            new StatBlock(gains[0], gains[1], gains[2], gains[3], gains[4]), 0, mood, mood, 0);
        ShowStage(step.fi, partners, report, 0, step.o?.Level ?? 1, 0, step.WaitNext);
    }

    /// <summary>The paddock demo's end: the paddock's race button pressed, so the race is watched.</summary>
    void PlayWatch()
    {
        if (_paddock?.RaceButton is { } go && GodotObject.IsInstanceValid(go)) DemoClick(go, 1.0, () => { });
        else FinishDemo();
    }

    /// <summary>The bag demo: the bag opened over the camp, its shot, then quit.</summary>
    void PlayBagDemo()
    {
        _busy = false;
        OpenBag();
        DemoAfter(1.2, () => DemoShot("bag"));
    }

    /// <summary>What is on screen now, as the demo's last shot.</summary>
    void PlaySnapshotDemo() => DemoShot("snapshot");

    /// <summary>A shot of the screen, then the demo ends.</summary>
    void DemoShot(string name)
    {
        Shot(name);
        FinishDemo();
    }
}

partial class CareerCamp
{
    /// <summary>A spot of the race picker, by the name the picker files it under.</summary>
    static Control DemoPick(CampRacePicker picker, string spot) => picker.Spots.GetValueOrDefault(spot);

    /// <summary>The pointer walks to the control and holds the button down on it, lit as pressed;
    /// then goes on. A missing control goes straight on.</summary>
    void DemoPress(Control c, Action then)
    {
        if (c == null || !GodotObject.IsInstanceValid(c)) { then(); return; }
        PointTo(Middle(c), 0.6, () =>
        {
            _pointer!.Click();
            var p = OnWindow(Middle(c));
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = p, GlobalPosition = p });
            DemoAfter(0.4, then);
        });
    }

    /// <summary>The held button let go over the control.</summary>
    void DemoUnpress(Control c)
    {
        if (c == null || !GodotObject.IsInstanceValid(c)) return;
        var p = OnWindow(Middle(c));
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = p, GlobalPosition = p });
    }

    /// <summary>The races demo's pick, lit: its shot, then the press let go so the pick opens its race;
    /// a last shot and the demo ends.</summary>
    void DemoPicked(CampRacePicker picker)
    {
        Shot("races-picked");
        DemoUnpress(DemoPick(picker, "map0"));
        DemoAfter(1.6, () => DemoShot("races-opened"));
    }
}

partial class CareerCamp
{
    /// <summary>The steady bot takes the camp over from here, at the camp's own pace.</summary>
    void StartBot()
    {
        _demoHold = false;
        _busy = false;
        _clock = 0;
        TourBot("steady", _turnDelay, _raceSpeed, _tourRaceAfter);
    }
}
