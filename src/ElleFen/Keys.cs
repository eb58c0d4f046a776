using System;
using UnityEngine;

namespace ElleFen
{
    internal static class Keys
    {
        /// <summary>The key whose name is given, in any case; anything else, empty or null gives the fallback.</summary>
        public static KeyCode Parse(string name, KeyCode fallback)
            => Enum.TryParse(name?.Trim(), true, out KeyCode key) && Enum.IsDefined(typeof(KeyCode), key) ? key : fallback;
    }
}
