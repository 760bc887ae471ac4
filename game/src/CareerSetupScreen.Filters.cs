using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

public partial class CareerSetupScreen
{
    /// <summary>A subject that asked to change its nature and waits for the same pick again.</summary>
    int? _natureConfirm;
    /// <summary>The note shown with a nature pick; cleared when a change waits for its confirmation.</summary>
    string _natureNote;

    /// <summary>The picker's best-stat filter; null shows every stat.</summary>
    void SetStat(Stat? stat) { _stat = stat; _highlight = null; RefreshPicker(); }

    /// <summary>The picker's type filter; null shows every type.</summary>
    void SetType(string type) { _type = type; _highlight = null; RefreshPicker(); }

    /// <summary>Whether any species on the roster has the type, so the filter has a chip for it.</summary>
    bool AcceptsType(string type) => _roster?.Any(s => s.Types.Contains(type)) == true;

    /// <summary>A subject whose nature was already changed from its own asks once more before it
    /// changes again: the first pick marks it, the same subject's next pick goes through.</summary>
    bool ChangingTheNature(int id)
    {
        if (_natureConfirm == id) { _natureConfirm = null; return false; }
        var subjects = NatureSubjects();
        return id < subjects.Count && subjects[id].Picked != null && subjects[id].Picked != subjects[id].Entry.Nature;
    }

    void SetRacerNature(int id, string nature) => PickNature(id, nature);
    void SetFluteNature(int id, string nature) => PickNature(id, nature);
    void SetCatchNature(int id, string nature) => PickNature(id, nature);

    /// <summary>The partner head row's width without its note: the coverage tiles and the buttons.</summary>
    float HeadButtonsWidth() => (_coverage?.GetCombinedMinimumSize().X ?? 0) + (_headButtons?.GetCombinedMinimumSize().X ?? 0);
}

/// <summary>A section's caption in the setup screen's drawers, its tip on hover or a tap.</summary>
public static class CareerSectionHeader
{
    public static Control Make(string title, string tip)
    {
        var head = CareerSetupScreen.Caption(title, 14);
        head.MouseFilter = Control.MouseFilterEnum.Pass;
        head.TooltipText = CareerRankLook.Wrap(tip);
        CareerRankLook.TapShows(head);
        return head;
    }
}
