/*
 * Holds at most one pending multi-level purchase. Ask clears any old one and checks the levels
 * with UpgradePurchase.CheckLevels. If they pass, it stores the upgrade, the count, a quote (first
 * level, total credits, effect text of the last level), the asker and a 30-second timer. Answer
 * accepts only the asker's client, clears the prompt and reruns CheckLevels to collect the
 * per-level costs. It refuses if the quote no longer matches, then buys exactly those costs
 * through BuyQuotedLevels. Tick counts the timer down and, on timeout, clears and returns
 * TimedOut.
 */
using System.Collections.Generic;
using LCDrone.Core.Commands;

namespace LCDrone.Core.Upgrades;

/// <summary>
/// The one pending "upgrade <name> <n>" confirmation, so a purchase of several
/// levels never lands without an answer. Times out.
/// </summary>
public sealed class UpgradePrompt
{
    /// <summary>How long to answer before the prompt lapses.</summary>
    public const float AnswerTime = 30f;

    private UpgradeDefinition definition;
    private int count;
    private (int firstLevel, int totalCredits, string result) quote;
    /// <summary>
    /// When null, the check in Answer lets any sender answer.
    /// </summary>
    private CommandSender? asker;
    private float timeLeft;

    /// <summary>
    /// The stored definition marks a pending prompt; Clear sets it back to null.
    /// </summary>
    public bool IsWaiting => definition != null;

    /// <summary>Validates the purchase now, asks once for <paramref name="levels"/>, and keeps it.</summary>
    public CommandResult Ask(IDroneUpgradeShop shop, UpgradeDefinition upgrade,
        int levels, CommandSender? sender)
    {
        // Clearing first means a refused Ask also cancels any earlier pending purchase.
        Clear();

        var refusal = UpgradePurchase.CheckLevels(shop, upgrade, levels, out var firstLevel, out var total);
        if (refusal != UpgradeRefusal.None)
        {
            return CommandResult.Error(UpgradeText.RefusedLevels(refusal, upgrade, levels,
                shop.Levels.GetLevel(upgrade), total, shop.Credits));
        }

        // At current level 1 with levels 3, firstLevel is 2 and lastLevel is 4.
        var lastLevel = firstLevel + levels - 1;
        var baseMaxHealth = shop.BaseMaxHealth;
        definition = upgrade;
        count = levels;
        // The effect text is kept so Answer can detect a changed result as well as a changed
        // price.
        quote = (firstLevel, total, UpgradeText.Effect(upgrade, lastLevel, baseMaxHealth));
        asker = sender;
        timeLeft = AnswerTime;
        return CommandResult.Instant(
            UpgradeText.Question(upgrade, firstLevel, lastLevel, baseMaxHealth, total));
    }

    /// <summary>
    /// Answers it. Yes buys the quoted levels only if they still start at the
    /// quoted level, cost the quoted price and give the quoted effect.
    /// </summary>
    public CommandResult Answer(IDroneUpgradeShop shop, bool yes, CommandSender? sender,
        bool stationMustWait = false)
    {
        if (definition == null)
        {
            return CommandResult.Error(UpgradeText.NothingWaiting);
        }

        // Senders are matched by ClientId; a pending prompt with a known asker refuses a null
        // sender.
        if (asker != null && (sender == null || sender.Value.ClientId != asker.Value.ClientId))
        {
            return CommandResult.Error(UpgradeText.NotYourPurchase(asker.Value.Name));
        }

        // A busy terminal refuses a yes without clearing, so the prompt can still be answered
        // later; a no still cancels.
        if (yes && stationMustWait)
        {
            return CommandResult.Error("Someone is using the ship terminal. Buy when they're done.");
        }

        // These are copied out because Clear resets the fields they come from.
        var upgrade = definition;
        var asked = count;
        var quoted = quote;
        Clear();

        if (!yes)
        {
            return CommandResult.Instant(UpgradeText.Cancelled);
        }

        if (shop == null)
        {
            return CommandResult.Error(UpgradeText.CouldNotBuy(upgrade));
        }

        // Re-check the purchase the same way the command does, and demand it
        // still start where and cost what was quoted. The same costs then run
        // in order, so prices cannot drift between check and buy.
        var costs = new List<UpgradeCost>(asked);
        var refusal = UpgradePurchase.CheckLevels(shop, upgrade, asked,
            out var firstLevel, out var total, costs);
        if (refusal != UpgradeRefusal.None)
        {
            return CommandResult.Error(UpgradeText.RefusedLevels(refusal, upgrade, asked,
                shop.Levels.GetLevel(upgrade), total, shop.Credits));
        }

        var baseMaxHealth = shop.BaseMaxHealth;
        // Health effect text depends on the base max health, so a change there also counts as a
        // changed quote.
        if (firstLevel != quoted.firstLevel || total != quoted.totalCredits ||
            UpgradeText.Effect(upgrade, firstLevel + asked - 1, baseMaxHealth) != quoted.result)
        {
            return CommandResult.Error(UpgradeText.QuoteChanged);
        }

        // Buying stops at the first failed level. Asking 3 and buying 2 reports lastBought =
        // firstLevel + 1 as an error, with the partial-buy note.
        var bought = UpgradePurchase.BuyQuotedLevels(shop, upgrade, firstLevel, costs, out var spent);
        if (bought == 0)
        {
            return CommandResult.Error(UpgradeText.CouldNotBuy(upgrade));
        }

        var lastBought = firstLevel + bought - 1;
        var line = UpgradeText.Bought(upgrade, lastBought, baseMaxHealth, spent);
        return bought == asked
            ? CommandResult.Instant(line)
            : CommandResult.Error(line + " The other levels could not be bought.");
    }

    /// <summary>
    /// Every frame. Returns a line when the prompt times out, so a frontend
    /// can tell anyone watching what happened.
    /// </summary>
    public string Tick(float deltaTime)
    {
        if (definition == null)
        {
            return null;
        }

        timeLeft -= deltaTime;
        // The prompt lives while time remains; it lapses once timeLeft reaches zero or goes below.
        if (timeLeft > 0f)
        {
            return null;
        }

        Clear();
        return UpgradeText.TimedOut;
    }

    public void Clear()
    {
        definition = null;
        count = 0;
        quote = default;
        asker = null;
        timeLeft = 0f;
    }
}
