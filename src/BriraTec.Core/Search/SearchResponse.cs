namespace BriraTec.Core.Search;

/// <summary>
/// One search's answer: Error is set instead of results when the search could not run; TimedOut
/// means the time ran out and Results hold only what was found until then.
/// </summary>
public sealed record SearchResponse(IReadOnlyList<SearchResult> Results, string? Error, long ElapsedMs, bool TimedOut,
    string? Note = null);
