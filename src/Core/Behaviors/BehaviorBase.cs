namespace LCDrone.Core.Behaviors;

/// <summary>
/// What a behavior can be in.
/// </summary>
public enum BehaviorStatus
{
    /// <summary>
    /// The first value is the enum default, so an unset status reads as NotStarted.
    /// </summary>
    NotStarted,
    Running,
    Succeeded,
    Failed,
    Cancelled,
}

/// <summary>Why a running behavior was cancelled.</summary>
public enum CancelReason
{
    /// <summary>
    /// Replaced is the first value and so the default of this enum.
    /// </summary>
    Replaced,
    Stopped,
    DroneUnavailable,
    RoundEnd,
    Shutdown,

    /// <summary>The ship is taking off; everything that was underway is dropped so the drone can come home.</summary>
    ShipLeaving,

    /// <summary>The drone was moved by something that wasn't it (a hazard, the game); the job it was on no longer applies.</summary>
    Teleported,

    /// <summary>The drone had to be taken out of the building while it was doing something else and can no longer afford that job.</summary>
    Faulted,
}

/// <summary>How a failed behavior describes itself. Only used for the panel line.</summary>
public enum FailKind
{
    /// <summary>
    /// Other is the default. Stuck is the only specific failure kind.
    /// </summary>
    Other,
    Stuck,
}

/// <summary>
/// A behavior that sometimes needs a word from whoever asked for it.
/// </summary>
public interface IAsksQuestion
{
    /// <summary>True while the behavior is waiting on the player's yes or no rather than getting ahead.</summary>
    bool WaitingForAnswer { get; }

    /// <summary>What a player can type as the answer, for the prompt that goes with the question. Empty when there is nothing to add.</summary>
    string AnswerHint { get; }

    /// <summary>Acts on a yes or no about the question. False when there is no question waiting on the drone at all.</summary>
    bool TryAnswer(bool yes, out string message);
}
