// Stand-in for the Steam client library (Steamworks) that the game ships: the gamepad text input only.
// There is no Steam here, so the overlay never opens.
using System;

namespace Steamworks
{
    public enum GamepadTextInputMode { Normal, Password }
    public enum GamepadTextInputLineMode { SingleLine, MultipleLines }

    public static class SteamUtils
    {
        public static event Action<bool> OnGamepadTextInputDismissed;

        public static bool ShowGamepadTextInput(GamepadTextInputMode inputMode, GamepadTextInputLineMode lineInputMode, string description, int maxChars, string existingText = "") => false;

        public static string GetEnteredGamepadText() => "";
    }
}
