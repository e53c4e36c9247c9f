using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Players command bots through in-game chat ("bot follow", "bot stay",
    /// "bot loot", "bot truck"). Messages that are not commands are passed on
    /// so the bots can reply.
    /// </summary>
    internal static class BotCommands
    {
        /// <summary>
        /// Runs on every chat line. Commands go to the bots named in the message, or to every bot
        /// when "bots", "everyone" or "all bots" appears, or else to the bot nearest the speaker
        /// when only "bot" appears.
        /// </summary>
        internal static void Handle(PlayerAvatar speaker, string message)
        {
            // An empty message or an empty registry does nothing, and no chat reply is made
            // either.
            if (string.IsNullOrWhiteSpace(message) || BotRegistry.Bots.Count == 0) return;

            // "no" / "stop that" → talk a pending self-destruct into a change of plan.
            string flat = " " + message.ToLowerInvariant().Trim() + " ";
            // A cancel word beats every other reading while a self-destruct is pending, so "stop"
            // and "wait" cancel it there and do not act as stay orders.
            if (BotSelfDestruct.AnyPending && Has(flat, CancelWords))
            {
                BotMorale.Ordered();
                return;
            }

            // Explicit target names or the general word "bot(s)"; default = nearest bot.
            var targets = new System.Collections.Generic.List<BotInfo>();
            // The message is padded with spaces on both sides, so these checks only match whole
            // words. "bots" at the very end of a message still matches.
            bool addressed = flat.Contains(" bots ") || flat.Contains(" everyone ") || flat.Contains(" all bots ");

            foreach (BotInfo info in BotRegistry.Bots)
            {
                if (info.Brain == null) continue;
                // Only the start of a name is anchored, so a name also matches inside a longer
                // word that begins with it. Bots without a brain are never targeted.
                if (addressed || flat.Contains(" " + info.Name.ToLowerInvariant()))
                    targets.Add(info);
            }

            // The nearest-bot fallback needs the plain word "bot" (also closing a question, "bot?"). It is skipped once any name or
            // group word has already picked targets.
            if (targets.Count == 0 && (flat.Contains(" bot ") || flat.Contains(" bot? ")))
            {
                BotInfo nearest = null;
                float best = float.MaxValue;
                foreach (BotInfo info in BotRegistry.Bots)
                {
                    if (info.Brain == null || !info.Avatar) continue;
                    float d = Vector3.Distance(info.Avatar.transform.position, speaker.transform.position);
                    if (d < best) { best = d; nearest = info; }
                }
                if (nearest != null) targets.Add(nearest);
            }

            // Heal is checked before the other commands and ends the handling, so "heal" always
            // wins over follow or stay words in the same line.
            if (Has(flat, HealWords))
            {
                // accept "heal" even when a bot's name isn't in the message
                BotInfo medic = null;
                float bestMedic = float.MaxValue;
                // With no targets it searches every bot, and a bot asking for healing is never
                // picked as its own medic.
                foreach (BotInfo info in targets.Count > 0 ? targets : BotRegistry.Bots)
                {
                    if (!info.Alive || !info.Brain || info.Avatar == speaker) continue;
                    float d = Vector3.Distance(info.Avatar.transform.position, speaker.transform.position);
                    if (d < bestMedic) { bestMedic = d; medic = info; }
                }
                if (medic != null) medic.Brain.CommandHeal(speaker);
                return;
            }

            // Nothing is ordered unless a target and a command word are both present. Anything
            // else goes to chat replies, and only messages from humans get an answer.
            bool anyCommand = Has(flat, FollowWords) || Has(flat, StayWords) || Has(flat, DropWords)
                              || Has(flat, TruckWords) || Has(flat, StatusWords) || Has(flat, ComeWords)
                              || Has(flat, LootWords);
            if (targets.Count == 0 || !anyCommand)
            {
                // Not a command: maybe a reply, or just something to react to.
                if (!BotRegistry.IsBot(speaker)) BotSocial.Reply(speaker, message, targets);
                return;
            }

            foreach (BotInfo info in targets)
            {
                if (!info.Alive) continue;
                // Only one command runs per bot, in the order of this chain. "follow, then stay"
                // therefore means follow, and "come here" is caught by ComeWords before "go" in
                // LootWords.
                if (Has(flat, FollowWords)) info.Brain.CommandFollow(speaker);
                else if (Has(flat, StayWords)) info.Brain.CommandStay();
                else if (Has(flat, DropWords)) info.Brain.CommandDrop();
                else if (Has(flat, TruckWords)) info.Brain.CommandTruck();
                else if (Has(flat, StatusWords)) info.Brain.CommandStatus();
                else if (Has(flat, ComeWords)) info.Brain.CommandCome(speaker);
                else if (Has(flat, LootWords)) info.Brain.CommandLoot();
            }
        }

        /// <summary>
        /// Each word must have a space before it and a space, '!', ',' or '.' after it. "?" and
        /// other endings do not count, so "stay?" is not a stay order.
        /// </summary>
        private static bool Has(string msg, string[] words)
        {
            foreach (string w in words)
                if (msg.Contains(" " + w + " ") || msg.Contains(" " + w + "!") || msg.Contains(" " + w + ",") || msg.Contains(" " + w + "."))
                    return true;
            return false;
        }

        static readonly string[] FollowWords = { "follow", "with me", "on me", "stick with" };
        /// <summary>
        /// Multi-word phrases stay in the list for readability. The single "come" already matches
        /// wherever "come here" would.
        /// </summary>
        static readonly string[] ComeWords = { "come here", "come", "over here", "here" };
        static readonly string[] StayWords = { "stay", "wait", "hold", "stop", "don't move", "dont move" };
        /// <summary>
        /// "go" sits in LootWords, but "go back" is caught by TruckWords first only because the
        /// chain checks truck before loot. A line holding both therefore goes to the truck.
        /// </summary>
        static readonly string[] LootWords = { "loot", "explore", "go", "free", "do your thing", "carry on", "resume" };
        static readonly string[] TruckWords = { "truck", "go back", "return", "leave" };
        static readonly string[] DropWords = { "drop", "let go", "put it down" };
        /// <summary>
        /// A lone "no" cancels only while a self-destruct is pending. At any other time it falls
        /// through to the normal command checks.
        /// </summary>
        static readonly string[] CancelWords = { "no", "noo", "nooo", "stop", "don't", "dont", "wait", "cancel", "don't do it", "dont do it" };
        static readonly string[] HealWords = { "heal me", "heal", "i need health", "need healing", "health please", "medic" };
        static readonly string[] StatusWords = { "status", "how much", "haul", "report", "where" };
    }
}
