using System;
using LCDrone.Core.Behaviors;

namespace LCDrone.Core.Cargo;

/// <summary>
/// Waits for the player to say whether the drone should pick up a piece of ground equipment.
/// </summary>
public sealed class EquipmentPromptBehavior : DroneBehavior
{
    private readonly Action<string> report;

    public string ItemName { get; }
    /// <summary>Null until the player answers. True = pick it up, false = leave it.</summary>
    public bool? PickupApproved { get; private set; }

    public EquipmentPromptBehavior(string itemName, Action<string> report)
        : base("ask about " + itemName)
    {
        ItemName = itemName;
        this.report = report;
    }

    /// <summary>
    /// No OnTick: the prompt stays Running until TryAnswer settles it or the parent cancels it.
    /// </summary>
    protected override void OnStart()
    {
        report("Found equipment: " + ItemName + ". Pick it up? (y/yes or n/no)");
    }

    public bool TryAnswer(bool pickup)
    {
        // Only the first answer while running counts; later ones return false.
        if (!IsRunning || PickupApproved.HasValue)
        {
            return false;
        }

        PickupApproved = pickup;
        // Succeeds even for "no"; the caller reads PickupApproved to tell them apart.
        Succeed();
        return true;
    }
}
