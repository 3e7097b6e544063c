using System;
using System.Globalization;
using LCDrone.Core.Behaviors;
using LCDrone.Core.Commands;

namespace LCDrone.Core.Navigation
{
    /// <summary>The commands that fly by numbers rather than by naming a place: <c>forward</c>,
    /// <c>backward</c> and <c>turn</c>.</summary>
    /// <remarks>
    /// Each one parses its arguments, builds a <see cref="SteerMove"/> and starts a
    /// <see cref="SteerBehavior"/>; the flying is the game's part, reached through
    /// <see cref="IDroneSteering"/>. Only the numbers are checked here.
    /// </remarks>
    public static class SteerCommands
    {
        public const string Forward = "forward";
        public const string Backward = "backward";
        public const string Turn = "turn";

        /// <summary>What all three commands show as their help line.</summary>
        internal const string HelpLine = "forward/backward <m>, turn <deg>; goto = go to.";

        internal static void Register(DroneCore core)
        {
            core.Commands.Register(new DroneCommand(Forward,
                "Fly straight ahead, as far as the way goes.",
                (context, args) => ExecuteMove(core, Forward, args, 1f), "<m>",
                false, null, DroneCommandKind.Behavior, false, HelpLine));
            core.Commands.Register(new DroneCommand(Backward,
                "Fly straight back, as far as the way goes.",
                (context, args) => ExecuteMove(core, Backward, args, -1f), "<m>",
                false, null, DroneCommandKind.Behavior, false, HelpLine));
            core.Commands.Register(new DroneCommand(Turn,
                "Turn on the spot (negative: left).",
                (context, args) => ExecuteTurn(core, args), "<degrees>",
                false, null, DroneCommandKind.Behavior, false, HelpLine));
        }

        private static CommandResult ExecuteMove(DroneCore core, string keyword, string[] args, float sign)
        {
            float distance;
            // These are the same limits SteerMove.Move enforces, so command input never reaches
            // its exception. Distances must be above 0 and at most 50 m.
            if (args.Length != 1
                || !TryParseAmount(args[0], out distance)
                || distance <= 0f
                || distance > SteerMove.MaxDistance)
            {
                return CommandResult.Error("Usage: " + keyword + " <m> (more than 0, at most "
                    + SteerText.Number(SteerMove.MaxDistance) + ")");
            }

            return Start(core, SteerMove.Move(sign * distance));
        }

        private static CommandResult ExecuteTurn(DroneCore core, string[] args)
        {
            float degrees;
            if (args.Length != 1
                || !TryParseAmount(args[0], out degrees)
                || degrees == 0f
                || Math.Abs(degrees) > SteerMove.MaxAngle)
            {
                return CommandResult.Error("Usage: turn <degrees> (-" + SteerText.Number(SteerMove.MaxAngle)
                    + " to " + SteerText.Number(SteerMove.MaxAngle) + ", negative turns left)");
            }

            return Start(core, SteerMove.Turn(degrees));
        }

        private static CommandResult Start(DroneCore core, SteerMove move)
        {
            IDroneNavigator navigator = core.Navigator;
            IDroneSteering steering = core.Steering;
            if (navigator == null || steering == null)
            {
                // The same "can't move" the other move commands give.
                return BuiltInCommands.CantMove();
            }

            return CommandResult.StartBehavior(new SteerBehavior(navigator, steering, move));
        }

        /// <summary>Parses <paramref name="text"/> as a number of metres or degrees: digits, a decimal point
        /// or comma and a leading sign, no exponents, and never NaN or infinity.</summary>
        internal static bool TryParseAmount(string text, out float value)
        {
            // A comma is read as the decimal point, so "1,5" is 1.5. Thousands separators are not
            // accepted.
            string normalized = text.Replace(',', '.');
            // Surrounding whitespace and exponents are not allowed by these styles. The checks
            // after it reject NaN or infinity should parsing yield them.
            return float.TryParse(normalized,
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value)
                && !float.IsInfinity(value);
        }
    }
}
