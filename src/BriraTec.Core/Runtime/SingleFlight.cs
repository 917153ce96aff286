namespace BriraTec.Core.Runtime;

/// <summary>
/// Lets one caller in at a time; a second TryEnter while one is inside returns false instead of waiting.
/// </summary>
public sealed class SingleFlight
{
    private int _busy;

    public bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

    public void Exit() => Volatile.Write(ref _busy, 0);
}
