using System;
using UnityEngine;
using MelonLoader;

namespace ElleFen
{
    /// <summary>What a mod needs from the game around it: its settings category, whether a save is being
    /// played, a call each frame, keys, and a log.</summary>
    internal static class FortifyApi
    {
        private static MelonLogger.Instance _log;
        private static MelonPreferences_Entry<bool> _devKeys;

        /// <summary>Raised when the game goes back to the main menu after being in game.</summary>
        public static event Action Unloaded;

        /// <summary>A save is loaded and being played (the scene "Main"), not the main menu.</summary>
        public static bool InGame { get; private set; }

        /// <summary>A developer switch in the preferences file, off unless the user sets it.</summary>
        public static bool DevKeys => _devKeys?.Value ?? false;

        public static void Init(MelonMod mod, string id, string displayName)
        {
            _log = mod.LoggerInstance;
            MelonPreferences.CreateCategory(id, displayName);
            _devKeys = MelonPreferences.CreateCategory("ElleFen", "ElleFen").CreateEntry<bool>("DevKeys", false,
                "Developer keys", "Logs the map mapping and saves the map picture to the user data folder.");
            MelonEvents.OnSceneWasLoaded.Subscribe((index, name) =>
            {
                var was = InGame;
                InGame = name == "Main";
                if (!was || InGame) return;
                TreeCut.Reset();
                Unloaded?.Invoke();
            });
        }

        /// <summary>Once a frame while in game.</summary>
        public static void Frame() => TreeCut.Update();

        // Where the legacy Input can't be read, a key counts as not pressed.
        public static bool KeyDown(KeyCode key)
        {
            try { return Input.GetKeyDown(key); }
            catch { return false; }
        }

        public static bool KeyHeld(KeyCode key)
        {
            try { return Input.GetKey(key); }
            catch { return false; }
        }

        public static void Log(string text) => _log?.Msg(text);
    }
}
