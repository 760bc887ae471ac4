/*
 * Edits a field stored as a two-element JSON array of whole numbers, low then high, or as null
 * when the unlimited checkbox is pressed. Changing either spin commits both values together.
 * Unpressing the checkbox commits a starting pair of the field minimum and the midpoint of its
 * bounds. ShowValue reads the value back with _showing raised, so its own writes do not commit.
 */
using System.Text.Json.Nodes;
using TorsaTec.Design.Rules;
using Godot;

namespace TorsaTec.Game.Designer;

/// <summary>A pair of whole numbers, or the word for being unlimited.</summary>
public partial class RangeEditor : FieldEditor
{
    private readonly SpinBox _low, _high;
    private readonly CheckBox _all;
    private bool _showing;

    public RangeEditor(RuleField f) : base(f)
    {
        _all = new CheckBox { Text = f.Unset ?? "All", FocusMode = Control.FocusModeEnum.None };
        _all.Toggled += on =>
        { if (!_showing) Commit(on ? null : new JsonArray { f.Min, (f.Min + f.Max) / 2 }); };
        Row.AddChild(_all, false, Node.InternalMode.Disabled);

        _low = Spin(f); _high = Spin(f);
        Row.AddChild(DesignerTheme.Text("from", DesignerTheme.Medium, 14, DesignerTheme.Soft), false, Node.InternalMode.Disabled);
        Row.AddChild(_low, false, Node.InternalMode.Disabled);
        Row.AddChild(DesignerTheme.Text("to", DesignerTheme.Medium, 14, DesignerTheme.Soft), false, Node.InternalMode.Disabled);
        Row.AddChild(_high, false, Node.InternalMode.Disabled);
        // Empty expanding filler keeps the controls packed at the start of the row.
        Row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill }, false, Node.InternalMode.Disabled);
    }

    private SpinBox Spin(RuleField f)
    {
        var s = new SpinBox
        {
            MinValue = f.Min, MaxValue = f.Max, Step = 1,
            CustomMinimumSize = new Vector2(76, 0), Alignment = HorizontalAlignment.Right, SelectAllOnFocus = true,
        };
        // Both spins are read at commit time, so the array always holds the current pair.
        s.ValueChanged += _ =>
        { if (!_showing) Commit(new JsonArray { (int)_low.Value, (int)_high.Value }); };
        return s;
    }

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        _showing = true;
        // Anything that is not an array of exactly two elements, null included, counts as
        // unlimited.
        var all = value is not JsonArray a || a.Count != 2;
        _all.SetPressedNoSignal(all);
        _low.SetValueNoSignal(all ? Field.Min : value[0]!.GetValue<int>());
        _high.SetValueNoSignal(all ? Field.Max : value[1]!.GetValue<int>());
        // While unlimited, the spins show the field bounds and cannot be edited.
        _low.Editable = _high.Editable = !all;
        _showing = false;
        SetNote(Field.Hint);
    }
}
