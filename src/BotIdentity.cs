using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// One bot's identity: its name, SteamId, colour and cosmetics.
    /// </summary>
    internal sealed class BotIdentity
    {
        /// <summary>
        /// Plain data holder with no checks on any field.
        /// </summary>
        internal string Name;
        internal string SteamId;
        internal int Color;
        internal int[] Cosmetics;
    }
}
