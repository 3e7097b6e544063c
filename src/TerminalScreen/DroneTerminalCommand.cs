using System.Collections.Generic;
using Dawn;
using UnityEngine;

namespace LCDrone.TerminalScreen
{
    // The "drone" terminal command, registered through DawnLib. It opens the drone screen from its
    // terminal event.
    internal static class DroneTerminalCommand
    {
        // The word typed in the terminal.
        internal const string Keyword = "drone";

        // The DawnLib namespace.
        private const string Namespace = "lcdrone";

        // The "other" help screen lists the commands, so players can discover this one there. The
        // entry is inserted below this line of the vanilla help text.
        private const string OtherHelpAnchor =
            "To scan for the number of items left on the current planet.\n\n";

        /// <summary>
        /// Ends with a blank line like the anchor, so the help entries after it keep their spacing.
        /// </summary>
        private const string OtherHelpText = ">DRONE\nOpen the drone control screen.\n\n";

        // The command's result node. Its display text is the "couldn't open the screen" message.
        internal static TerminalNode ResultNode { get; private set; }

        // Registers the command and the help-screen entry.
        internal static void Register()
        {
            DawnTerminalCommandInfo commandInfo = DawnLib.DefineTerminalCommand(
                NamespacedKey<DawnTerminalCommandInfo>.From(Namespace, "drone_screen"),
                new TerminalCommandBasicInformation(
                    "LCDroneScreenCommand", "LCDrone",
                    "Opens the drone control screen.",
                    ClearText.Result),
                builder =>
                {
                    builder.SetKeywords(new List<string> { Keyword });
                    builder.DefineEventDrivenCommand(eventBuilder => eventBuilder
                        .SetResultNodeDisplayText(
                            () => "The drone screen couldn't be opened, see the BepInEx log.\n\n")
                        .SetOnTerminalEvent(DroneScreen.OnDroneCommand));
                });
            // Null when DawnLib returns no event-driven info for the command; the warning below is
            // then logged.
            ResultNode = commandInfo.EventDrivenCommandInfo?.ResultNode;
            if (ResultNode == null)
            {
                Plugin.Logger.LogWarning("DawnLib didn't create a result node for the drone command; " +
                    "the drone screen opens after whatever node it loads.");
            }

            // Only the first match of the anchor in the "other" node is used, and the entry goes
            // below it. The anchor must match the vanilla text exactly, including its blank line,
            // or nothing is inserted.
            new TerminalTextModifier(OtherHelpAnchor,
                    new Dawn.SimpleProvider<string>(OtherHelpText))
                .SetNodeFromKeyword("other")
                .SetInsertStyle(MatchInsert.Below)
                .SetIndexStyle(MatchIndex.First);
        }
    }
}
