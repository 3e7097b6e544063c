/*
 * Holds at most one pending multi-level purchase in its fields; a non-null definition means a
 * purchase is waiting. Ask checks the whole range and stores the upgrade, count, asker and a fresh
 * timer. Answer checks who is answering, ends the prompt, then checks again and buys level by
 * level. Tick counts the timer down and clears the prompt when it runs out.
 */
using LCDrone.Core.Commands;

namespace LCDrone.Core.Upgrades
{
    /// <summary>
    /// A multi-level purchase waiting for a yes or no from the one who asked.
    /// </summary>
    public sealed class UpgradePrompt
    {
        /// <summary>
        /// Seconds before an unanswered purchase is cancelled.
        /// </summary>
        public const float AnswerTime = 30f;

        private UpgradeDefinition definition;
        private int count;
        private CommandSender? asker;
        private float timeLeft;

        public bool IsWaiting => definition != null;

        public CommandResult Ask(IDroneUpgradeShop shop, UpgradeDefinition upgrade, int levels, CommandSender? sender)
        {
            // Clearing first means a refused question leaves nothing waiting, not even an earlier
            // purchase.
            Clear();
            var refusal = UpgradePurchase.CheckLevels(shop, upgrade, levels, out var firstLevel, out var totalCredits);
            if (refusal != UpgradeRefusal.None)
            {
                return CommandResult.Error(UpgradeText.RefusedLevels(refusal, upgrade, levels, shop.Levels.GetLevel(upgrade), totalCredits, shop.Credits));
            }

            definition = upgrade;
            count = levels;
            asker = sender;
            timeLeft = AnswerTime;
            // The range runs from the next level through firstLevel + levels - 1. At level 2,
            // asking for 3 levels reads "level 3-5".
            return CommandResult.Instant(UpgradeText.Question(upgrade, firstLevel, firstLevel + levels - 1, shop.BaseMaxHealth, totalCredits));
        }

        public CommandResult Answer(IDroneUpgradeShop shop, bool yes, CommandSender? sender, bool stationMustWait = false)
        {
            if (definition == null)
            {
                return CommandResult.Error(UpgradeText.NothingWaiting);
            }

            // When an asker was recorded, only a sender with the same ClientId may answer, and a
            // null sender is turned away. When Ask got a null sender, anyone may answer.
            if (asker.HasValue && (!sender.HasValue || sender.Value.ClientId != asker.Value.ClientId))
            {
                return CommandResult.Error(UpgradeText.NotYourPurchase(asker.Value.Name));
            }

            // Only a yes waits for the ship terminal, and it returns before Clear, so the purchase
            // stays waiting. A no still cancels.
            if (yes && stationMustWait)
            {
                return CommandResult.Error("Someone is using the ship terminal. Buy when they're done.");
            }

            // The values are copied out because Clear resets these fields. From here on the prompt
            // is over, whatever the outcome.
            var upgrade = definition;
            var levels = count;
            Clear();

            if (!yes)
            {
                return CommandResult.Instant(UpgradeText.Cancelled);
            }

            if (shop == null)
            {
                return CommandResult.Error(UpgradeText.CouldNotBuy(upgrade));
            }

            // The range is checked again because the shop's credits or levels may have changed
            // during the wait.
            var refusal = UpgradePurchase.CheckLevels(shop, upgrade, levels, out _, out var totalCredits);
            if (refusal != UpgradeRefusal.None)
            {
                return CommandResult.Error(UpgradeText.RefusedLevels(refusal, upgrade, levels, shop.Levels.GetLevel(upgrade), totalCredits, shop.Credits));
            }

            var bought = UpgradePurchase.BuyLevels(shop, upgrade, levels, out var spentCredits);
            if (bought == 0)
            {
                return CommandResult.Error(UpgradeText.CouldNotBuy(upgrade));
            }

            var message = UpgradeText.Bought(upgrade, shop.Levels.GetLevel(upgrade), shop.BaseMaxHealth, spentCredits);
            // A partial purchase still names the level reached and the credits spent, but it comes
            // back as an error.
            if (bought != levels)
            {
                return CommandResult.Error(message + " The other levels could not be bought.");
            }

            return CommandResult.Instant(message);
        }

        /// <summary>
        /// Counts down the answer time; returns the cancel notice once it runs out, otherwise null.
        /// </summary>
        public string Tick(float deltaTime)
        {
            if (definition == null)
            {
                return null;
            }

            // The purchase is cancelled once timeLeft reaches zero or below. With one-second
            // ticks, the thirtieth tick brings 30 down to 0 and cancels.
            timeLeft -= deltaTime;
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
            asker = null;
            timeLeft = 0f;
        }
    }
}
