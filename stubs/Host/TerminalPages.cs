// Stand-in for the game's terminal pages and its own save file (part of the host stand-in): the
// keywords and nodes the ship's terminal answers with, and the credits and unlocked furniture the
// game keeps between runs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

static class TerminalPages
{
    static TerminalNode Node(string text, int buyItemIndex = -1, bool confirmation = false)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        (node.displayText, node.buyItemIndex, node.isConfirmationNode) = (text, buyItemIndex, confirmation);
        return node;
    }

    static TerminalKeyword Keyword(string word, TerminalNode result = null, bool verb = false)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        (keyword.word, keyword.specialKeywordResult, keyword.isVerb) = (word, result, verb);
        return keyword;
    }

    /// <summary>A store order: the request asking to confirm, and the confirmed purchase.</summary>
    internal static (TerminalNode request, TerminalNode confirmed) Order(string name, int item, int unlockable)
    {
        var confirmed = Node($"Ordered [variableAmount] {name}. Your new balance is [playerCredits].\n\n", item);
        var request = Node($"You have requested to order [variableAmount] {name}. Total cost: [totalCost].\nPlease CONFIRM or DENY.\n\n", item, true);
        (request.shipUnlockableID, confirmed.shipUnlockableID, confirmed.buyUnlockable) = (unlockable, unlockable, unlockable != -1);
        request.terminalOptions = new[]
        {
            new CompatibleNoun { noun = Keyword("confirm"), result = confirmed },
            new CompatibleNoun { noun = Keyword("deny"), result = Node("Cancelled order.\n\n") },
        };
        return (request, confirmed);
    }

    internal static TerminalNodesList Build()
    {
        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        for (var i = 0; i < 14; i++) list.specialNodes.Add(Node(""));
        list.specialNodes[1] = Node("Ship terminal. Type HELP for the list of commands.\n\n");
        list.specialNodes[2] = Node("You can't afford that. Balance: [playerCredits], total cost: [totalCost].\n\n");
        list.specialNodes[10] = Node("Unknown command.\n\n");
        list.specialNodes[11] = Node("There is nothing by that name.\n\n");
        var help = list.specialNodes[13] = Node(">STORE\nTo see the items for sale.\n\n>OTHER\nTo see the list of other commands.\n\n");
        var other = Node(">SCAN\nTo scan for the number of items left on the current planet.\n\n>SWITCH [Player name]\nTo switch the radar to a player.\n\n");
        list.allKeywords.AddRange(new[]
        {
            Keyword("help", help), Keyword("other", other), Keyword("store", Node("Balance: [playerCredits]\n[buyableItemsList]\n")), Keyword("buy", verb: true),
        });
        return list;
    }
}

/// <summary>The game's own save: the group credits and the unlocked ship furniture.</summary>
static class GameSave
{
    const string FileName = "LCSaveFile1.txt";

    /// <summary>
    /// Stores plain text: the credits on the first line, then one unlocked furniture name per line.
    /// The game itself keeps these in its ES3 save instead.
    /// </summary>
    internal static int Load(string directory, out string[] unlocked)
    {
        var file = Path.Combine(directory, FileName);
        var lines = File.Exists(file) ? File.ReadAllLines(file) : new[] { "1500" };
        unlocked = lines.Skip(1).ToArray();
        return int.Parse(lines[0]);
    }

    internal static void Write(string directory, int credits, StartOfRound round)
    {
        var lines = new List<string> { credits.ToString() };
        lines.AddRange(round.unlockablesList.unlockables.Where(u => u.hasBeenUnlockedByPlayer).Select(u => u.unlockableName));
        File.WriteAllLines(Path.Combine(directory, FileName), lines);
    }
}
