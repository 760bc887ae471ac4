using Godot;

namespace TorsaTec.Game;

public partial class CareerRaceResults
{
    /// <summary>The window's foot: retry (when one is on offer), watch again (when someone listens)
    /// and Continue. With a retry saving a missed goal, Continue first asks whether to end the day
    /// without it: the ask row takes the foot's place until answered.</summary>
    private Control Foot()
    {
        var holder = Box(false, 0);
        _foot = Box(true, 12);
        _foot.Alignment = BoxContainer.AlignmentMode.End;
        holder.AddChild(_foot);
        if (CanRetry)
        {
            _again = Quiet(GameText.Get("career.retry.offer"), GameText.Get("career.retry.ready"));
            _again.Pressed += Retry;
            _foot.AddChild(_again);
        }
        if (WatchAgain != null)
        {
            _watch = Quiet(GameText.Get("results.watch-again"), GameText.Get("results.watch-again-tip"));
            _watch.Pressed += WatchRaceAgain;
            _foot.AddChild(_watch);
        }
        _continue = Bright(GameText.Get("career.results.continue"), GameText.Get("career.results.continue-tip"));
        _continue.Pressed += () => { if (SavingRetry) AskEnd(); else Close(); };
        _foot.AddChild(_continue);
        if (!SavingRetry) return holder;
        _ask = Box(true, 12);
        _ask.Alignment = BoxContainer.AlignmentMode.End;
        _ask.Visible = false;
        var note = CareerTheme.Text(GameText.Get("career.retry.offer-missed"), CareerTheme.LabelSemi, 16, CareerTheme.Muted);
        note.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _ask.AddChild(note);
        var end = Quiet(GameText.Get("career.results.continue"), GameText.Get("career.results.continue-tip"));
        end.Pressed += Close;
        _ask.AddChild(end);
        var retry = Bright(GameText.Get("career.retry.offer"), GameText.Get("career.retry.ready"));
        retry.Pressed += Retry;
        _ask.AddChild(retry);
        holder.AddChild(_ask);
        return holder;
    }
}
