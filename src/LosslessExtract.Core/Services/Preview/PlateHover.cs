namespace LosslessExtract.Core.Services.Preview;

/// <summary>
/// When the plate bar shows: pointer movement over the plate shows it, and it hides again after a quiet spell,
/// unless the pointer rests on the bar itself. Timers come from the view (<paramref name="schedule"/> runs its
/// action once on the UI thread after the delay; disposing the handle cancels it), so every call is on one thread.
/// </summary>
public sealed class PlateHover(Func<TimeSpan, Action, IDisposable> schedule) : IDisposable
{
    private static readonly TimeSpan IdleHide = TimeSpan.FromSeconds(2.5);
    private IDisposable? _hideTimer;

    public bool Shown { get; private set; }

    /// <summary>The pointer is over the bar; the bar then stays until the pointer leaves it.</summary>
    public bool OnBar { get; set; }

    public event Action? ShownChanged;

    /// <summary>The pointer moved over the plate.</summary>
    public void Poke()
    {
        SetShown(true);
        _hideTimer?.Dispose();
        _hideTimer = schedule(IdleHide, () =>
        {
            _hideTimer = null;
            if (!OnBar)
                SetShown(false);
        });
    }

    /// <summary>The pointer left the plate (or is no longer over the bar).</summary>
    public void Left()
    {
        OnBar = false;
        _hideTimer?.Dispose();
        _hideTimer = null;
        SetShown(false);
    }

    public void Dispose()
    {
        _hideTimer?.Dispose();
        _hideTimer = null;
        ShownChanged = null;
    }

    private void SetShown(bool shown)
    {
        if (Shown == shown) return;
        Shown = shown;
        ShownChanged?.Invoke();
    }
}
