using System;
using System.Globalization;

namespace LCDrone.Core.Navigation
{
    /// <summary>One short manual move for <see cref="IDroneSteering"/> to fly: straight ahead or back a
    /// number of metres, or turning on the spot a number of degrees.</summary>
    /// <remarks>
    /// The numbers are checked here rather than only at the command line, so the same move reaching the
    /// drone by another way is checked the same way.
    /// </remarks>
    public readonly struct SteerMove : IEquatable<SteerMove>
    {
        /// <summary>The furthest a move is taken, in metres.</summary>
        public const float MaxDistance = 50f;

        /// <summary>The widest turn taken in one move, in degrees either way.</summary>
        public const float MaxAngle = 360f;

        /// <summary>What the move does.</summary>
        public SteerKind Kind { get; }

        /// <summary>Metres, for a move: negative backwards, positive forwards. Degrees, for a turn:
        /// negative left, positive right.</summary>
        public float Amount { get; }

        private SteerMove(SteerKind kind, float amount)
        {
            Kind = kind;
            Amount = amount;
        }

        /// <summary>A move that far forward or backward: negative metres go backwards.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="metres"/> is zero, beyond
        /// <see cref="MaxDistance"/> either way, or NaN.</exception>
        public static SteerMove Move(float metres)
        {
            // NaN is tested first because every comparison with NaN is false, so the range test
            // alone would let it through. Infinity fails the range test. Negative zero equals 0f
            // and is rejected too.
            if (float.IsNaN(metres) || metres == 0f || Math.Abs(metres) > MaxDistance)
            {
                throw new ArgumentOutOfRangeException("metres");
            }
            return new SteerMove(SteerKind.Move, metres);
        }

        /// <summary>A turn of that many degrees on the spot: negative degrees turn left, positive right.</summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="degrees"/> is zero, beyond
        /// <see cref="MaxAngle"/> either way, or NaN.</exception>
        public static SteerMove Turn(float degrees)
        {
            if (float.IsNaN(degrees) || degrees == 0f || Math.Abs(degrees) > MaxAngle)
            {
                throw new ArgumentOutOfRangeException("degrees");
            }
            return new SteerMove(SteerKind.Turn, degrees);
        }

        /// <summary>The move as the player's commands name it: <c>forward 5 m</c>, <c>backward 1 m</c>,
        /// <c>turn 90°</c>, <c>turn -45°</c>.</summary>
        public string Name
        {
            get
            {
                // A turn keeps its sign ("turn -45°"), while a move shows its size and lets the
                // word carry the direction ("backward 1.5 m").
                return Kind == SteerKind.Turn
                    ? "turn " + SteerText.Number(Amount) + "°"
                    : (Amount > 0f ? "forward " : "backward ") + SteerText.Number(Math.Abs(Amount)) + " m";
            }
        }

        public bool Equals(SteerMove other)
        {
            return Kind == other.Kind && Amount.Equals(other.Amount);
        }

        public override bool Equals(object obj)
        {
            return obj is SteerMove move && Equals(move);
        }

        public override int GetHashCode()
        {
            // Combines the same two fields Equals compares, so equal moves hash alike.
            return ((int)Kind * 397) ^ Amount.GetHashCode();
        }

        public static bool operator ==(SteerMove left, SteerMove right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SteerMove left, SteerMove right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>How a <see cref="SteerMove"/> is going: the steering's counterpart to
    /// <see cref="NavigationStatus"/>.</summary>
    public readonly struct SteerStatus
    {
        /// <summary>Where the drive is between starting and ending.</summary>
        public SteerPhase Phase { get; }

        /// <summary>How far the move got before it stopped short.</summary>
        public float Progress { get; }

        /// <summary>Null when the move went the full way; otherwise the words for what stopped it, which the
        /// behavior reads back into "Stopped after N m: ...".</summary>
        public string StoppedShort { get; }

        /// <summary>Why the drive failed; null when it has not.</summary>
        public string FailReason { get; }

        public SteerStatus(SteerPhase phase,
            float progress = 0f,
            string stoppedShort = null,
            string failReason = null)
        {
            Phase = phase;
            Progress = progress;
            StoppedShort = stoppedShort;
            FailReason = failReason;
        }

        public override string ToString()
        {
            return Phase + " (" + Progress.ToString("0.##")
                + (StoppedShort != null ? ", stopped short: " + StoppedShort : "")
                + (FailReason != null ? ", " + FailReason : "") + ")";
        }
    }

    /// <summary>Culture-safe formatting for drone steering words and numbers, shared by the behavior and the
    /// commands so they always say the move the same way.</summary>
    public static class SteerText
    {
        /// <summary>Formats a distance or angle the way the player reads it: up to two decimals and never a
        /// comma, invariant culture whatever the machine's.</summary>
        public static string Number(float value)
        {
            // For example, 2.5 gives "2.5", 3 gives "3" and 1.234 gives "1.23", with a point even
            // on machines that write a comma.
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The words that close a move that went part of its way before something stopped the
        /// drone.</summary>
        public static string StoppedShort(float metres, string reason)
        {
            // A full stop is added, so the reason should not end in one. For example, 1.5 and "hit
            // a wall" give "Stopped after 1.5 m: hit a wall."
            return "Stopped after " + Number(metres) + " m: " + reason + ".";
        }

        /// <summary>The words that close a move that got nowhere.</summary>
        public static string CantMoveAtAll(string direction, string reason)
        {
            return "Can't move " + direction + ": " + reason + ".";
        }
    }
}
