using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

internal sealed class BotInfo
{
    internal PlayerAvatar Avatar;
    internal BotPuppet Puppet;
    internal BotBrain Brain;
    internal string Name;
    internal string SteamId;
    internal int ColorIndex;
    internal int ViewId;
    /// <summary>
    /// Set when a head and tumble were requested for this bot.
    /// </summary>
    internal bool HeadAndTumbleRequested;
    internal Vector3 SpawnPosition;
    internal Quaternion SpawnRotation = Quaternion.identity;
    internal GameObject Root;
    internal bool Alive => Avatar && !Avatar.isDisabled && !Avatar.deadSet;

    // Rigidbodies this bot's body ignores collisions with.
    internal readonly Dictionary<Rigidbody, float> IgnoreBodies = new();

    internal BotBodyCollider Body;
    internal int[] Cosmetics;
    internal Collider LastBlocker;              // last collider that blocked the body
    internal bool PushingCart;
    internal float LastBlockTime;
    internal float SpawnTime;

    /// <summary>
    /// Set once the avatar's Init and Start have run, so its PlayerController exists.
    /// </summary>
    internal bool StartRan;                     // PlayerAvatar.Init and Start ran, so PlayerController exists
    internal bool AwakeAborted;

    internal PhotonView VoiceView;              // the voice PhotonView on this bot's root
}
