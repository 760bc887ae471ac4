using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
    /// <summary>Walks through the move picker: the slot row, its first line, the
    /// learned list when the picker has one, and the Course tab. The screen's busy
    /// state is put back when the guide closes.</summary>
    void MovesGuide()
    {
        if (!GodotObject.IsInstanceValid(Paddock) || Paddock!.Picker == null)
            return;
        // The keyword cards talk about the racer; here the racer is this one.
        var names = new Dictionary<string, string>
        {
            ["racer"] = RacerName,
            ["course"] = GameText.Get("moves.tab.course"),
        };
        var pages = new List<ChanseyPage>
        {
            new(GameText.Get("guide.moves.slots"), "Happy", () => Around(
                Picker()?.SlotRows.ToArray() ?? System.Array.Empty<Control>()), Values: names),
            new(GameText.Get("guide.moves.lines"), "Normal", () => Around(
                Picker()?.SlotRows.FirstOrDefault()), Values: names),
        };
        // Shared by every call of the page's target lambda, so the list is scrolled to its first
        // row only the first time, not on each refresh.
        var shown = false;
        var picker = Picker();
        if (picker != null && (picker.LearnedArea != null || picker.NextCard != null))
        {
            // The learned list may sit in a scroll box: the page points only at the
            // part of it the box shows, or at the next card when there is no list.
            pages.Add(new(GameText.Get("guide.moves.swap"), "Inspired", () =>
            {
                // Targets are looked up again on each call because the paddock can be freed while
                // the guide is open.
                var pk = Picker();
                if (pk == null)
                    return null;
                var inHand = pk.LearnedArea;
                if (inHand == null || !GodotObject.IsInstanceValid(inHand))
                    return Around(pk.NextCard);
                var scroll = inHand.GetParent();
                // The list may be nested several levels below its scroll box, so the walk climbs
                // until it finds one or runs out of parents.
                while (scroll != null && scroll is not ScrollContainer)
                    scroll = scroll.GetParent();
                if (scroll is not ScrollContainer learned)
                    return Around(inHand);
                // The first learned row is brought into view once.
                if (!shown && pk.LearnedList?.GetChildCount() > 0 &&
                    pk.LearnedList.GetChild(0) is Control first)
                {
                    shown = true;
                    learned.EnsureControlVisible(first);
                }
                // The scroll box's own rectangle in canvas space is the visible window; rows
                // scrolled out of it fall outside this rect.
                var shut = learned.GetGlobalTransformWithCanvas()
                    * new Rect2(Vector2.Zero, learned.Size);
                var clip = Around(inHand);
                // Only the visible slice of the list is highlighted; when the list is wholly
                // scrolled away the page gets no target.
                return clip is { } drawn && drawn.Intersects(shut) ? drawn.Intersection(shut) : null;
            }, Values: names));
        }
        pages.Add(new(GameText.Get("guide.moves.course"), "Joyous",
            () => Around(PageFor("tab-course")), Values: names));
        // The busy flag is captured now so closing the guide puts back the value it had before the
        // guide opened.
        var busy = _busy;
        ShowGuideLine("pick-moves", pages, () => _busy = busy);
    }

    /// <summary>The paddock's move picker, or null once the paddock is gone.</summary>
    LoadoutPicker Picker() =>
        GodotObject.IsInstanceValid(Paddock) ? Paddock!.Picker : null;

    Control PageFor(string key) =>
        GodotObject.IsInstanceValid(Paddock) && Paddock!.Spots.TryGetValue(key, out var s) ? s : null;
}
