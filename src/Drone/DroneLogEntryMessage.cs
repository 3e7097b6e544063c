/*
 * Carries one log entry over Netcode as a sequence number, the kind narrowed to one byte, and the
 * text. Null text becomes an empty string when sending and in ToEntry.
 */
using LCDrone.Core;
using Unity.Netcode;

namespace LCDrone.Drone;

public struct DroneLogEntryMessage : INetworkSerializable
{
    public uint Sequence;
    public DroneLogKind Kind;
    public string? Text;

    public DroneLogEntryMessage(DroneLogEntry entry)
    {
        Sequence = entry.Sequence;
        Kind = entry.Line.Kind;
        Text = entry.Line.Text ?? "";
    }

    public readonly DroneLogEntry ToEntry() => new(Sequence, new DroneLogLine(Kind, Text ?? ""));

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        var kind = (byte)Kind;

        serializer.SerializeValue(ref Sequence);
        serializer.SerializeValue(ref kind);

        if (serializer.IsWriter && Text == null)
            Text = "";

        serializer.SerializeValue(ref Text);
        // When reading, this turns the received byte back into the kind; when writing, it
        // reassigns the same value.
        Kind = (DroneLogKind)kind;
    }
}
