/*
 * Immutable success-or-error outcome with a message: the private constructor allows creation only
 * through Success or Error, and a null message becomes an empty string.
 */
namespace LCDrone.Core.World;

/// <summary>A host level's attempt to pass the drone through a secure door.</summary>
public readonly struct SecureDoorOpenResult
{
    private SecureDoorOpenResult(bool isError, string message)
    {
        IsError = isError;
        Message = message ?? "";
    }

    public bool IsError { get; }
    public string Message { get; }

    public static SecureDoorOpenResult Success(string message) => new SecureDoorOpenResult(false, message);
    public static SecureDoorOpenResult Error(string message) => new SecureDoorOpenResult(true, message);
}
