using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// The social layer: bots that talk to each other, answer the group chat, and - in the
    /// lobby - occasionally log off and are replaced, so the lobby feels populated.
    /// All of it is dressing; nothing here participates in gameplay state.
    /// </summary>
    internal static class BotSocial
    {
        private static float _nextConversation = 60f;
        private static bool _talking;

        internal static void Tick(MonoBehaviour host)
        {
            // Only the host drives chat and lobby turnover.
            if (!BotNet.IsHost) return;
            Conversations(host);
            LobbyComeAndGo(host);
        }

        // -------------------------------------------------------------- conversations

        private static void Conversations(MonoBehaviour host)
        {
            // Only one scripted conversation runs at a time.
            if (!BotConfig.Conversations.Value || _talking) return;
            if (Time.time < _nextConversation) return;
            // Rescheduled before the eligibility checks, so a failed attempt still waits 80-200 s
            // before the next one.
            _nextConversation = Time.time + UnityEngine.Random.Range(80f, 200f);

            // In the lobby there is no distance limit.
            bool lobby = GameShim.InLobbyArea;

            // Every live bot that CAN chat in this situation.
            var eligible = new List<BotInfo>();
            foreach (var b in BotRegistry.Bots)
            {
                if (!b.Alive || !b.Brain) continue;
                if (!b.Brain.CanChat) continue;
                eligible.Add(b);
            }
            if (eligible.Count < 2) return;
            // Random pairing gets six tries; if all of them pick the same bot twice or bots too
            // far apart, this round is skipped.
            for (int tries = 0; tries < 6; tries++)
            {
                var a = eligible[UnityEngine.Random.Range(0, eligible.Count)];
                var b = eligible[UnityEngine.Random.Range(0, eligible.Count)];
                if (a == b) continue;
                // only conversations people could actually overhear
                if (!lobby && Vector3.Distance(a.Avatar.transform.position, b.Avatar.transform.position) > 10f) continue;
                var script = BotLines.Conversations[UnityEngine.Random.Range(0, BotLines.Conversations.Length)];
                host.StartCoroutine(Talk(a, b, script));
                return;
            }
        }

        /// <summary>
        /// Lines alternate between a and b, with a speaking first.
        /// </summary>
        private static IEnumerator Talk(BotInfo a, BotInfo b, string[] script)
        {
            _talking = true;
            // If the loop breaks early it still reaches the reset below, so _talking never stays
            // set.
            for (int i = 0; i < script.Length; i++)
            {
                var speaker = i % 2 == 0 ? a : b;
                var listener = i % 2 == 0 ? b : a;
                // Stop when either bot died or the speaker can no longer chat.
                if (!speaker.Alive || !listener.Alive || !speaker.Brain || !speaker.Brain.CanChat) break;
                speaker.Brain.LookAtBriefly(listener.Avatar.transform.position + Vector3.up * 1.4f, 3f);
                BotSpeech.Say(speaker, script[i], true);
                // pause scaled by the length of the line
                yield return new WaitForSeconds(1.6f + script[i].Length * 0.065f);
            }
            _talking = false;
        }

        // -------------------------------------------------------------- answering chat

        internal static void Reply(PlayerAvatar speaker, string message, List<BotInfo> addressed)
        {
            if (!BotConfig.ReplyToChat.Value || !speaker) return;
            // A single 3 s cooldown shared by all bots, so one chat message gets at most one
            // reply.
            if (Time.time - _lastReply < 3f)
                return;

            // Find the first small-talk row with a matching keyword and pick one of its replies.
            string msg = " " + message.ToLowerInvariant().Trim().Trim('!', '?', '.', ',') + " ";
            string response = null;
            foreach (var row in BotLines.SmallTalk)
            {
                foreach (var key in row[0].Split('|'))
                {
                    // word-boundary match; otherwise "hi" fires inside "this", "which", "bush"
                    if (!msg.Contains(" " + key + " ")) continue;
                    // Column 0 holds the keywords; one of the remaining columns is picked as the
                    // reply.
                    response = row[UnityEngine.Random.Range(1, row.Length)];
                    break;
                }
                if (response != null) break;
            }
            bool questioned = message.TrimEnd().EndsWith("?");
            // Only a question aimed at a bot gets a shrug when no keyword matches.
            if (response == null && questioned && addressed.Count > 0) response = BotLines.Pick(BotLines.Shrug);
            if (response == null) return;

            var bot = addressed.Count > 0 ? addressed[0] : Nearest(speaker.transform.position, 12f);
            if (bot == null || !bot.Alive) return;
            // Unaddressed chat is answered only 60% of the time.
            if (addressed.Count == 0 && UnityEngine.Random.value > 0.6f) return;
            // The cooldown starts only once a reply is certain.
            _lastReply = Time.time;

            string who = speaker.playerName ?? "";
            if (bot.Brain) bot.Brain.LookAtBriefly(speaker.transform.position + Vector3.up * 1.4f, 2.5f);
            // Any {0} in the reply becomes the speaker's name.
            if (BotManager.Instance)
                BotManager.Instance.StartCoroutine(SayLater(bot, string.Format(response, who),
                    UnityEngine.Random.Range(0.8f, 1.8f)));
        }

        private static float _lastReply;

        private static IEnumerator SayLater(BotInfo bot, string text, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The bot may have died during the delay.
            if (bot == null || !bot.Alive) yield break;
            BotSpeech.Say(bot, text, true);
        }

        private static BotInfo Nearest(Vector3 p, float max)
        {
            BotInfo best = null;
            float bestDist = max;
            foreach (var b in BotRegistry.Bots)
            {
                if (!b.Alive) continue;
                float d = Vector3.Distance(b.Avatar.transform.position, p);
                if (d < bestDist) { bestDist = d; best = b; }
            }
            return best;
        }

        // -------------------------------------------------------------- coming and going

        private static float _lobbySince = -1f;
        private static float _nextLobbyRoll;

        /// <summary>
        /// While the host waits in the lobby: now and then a bot leaves and, a little later,
        /// a new one joins in its place.
        /// </summary>
        private static void LobbyComeAndGo(MonoBehaviour host)
        {
            bool inLobby = GameShim.RunIs("RunIsLobbyMenu");
            if (!inLobby)
            {
                _lobbySince = -1f;
                return;
            }
            // Entering the lobby waits 45 s before the first roll; afterwards a roll comes every
            // 60 s.
            if (_lobbySince < 0f)
            {
                _lobbySince = Time.time;
                _nextLobbyRoll = Time.time + 45f;
            }

            if (!BotConfig.LobbyComeAndGo.Value || _rotating || Time.time < _nextLobbyRoll) return;
            _nextLobbyRoll = Time.time + 60f;
            // The next roll is set before the chance check, so a failed roll still waits a full
            // minute.
            if (BotRegistry.Bots.Count == 0 || UnityEngine.Random.value > BotConfig.LobbyLeaveChance.Value) return;

            var leaver = BotRegistry.Bots[UnityEngine.Random.Range(0, BotRegistry.Bots.Count)];
            if (leaver?.Avatar == null) return;
            host.StartCoroutine(Rotate(leaver));
        }

        private static bool _rotating;

        private static IEnumerator Rotate(BotInfo leaver)
        {
            _rotating = true;
            // a farewell before leaving
            BotSpeech.Say(leaver, BotLines.Pick(BotLines.Farewell), true);
            yield return new WaitForSeconds(3.5f);

            // Leaving happens only if the run is still in the lobby after the farewell.
            if (leaver?.Avatar != null && GameShim.RunIs("RunIsLobbyMenu"))
            {
                Plugin.Log.LogInfo("RepoBots: '" + leaver.Name + "' left the lobby.");
                BotSpawner.Leave(leaver);
                yield return new WaitForSeconds(UnityEngine.Random.Range(6f, 20f));

                // The replacement is checked again, because the lobby may have closed or host may
                // have changed during the wait.
                if (GameShim.RunIs("RunIsLobbyMenu") && BotNet.IsHost)
                {
                    var replacement = BotSpawner.SpawnNew();
                    if (replacement)
                        Plugin.Log.LogInfo("RepoBots: a new bot joined the lobby.");
                }
            }
            // Reached on every path, so a later rotation can start.
            _rotating = false;
        }
    }
}
