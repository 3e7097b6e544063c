namespace LCDrone.Core.Cargo;

/// <summary>
/// The result of choosing among candidates: the best pickable one, plus how many were too heavy
/// and the best of those.
/// </summary>
public readonly struct ScrapPick
{
    public bool Found { get; }
    /// <summary>
    /// default(ScrapCandidate) when Found is false.
    /// </summary>
    public ScrapCandidate Best { get; }
    public int TooHeavy { get; }
    /// <summary>
    /// Null when nothing was too heavy.
    /// </summary>
    public ScrapCandidate? NextTooHeavy { get; }

    public ScrapPick(bool found, ScrapCandidate best, int tooHeavy, ScrapCandidate? nextTooHeavy = default)
    {
        Found = found;
        Best = best;
        TooHeavy = tooHeavy;
        NextTooHeavy = nextTooHeavy;
    }
}
