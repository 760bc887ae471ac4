/*
 * Builds a four-column grid with a label and a spin box for each choice of the rule field, plus a
 * reset button, and keeps them in step with a JSON object that maps choice names to whole-number
 * weights. Any spin change commits the whole object again, holding only the positive weights.
 * ShowValue writes an incoming object, or the field's placeholder, back into the spins while
 * _showing is raised, so those writes never commit. It also turns the weights into percentages of
 * their total for the note under the row.
 */
using System.Text.Json.Nodes;
using TorsaTec.Design.Rules;
using Godot;
using Array = System.Array;

namespace TorsaTec.Game.Designer;

/// <summary>Weighted chances for each way a race can run. Each choice has a
/// spin of its own; races roll against the total their weights make.</summary>
public partial class OddsEditor : FieldEditor
{
    private readonly Dictionary<string, SpinBox> _spins = new();
    private readonly Button _reset;
    /// <summary>
    /// Keys in the order of the last shown object; Collect lists them first, so a commit keeps that
    /// order and appends any other choices after them.
    /// </summary>
    private List<string> _order = new();
    private bool _showing;

    public OddsEditor(RuleField f) : base(f)
    {
        var grid = new GridContainer { Columns = 4, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 4);

        foreach (var name in f.Choices ?? Array.Empty<string>())
        {
            var label = DesignerTheme.Text(FieldEditor.Humanize(name), DesignerTheme.Medium, 14, DesignerTheme.Soft);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Right;
            grid.AddChild(label, false, Node.InternalMode.Disabled);
            var spin = new SpinBox
            {
                MinValue = 0, MaxValue = f.Max, Step = 1, CustomArrowStep = 5,
                CustomMinimumSize = new Vector2(76,0), Alignment = HorizontalAlignment.Right, SelectAllOnFocus = true,
            };
            // One spin's change commits every spin's weight, not just its own.
            spin.ValueChanged += _ => { if (!_showing) Commit(Collect()); };
            grid.AddChild(spin, false, Node.InternalMode.Disabled);
            _spins[name] = spin;
        }
        Row.AddChild(grid, false, Node.InternalMode.Disabled);

        _reset = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(28,0),
            SizeFlagsVertical = SizeFlags.ShrinkBegin };
        // Commits a copy of the field default, so the default node itself is not handed on.
        _reset.Pressed += () => Commit(f.Default?.DeepClone());
        Row.AddChild(_reset, false, Node.InternalMode.Disabled);
    }

    public SpinBox SpinFor(string name) => _spins[name];

    private JsonObject Collect()
    {
        var o = new JsonObject();
        // Zero weights are dropped, so spins at 3, 0 and 2 commit an object with two keys.
        foreach (var name in _order.Concat(_spins.Keys).Distinct())
            if (_spins.TryGetValue(name, out var s) && s.Value > 0) o[name] = (int)s.Value;
        return o;
    }

    protected override void ShowValue(JsonNode value, bool inFile)
    {
        var set = value as JsonObject;
        // With nothing set, the placeholder's weights are shown instead, in the muted colour.
        var shown = set ?? Field.Placeholder as JsonObject;
        _order = shown?.Select(kv => kv.Key).ToList() ?? [];
        _showing = true;
        foreach (var (name, s) in _spins)
        {
            // A missing key, or a value that is not an int, shows as 0.
            var n = shown?[name] is JsonValue j && j.TryGetValue<int>(out var v) ? v : 0;
            s.SetValueNoSignal(n);
            s.GetLineEdit().AddThemeColorOverride("font_color", set is null || n == 0 ? DesignerTheme.Muted : DesignerTheme.Ink);
        }
        _showing = false;

        // Reset is offered only for an optional field that has a value; it is made transparent
        // rather than removed, so the row keeps its width.
        var canClear = !Field.Required && set is not null;
        _reset.Modulate = canClear ? Colors.White : Colors.Transparent;
        _reset.Disabled = !canClear;
        _reset.TooltipText = "Back to " + RuleSet.Show(Field, Field.Default) + " (leaves the file)";

        var total = set is null ? 0 : set.Sum(kv => kv.Value is JsonValue j && j.TryGetValue<int>(out var w) ? w : 0);
        if (set is null || total == 0)
        {
            SetNote($"{Field.Hint} Now: {RuleSet.Show(Field, null)}.");
            return;
        }
        // Each weight over the total, rounded to a whole percent: weights 3 and 1 give a total of
        // 4, so 75% and 25%.
        var chances = string.Join(", ", set.Select(kv => $"{FieldEditor.Humanize(kv.Key).ToLowerInvariant()} {100.0 * ((kv.Value is JsonValue j && j.TryGetValue<int>(out var w) ? w : 0) / (double)total):0}%"));
        // The total is mentioned only when it is not exactly 100.
        SetNote(total == 100 ? $"Races roll {chances}." : $"Races roll {chances} (the weights add up to {total}).",
            DesignerTheme.Soft);
    }
}
