/*
 * Holds a per-client view of drone log lines and raises events for the screen. Shared lines are
 * keyed by drone id and sequence number, and only lines the view accepts as new raise OnLine. Bulk
 * changes such as history, removal and clearing raise LinesChanged instead. Registry events tie
 * the log to drone lifetimes: a drone that registers again loses its old lines, and one that
 * unregisters leaves a short note.
 */
using System;
using System.Collections.Generic;
using LCDrone.Core;
using Unity.Netcode;

namespace LCDrone.Drone;

// The shared log, held on every client; the screen reads it here.
public static class DroneLog
{
    public delegate void LineHandler(int droneId, DroneLogKind kind, string? text);
    public static event LineHandler? OnLine;
    public static event Action? LinesChanged;

    private static readonly DroneLogView view = new(150);

    internal static void Initialize()
    {
        // Unsubscribing first keeps repeated Initialize calls from attaching the handlers twice.
        DroneRegistry.Registered -= OnRegistered;
        DroneRegistry.Unregistered -= OnUnregistered;
        DroneRegistry.Registered += OnRegistered;
        DroneRegistry.Unregistered += OnUnregistered;
    }

    public static DroneLogViewEntry[] GetLast(int count) => view.GetLast(count);

    internal static void AddShared(int droneId, uint sequence, DroneLogKind kind, string? text)
    {
        var line = new DroneLogLine(kind, text ?? "");
        // Lines the view rejects, such as a sequence it already holds, raise no event.
        if (!view.AddShared(droneId, sequence, line)) return;
        RaiseLine(droneId, line);
    }

    /// <summary>
    /// History raises one LinesChanged for the whole batch, not OnLine per entry.
    /// </summary>
    internal static void AddHistory(int droneId, IEnumerable<DroneLogEntry> entries)
    {
        var added = 0;
        foreach (var item in entries)
            if (view.AddShared(droneId, item.Sequence, item.Line))
                added++;
        if (added > 0) RaiseChanged();
    }

    internal static void AddLocal(DroneLogKind kind, string? text)
    {
        var line = new DroneLogLine(kind, text ?? "");
        view.AddLocal(line);
        // Local lines are reported with drone id 0.
        RaiseLine(0, line);
    }

    internal static void ClearAll()
    {
        if (view.Count == 0) return;
        view.Clear();
        RaiseChanged();
    }

    private static void OnRegistered(int droneId)
    {
        if (view.RemoveDrone(droneId))
            RaiseChanged();
    }

    private static void OnUnregistered(int droneId)
    {
        var network = NetworkManager.Singleton;
        // During shutdown, or when not listening, the whole log is cleared instead of leaving
        // per-drone notes.
        if (network == null || network.ShutdownInProgress || !network.IsListening)
        {
            ClearAll();
            return;
        }
        // Read before RemoveDrone, which drops it.
        var lastLine = view.GetLastShared(droneId);
        view.RemoveDrone(droneId);
        // Keep the reason this drone stopped, when its last shared line gave one.
        if (lastLine.HasValue && (DroneCore.IsUnavailableStop(lastLine.Value.Line)
            || DroneCore.IsLostWarning(lastLine.Value.Line)))
            view.AddLocal(lastLine.Value.Line);
        view.AddLocal(new DroneLogLine(DroneLogKind.Info, $"Drone {droneId} is gone."));
        RaiseChanged();
    }

    private static void RaiseLine(int droneId, DroneLogLine line)
    {
        if (OnLine == null)
            return;

        // Each handler is invoked on its own, so one that throws is logged and the others still
        // run.
        foreach (Delegate handler in OnLine.GetInvocationList())
        {
            try
            {
                ((LineHandler)handler).Invoke(droneId, line.Kind, line.Text);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"DroneLog handler threw an exception: {exception}");
            }
        }
    }

    private static void RaiseChanged()
    {
        if (LinesChanged == null) return;

        foreach (Delegate handler in LinesChanged.GetInvocationList())
        {
            try { ((Action)handler).Invoke(); }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"DroneLog handler threw an exception: {exception}");
            }
        }
    }
}
