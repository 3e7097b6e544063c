using System;
using LCDrone.Core.Behaviors;

namespace LCDrone.Core.Cargo;

/// <summary>
/// Drops carried scrap on the spot and reports it.
/// </summary>
public sealed class DropCargoBehavior : DroneBehavior
{
    private readonly IDroneCargo cargo;
    private readonly Action<string> report;

    /// <summary>Every carried item, or just the last one.</summary>
    public bool All { get; }
    /// <summary>Part of the delivery chore, so the report is phrased that way.</summary>
    public bool Delivering { get; }
    public DropSummary Result { get; private set; }

    public DropCargoBehavior(IDroneCargo cargo, bool all, Action<string> report, bool delivering = false, string name = null)
        : base(name ?? (all ? "drop all" : "drop"))
    {
        this.cargo = cargo;
        this.report = report;
        All = all;
        Delivering = delivering;
    }

    /// <summary>
    /// Settles on the first tick either way.
    /// </summary>
    protected override void OnTick(float deltaTime)
    {
        // An empty hold counts as success, and Result stays null.
        if (cargo.Hold.IsEmpty)
        {
            report(Delivering ? "Nothing left to deliver." : "The drone isn't carrying anything.");
            Succeed();
            return;
        }

        // Result keeps whatever the drop helper reports; this class reads nothing back from it.
        Result = All ? CargoDrops.DropAll(cargo) : CargoDrops.DropLast(cargo);
        Context.Log(string.Format("'{0}': {1}", Name, Result));
        report(Delivering ? CargoText.FormatDelivered(Result) : CargoText.FormatDropped(Result));
        Succeed();
    }
}
