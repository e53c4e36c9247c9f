using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Bot self-destruct, two ways in:
    ///  * the truck is destroying the slackers: any bot still outside the truck runs for it and
    ///    self-destructs if it isn't spared within 10 seconds.
    ///  * <see cref="Begin"/>: a wind-up, a farewell line, then the explosion unless cancelled.
    /// Either way it goes through BotHealth.Kill.
    /// </summary>
    internal static class BotSelfDestruct
    {
        private static readonly string[] Farewell = { "i'm out", "Farewell", "Adieu", "sayonara", "Auf Wiedersehen", "adios", "ciao", "Au Revoir", "hasta la vista", "see You Later", "later", "peace OUT", "catch you later", "later gator", "toodles", "bye bye", "bye", "AAAAAAAAAAAAH!", "bye... ... oh?", "this will hurt", "it's over for me", "why me?", "I'm sorry", "i see the light", "sad but necessary" };
        private static readonly string[] Betrayal = { "betrayal", "betrayal detected", "i'm sorry", "I failed", "oh no, not again", "teamwork makes the dream work", "I thought we were friends", "I thought we were a team", "I thought we were in this together", "I thought we were a family" };

        /// <summary>
        /// Both countdown paths share this set, so a bot never runs two at once.
        /// </summary>
        private static readonly HashSet<BotInfo> Pending = new HashSet<BotInfo>();   // countdown already running
        /// <summary>
        /// Run and Countdown remove a bot from here as they see the cancel and stop; until then no
        /// new countdown starts for it.
        /// </summary>
        private static readonly HashSet<BotInfo> Cancelled = new HashSet<BotInfo>(); // "SELF DESTRUCT SEQUENCE CANCELLED!"
        private static float _nextSlackerCheck;

        internal static bool AnyPending => Pending.Count > 0;

        internal static void Tick()
        {
            // the truck is destroying the slackers -> anyone left outside gets a countdown
            if (BotNet.IsHost && Time.time >= _nextSlackerCheck && BotRegistry.Bots.Count > 0)
            {
                // Checked at most once per second, and only on the host.
                _nextSlackerCheck = Time.time + 1f;
                if (BotTruck.DestroyingSlackers())
                    foreach (BotInfo bot in BotRegistry.Bots)
                    {
                        // A pending bot is skipped, so a running countdown is never restarted.
                        if (!bot.Alive || Pending.Contains(bot)) continue;
                        // Read by reflection with false as the default, so a missing field means
                        // "not spared".
                        if (Refl.Get<bool>(bot.Avatar, "selfDestructPrevented", false)) continue;   // spared
                        if (bot.Avatar.RoomVolumeCheck && bot.Avatar.RoomVolumeCheck.inTruck) continue; // made it in
                        LeftBehind(bot);
                    }
            }
        }

        internal static bool IsPending(BotInfo b) => Pending.Contains(b);

        /// <summary>
        /// Starts a self-destruct after <paramref name="windUp"/> seconds; <see cref="CancelAll"/> stops it.
        /// </summary>
        internal static void Begin(BotInfo bot, float windUp)
        {
            // A bot whose cancelled run hasn't stopped yet is refused too, so that run still sees
            // its cancel.
            if (bot == null || !bot.Alive || Pending.Contains(bot) || Cancelled.Contains(bot) || !BotManager.Instance) return;
            Pending.Add(bot);
            BotManager.Instance.StartCoroutine(Run(bot, windUp));
        }

        private static IEnumerator Run(BotInfo bot, float windUp)
        {
            yield return new WaitForSeconds(windUp);
            // Removing the bot from Cancelled also consumes the flag, so a later Begin starts
            // fresh.
            if (Cancelled.Remove(bot) || !bot.Alive) { Pending.Remove(bot); yield break; }
            string line = Farewell[UnityEngine.Random.Range(0, Farewell.Length)];
            Announce(bot, line);
            // Waits 1.7 to 4.5 seconds after the farewell so the line can be heard before the
            // kill.
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.2f, 3f) + 1.5f);
            Pending.Remove(bot);
            // Cancelled is checked again because CancelAll may have run during the farewell delay.
            if (Cancelled.Remove(bot) || !bot.Alive) yield break;
            Plugin.Log.LogInfo($"RepoBots: '{bot.Name}' self-destructed.");
            BotHealth.Kill(bot);
        }

        internal static bool CancelAll()
        {
            if (Pending.Count == 0) return false;
            // Cancelled is filled before Pending is cleared, so the coroutines still see the
            // cancel after losing their Pending entry.
            foreach (BotInfo bot in Pending)
            {
                Cancelled.Add(bot);
                if (bot.Alive) Announce(bot, "SELF DESTRUCT SEQUENCE CANCELLED!");
            }
            // Clearing Pending lets Tick start a new left-behind countdown once the cancelled one
            // has stopped.
            Pending.Clear();
            return true;
        }

        // -------------------------------------------------------------- left behind

        internal static void LeftBehind(BotInfo bot)
        {
            if (bot == null || !bot.Alive || Pending.Contains(bot) || Cancelled.Contains(bot) || !BotManager.Instance) return;
            Pending.Add(bot);
            BotManager.Instance.StartCoroutine(Countdown(bot));
        }

        private static IEnumerator Countdown(BotInfo bot)
        {
            Plugin.Log.LogInfo($"RepoBots: '{bot.Name}' was left outside the truck - running for it (10 s).");
            if (bot.Brain) bot.Brain.RunForTruck();
            Announce(bot, "I need to get to the truck in... ten...");

            // The loop polls every 0.5 s, so 10.5 s gives about 21 checks.
            float end = Time.time + 10.5f;
            while (Time.time < end)
            {
                yield return new WaitForSeconds(0.5f);
                // Leaves Pending for a bot that was cancelled or died during the countdown, so no
                // kill is attempted.
                if (Cancelled.Remove(bot) || !bot.Alive) { Pending.Remove(bot); yield break; }
                if (Spared(bot)) break;
            }

            if (Spared(bot))
            {
                Plugin.Log.LogInfo($"RepoBots: '{bot.Name}' made it into the truck.");
                Pending.Remove(bot);
                yield break;
            }
            Announce(bot, Betrayal[UnityEngine.Random.Range(0, Betrayal.Length)]);
            // A random 0.2 to 3 s delay that gives a last chance to be spared.
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.2f, 3f));
            Pending.Remove(bot);
            // Checked once more after the delay because the bot may have died, been spared or been
            // cancelled in the meantime.
            if (!Cancelled.Remove(bot) && bot.Alive && !Spared(bot))
            {
                Plugin.Log.LogInfo($"RepoBots: '{bot.Name}' didn't make it - self-destructed.");
                BotHealth.Kill(bot);
            }
        }

        private static bool Spared(BotInfo bot) => Refl.Get<bool>(bot.Avatar, "selfDestructPrevented", false);

        private static void Announce(BotInfo bot, string line)
        {
            BotSpeech.Say(bot, line, true);
            Component screen = BotTruck.Screen();
            // The screen method is called by reflection with the bot's name, the line and the
            // value 2.
            if (screen) Refl.Call(screen, screen.GetType(), "MessageSendCustom", out _, bot.Name, line, 2);
        }
    }
}
