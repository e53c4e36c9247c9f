using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace RepoBots
{
    /// <summary>
    /// Real text-to-speech, mouth animation and position-based hearing, borrowed from the
    /// game's own voice chat instead of rebuilt: one 'Voice' prefab per bot, linked to its
    /// avatar through the existing UpdateMyPlayerVoiceChat RPC, after which the game renders
    /// nearby bots as positional speech and animates their mouths from the audio itself.
    ///
    /// When the voice isn't available, speech falls back to the bubbles.
    /// </summary>
    internal static class BotVoice
    {
        /// <summary>
        /// Keyed by bot Name, so a bot that comes back under the same name reuses its voice if the
        /// object still exists.
        /// </summary>
        private static readonly Dictionary<string, PhotonView> Voices = new Dictionary<string, PhotonView>();

        private const string VoicePrefabName = "Voice";

        /// <summary>Create one voice for a bot and link it to its avatar. Master client only.</summary>
        internal static IEnumerator Attach(BotInfo info)
        {
            if (!BotConfig.UseGameChat.Value) yield break;

            // Wait one frame so the avatar has finished setting itself up.
            yield return null;

            if (info == null || !info.Avatar || !PhotonNetwork.IsMasterClient) yield break;

            // The Voice prefab exists in every version, but the UpdateMyPlayerVoiceChat RPC takes
            // an int. If the game ever changes its signature, linking is skipped (bubbles remain).
            Type[] wire = SafeRpc.WireTypes(typeof(PlayerAvatar), "UpdateMyPlayerVoiceChat");
            // The check rejects the signature unless the first parameter is an int, because the
            // view ID is sent as an int.
            if (wire == null || wire.Length < 1 || wire[0] != typeof(int))
            {
                Plugin.Log.LogWarning("PlayerAvatar.UpdateMyPlayerVoiceChat changed in this game version - bots will use speech bubbles instead of TTS.");
                yield break;
            }

            PhotonView voice = null;
            // A voice left over from an earlier Attach for the same name is reused instead of
            // instantiating a second one.
            if (Voices.TryGetValue(info.Name, out PhotonView existing) && existing) voice = existing;

            if (!voice)
            {
                try
                {
                    GameObject go = PhotonNetwork.Instantiate(VoicePrefabName,
                        info.Avatar.transform.position, Quaternion.identity, 0,
                        BotRegistry.MakeVoiceData(info.Name));
                    voice = go ? go.GetComponent<PhotonView>() : null;
                    // This yield break is inside the try, so it also stops the coroutine when the
                    // prefab has no PhotonView.
                    if (!voice) yield break;
                    Voices[info.Name] = voice;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Couldn't create a voice for {info.Name} (using speech bubbles): {e.Message}");
                    yield break;
                }
            }

            // VoiceView is set before the link succeeds, so State can report an object that exists
            // but isn't linked.
            info.VoiceView = voice;

            // Give Photon a moment to spawn it remotely before the RPC references its
            // view ID on every client.
            yield return null;
            yield return null;

            if (!info.Avatar || !voice) yield break;

            try
            {
                SafeRpc.Send(info.Avatar.photonView, typeof(PlayerAvatar), "UpdateMyPlayerVoiceChat",
                    RpcTarget.AllBuffered, new object[] { voice.ViewID });
                Plugin.Debug($"Linked voice {voice.ViewID} to {info.Name}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Linking bot voice failed (using speech bubbles): {e.Message}");
            }

            // One state line after a few seconds - the first place to look when bots talk
            // in bubbles instead of out loud.
            yield return new WaitForSeconds(6f);
            // The bot may have left during the 6 seconds, so it is checked again before logging.
            if (info == null || !info.Avatar) yield break;
            Plugin.Log.LogInfo($"RepoBots voice '{info.Name}': {State(info)}");
        }

        // ---- state -----------------------------------------------------------------------

        /// <summary>A one-line account of where a bot's voice connection stands.</summary>
        internal static string State(BotInfo info)
        {
            try
            {
                PlayerAvatar a = info != null ? info.Avatar : null;
                PhotonView v = info != null ? info.VoiceView : null;

                string voiceObj = v ? $"voice object alive (view {v.ViewID})"
                    : info?.VoiceView is null ? "no voice object" : "voice object was destroyed";
                bool linked = a && a.voiceChatFetched && a.voiceChat;
                bool pointsRight = linked && v && a.voiceChat.gameObject == v.gameObject;
                bool tts = linked && a.voiceChat.TTSinstantiated;
                bool voice = linked && a.voiceChat.ttsVoice;

                return $"{voiceObj}, linked to bot {linked}{(!linked || pointsRight ? "" : " (to a different voice!)")}, " +
                    $"TTS created {tts}, TTS voice {voice}, chat RPC {(ChatRpc() != null ? "found" : "missing")}, UseGameChat {BotConfig.UseGameChat.Value}";
            }
            catch (Exception e) { return "unknown (" + e.Message + ")"; }
        }

        private static MethodInfo _chatRpc;
        private static bool _chatRpcLooked;

        /// <summary>
        /// Says why a bot can't use the game's voice right now, or null when it can and will.
        /// </summary>
        internal static string WhyNot(BotInfo info)
        {
            if (!BotConfig.UseGameChat.Value) return "UseGameChat is off";
            if (!PhotonNetwork.InRoom) return "not in a room";
            if (ChatRpc() == null) return "the game's chat RPC is missing";
            // Ready needs the game's TTS to exist on the linked voice chat, not just the link
            // itself.
            if (!Ready(info)) return "its voice isn't ready: " + State(info);
            return null;
        }

        internal static bool Ready(BotInfo info)
        {
            PlayerAvatar a = info != null ? info.Avatar : null;
            if (!a || !a.voiceChatFetched || !a.voiceChat) return false;
            return a.voiceChat.TTSinstantiated && a.voiceChat.ttsVoice;
        }

        /// <summary>
        /// Speak through PlayerAvatar.ChatMessageSendRPC(string, bool, ...) on the bot's own
        /// avatar - the only wiring the game has from a message to its voice, its TTS queue
        /// and its own message list. Arguments are filled by parameter TYPE, so a trailing
        /// int/float has a match too.
        /// Returns false on a version without the RPC, so speech can fall back to bubbles.
        /// </summary>
        internal static bool Speak(BotInfo info, string text, bool crouching)
        {
            if (!BotConfig.UseGameChat.Value || !Ready(info) || !PhotonNetwork.InRoom) return false;

            MethodInfo rpc = ChatRpc();
            if (rpc == null) return false;

            List<object> args = new List<object>();
            bool usedText = false;
            foreach (ParameterInfo p in rpc.GetParameters())
            {
                Type t = p.ParameterType;
                // Photon fills PhotonMessageInfo itself, so it is never passed.
                if (t == typeof(PhotonMessageInfo)) continue;
                // Only the first string gets the message; any later string parameters get empty
                // strings.
                if (t == typeof(string)) { args.Add(usedText ? "" : text); usedText = true; }
                else if (t == typeof(bool)) args.Add(crouching);
                else if (t == typeof(int)) args.Add(0);
                else if (t == typeof(float)) args.Add(0f);
                else return false;      // unknown parameter type - don't guess
            }
            // Without a string parameter the message can't be sent, so the caller falls back to
            // bubbles.
            if (!usedText) return false;

            try
            {
                // The RPC name comes from the method itself, so it matches whatever overload was
                // found.
                info.Avatar.photonView.RPC(rpc.Name, RpcTarget.All, args.ToArray());
                return true;
            }
            catch (Exception e)
            {
                Plugin.Debug("Bot chat RPC failed: " + e.Message);
                return false;
            }
        }

        private static MethodInfo ChatRpc()
        {
            // The lookup and its warning happen only once; a miss is cached as null.
            if (_chatRpcLooked) return _chatRpc;
            _chatRpcLooked = true;
            _chatRpc = AccessTools.Method(typeof(PlayerAvatar), "ChatMessageSendRPC");
            if (_chatRpc == null)
                Plugin.Log.LogWarning("PlayerAvatar.ChatMessageSendRPC not found - bots will use speech bubbles.");
            return _chatRpc;
        }

        /// <summary>Destroy one bot's voice (it is leaving). Master client only.</summary>
        internal static void Destroy(BotInfo info)
        {
            if (info == null || !PhotonNetwork.IsMasterClient) return;
            if (Voices.TryGetValue(info.Name, out PhotonView v))
            {
                // The entry is removed before the destroy, so a failed destroy still isn't
                // retried.
                Voices.Remove(info.Name);
                DestroyVoice(v);
            }
        }

        /// <summary>Destroy voices whose bot no longer exists at all. Master client only.</summary>
        internal static void CleanupUnused()
        {
            if (!PhotonNetwork.IsMasterClient) return;

            HashSet<string> live = new HashSet<string>();
            foreach (BotInfo b in BotRegistry.Bots) live.Add(b.Name);

            // The keys are copied because entries are removed while looping.
            foreach (string name in new List<string>(Voices.Keys))
            {
                if (live.Contains(name)) continue;
                PhotonView v = Voices[name];
                Voices.Remove(name);
                DestroyVoice(v);
            }
        }

        /// <summary>
        /// Destroys one voice object over the network, letting it past the destroy block
        /// below for the duration.
        /// </summary>
        private static void DestroyVoice(PhotonView voice)
        {
            if (!voice) return;
            // AllowDestroy lets this call past BlockDestroy, and the finally block clears it even
            // when Destroy throws.
            BotRegistry.AllowDestroy = true;
            try
            {
                // Hand it back to the master first - otherwise a voice temporarily owned
                // by a departing player can be skipped by Destroy(), which would leak it.
                BotRegistry.RestoreOwnership(BotRegistry.ViewsOf(voice));
                PhotonNetwork.Destroy(voice.gameObject);
            }
            catch (Exception e) { Plugin.Debug("Destroying bot voice failed: " + e.Message); }
            finally { BotRegistry.AllowDestroy = false; }
        }

        // ---- called from the patches ------------------------------------------------------

        /// <summary>
        /// Decides whether the game may destroy this object. A bot voice is protected for
        /// 15 seconds after it was first seen while in a room; the first attempt per object
        /// is logged with the caller's stack. Returns true to block the destroy.
        /// </summary>
        internal static bool BlockDestroy(GameObject go)
        {
            // Let our own DestroyVoice through, always.
            if (BotRegistry.AllowDestroy || !go) return false;

            PhotonView view = go.GetComponent<PhotonView>();
            // Only bot voices are protected; every other object is left to the game.
            if (!view || !BotRegistry.IsBotVoice(view)) return false;

            int id = go.GetInstanceID();
            // The protection window counts from the first time this object was seen.
            if (!FirstSeen.TryGetValue(id, out float firstSeen)) FirstSeen[id] = firstSeen = Time.time;
            // Outside a room nothing is blocked, so leaving the game tears voices down as usual.
            bool block = Time.time - firstSeen < 15f && PhotonNetwork.InRoom;

            // HashSet.Add returns false for an id already there, which limits the stack trace to
            // once per object.
            if (DestroyLogged.Add(id))      // once per object
                Plugin.Log.LogWarning($"Bot voice (view {view.ViewID}) is being destroyed{(block ? " - blocked it, the game thought it was a duplicate" : "")}. Destroyed by:\n{new StackTrace(2, false)}");

            return block;
        }

        private static readonly Dictionary<int, float> FirstSeen = new Dictionary<int, float>();
        private static readonly HashSet<int> DestroyLogged = new HashSet<int>();

        /// <summary>Records when a voice object was first seen.</summary>
        internal static void NoteVoiceSeen(GameObject go)
        {
            if (go && !FirstSeen.ContainsKey(go.GetInstanceID())) FirstSeen[go.GetInstanceID()] = Time.time;
        }

        /// <summary>
        /// Switches off any Recorder on a bot's voice object. A bot has no microphone; its
        /// mouth follows the TTS audio.
        /// </summary>
        internal static void OnVoiceStarted(PlayerVoiceChat voice)
        {
            if (!voice) return;
            foreach (Behaviour b in voice.GetComponents<Behaviour>())
            {
                if (!b) continue;       // script missing on this client - nothing to update, nothing to call
                if (b.GetType().Name != "Recorder") continue;
                TrySet(b, "RecordWhenJoined", false);
                TrySet(b, "RecordingEnabled", false);
                TrySet(b, "TransmitEnabled", false);
                // Only component types named exactly Recorder are switched off, whichever assembly
                // they come from.
                b.enabled = false;
            }
            // The voice chat's own flag stays on while the microphone Recorder stays off.
            voice.recordingEnabled = true;
        }

        private static void TrySet(object target, string property, object value)
        {
            try
            {
                // Properties are looked up by name, so a Recorder build without one of them is
                // left as it is.
                PropertyInfo p = target.GetType().GetProperty(property,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null && p.CanWrite) p.SetValue(target, value, null);
            }
            catch (Exception) { /* a different build of the script - nothing to update */ }
        }
    }
}
