/*
 * Gathers every patch class type into one static array, so the set of patched game methods is
 * named in a single place.
 */
using System;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    internal static class Patches
    {
        /// <summary>
        /// Twenty entries, one per patch class; a patch class left out of this array is named
        /// nowhere else in this file.
        /// </summary>
        internal static readonly Type[] AllPatchClasses =
        {
            typeof(PlayerAvatarAwakePatch),
            typeof(PlayerAvatarStartPatch),
            typeof(LevelGeneratorPlayerSpawnPatch),
            typeof(PhotonViewControllerPatch),
            typeof(PlayerAvatarOutroStartPatch),
            typeof(PlayerAvatarRevivePatch),
            typeof(PlayerAvatarDeathPatch),
            typeof(PlayerAvatarSpawnRPCPatch),
            typeof(PlayerHealthHurtOtherPatch),
            typeof(PlayerHealthHealOtherPatch),
            typeof(SemiFuncPlayerGetNamePatch),
            typeof(StatsManagerSaveGamePatch),
            typeof(PlayerAvatarChatPatch),
            typeof(PlayerVoiceChatStartPatch),
            typeof(DestroyTracePatch),
            typeof(HurtColliderPlayerHurtPatch),
            typeof(PlayerVoiceChatAwakePatch),
            typeof(TruckSelfDestructPatch),
            typeof(RaceWaitPatch),
            typeof(PlayerHealthHurtPatch),
        };
    }
}
