/*
 * Opens or closes every spawned big door whose terminal code matches the typed one, and reports
 * the outcome as one result. Both public methods go through SetDoorOpenByCode, which first checks
 * the code and that this process is the server. It then sorts each matching door into changed,
 * already in the requested state, or unable to move. The result is an error when nothing matched,
 * or when no door ended up in the requested state. Otherwise it is a success message with the
 * counts.
 */
using LCDrone.Core;
using LCDrone.Core.World;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LCDrone.Doors;

/// <summary>Opens or closes secure (code-locked) big doors by their terminal code. Host only.</summary>
internal sealed class SecureDoorController : ISecureDoorControl
{
    public SecureDoorOpenResult OpenByCode(string code)
    {
        return SetDoorOpenByCode(code, true);
    }

    public SecureDoorOpenResult CloseByCode(string code)
    {
        return SetDoorOpenByCode(code, false);
    }

    private static SecureDoorOpenResult SetDoorOpenByCode(string code, bool open)
    {
        string verb = open ? "open" : "close";
        if (string.IsNullOrWhiteSpace(code))
        {
            return SecureDoorOpenResult.Error("Usage: " + verb + " <code>");
        }

        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer)
        {
            return SecureDoorOpenResult.Error("Secure doors can only be controlled by the host.");
        }

        string typedCode = code.Trim();
        // Matching ignores case and surrounding spaces, so typing " a1 " finds a door whose code
        // is "A1".
        TerminalAccessibleObject[] doors = Object.FindObjectsOfType<TerminalAccessibleObject>()
            .Where(door => door != null && door.IsSpawned && door.isBigDoor &&
                           string.Equals(door.objectCode, typedCode, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (doors.Length == 0)
        {
            return SecureDoorOpenResult.Error("No secure door found with code '" + typedCode + "'.");
        }

        int changed = 0;
        int already = 0;
        int unable = 0;
        foreach (TerminalAccessibleObject door in doors)
        {
            AnimatedObjectTrigger trigger = door.GetComponent<AnimatedObjectTrigger>();
            // A matching door without a trigger cannot be moved, so it counts as unable rather
            // than failing the whole call.
            if (trigger == null)
            {
                unable++;
                continue;
            }

            if (trigger.boolValue == open)
            {
                already++;
                continue;
            }

            // The trigger is read again right after the RPC call, and the door counts as changed
            // only if its state actually flipped by then.
            door.SetDoorOpenClientRpc(open);
            if (trigger.boolValue == open)
            {
                changed++;
            }
            else
            {
                unable++; // the door did not move, possibly unpowered
            }
        }

        string alreadyText = open ? "open" : "closed";
        string doneText = open ? "opened" : "closed";
        // Only the case where no door reached the requested state is an error. With two doors both
        // unable, it returns an error. With one door already open and one unable, it succeeds with
        // "opened 0, already open 1, couldn't open 1 (possibly unpowered)".
        if (changed == 0 && already == 0)
        {
            return SecureDoorOpenResult.Error("Couldn't " + verb + " secure door code '" + typedCode +
                                              "'. It may be unpowered.");
        }

        string message = string.Format("Secure door code '{0}': {1} {2}, already {3} {4}",
            typedCode, doneText, changed, alreadyText, already);
        if (unable > 0)
        {
            message += string.Format(", couldn't {0} {1} (possibly unpowered)", verb, unable);
        }

        return SecureDoorOpenResult.Success(message + ".");
    }
}
