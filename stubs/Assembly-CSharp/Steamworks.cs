// Stand-in for the Steam client library (Steamworks) that the game ships: the gamepad text input only.
// There is no Steam here, so the overlay never opens.
using System;

namespace Steamworks
{
    public enum GamepadTextInputMode { Normal, Password }
    public enum GamepadTextInputLineMode { SingleLine, MultipleLines }
}
