namespace LCDrone.Core;

/// <summary>
///     One line written to a drone's terminal. Unity free, so the text that reaches the ship terminal is
///     tested as plain C#.
/// </summary>
public readonly struct DroneLogLine
{
    public DroneLogKind Kind { get; }

    public string Text { get; }

    public DroneLogLine(DroneLogKind kind, string text)
    {
        Kind = kind;
        Text = text;
    }

    public override string ToString()
    {
        // Prints the kind's enum name, for example "[Info] Left the dock."
        return $"[{Kind}] {Text}";
    }
}
