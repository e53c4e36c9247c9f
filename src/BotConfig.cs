/*
 * Declares every RepoBots setting as a static BepInEx ConfigEntry and fills them all in one Bind
 * call. Bind maps each entry to a section and key of the config file, with a default value and a
 * description. The fields stay null until Bind has run, so any code reading a setting's Value
 * depends on Bind being called first. Entries bound with an AcceptableValueRange have their values
 * clamped into that range by BepInEx. The other entries take any value of their type.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RepoBots
{
    /// <summary>All settings, bound once at startup.</summary>
    internal static class BotConfig
    {
        /// <summary>
        /// General settings: whether bots appear, how many, when they spawn, their names and
        /// colours, and the mode they start a level in. BepInEx writes the BotMode and KeyCode
        /// entries to the file by their enum names.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> BotCount;
        internal static ConfigEntry<bool> AutoSpawn;
        internal static ConfigEntry<bool> SpawnInLobby;
        internal static ConfigEntry<float> SpawnDelay;
        internal static ConfigEntry<string> BotNames;
        internal static ConfigEntry<bool> RandomColors;
        internal static ConfigEntry<BotMode> DefaultMode;

        /// <summary>
        /// Key bindings, held as Unity KeyCode values.
        /// </summary>
        internal static ConfigEntry<KeyCode> SpawnKey;
        internal static ConfigEntry<KeyCode> DespawnKey;
        internal static ConfigEntry<KeyCode> OverlayKey;

        /// <summary>
        /// Switches and tuning for what bots do in a level and between levels. The chance settings
        /// among them hold probabilities from 0 to 1.
        /// </summary>
        internal static ConfigEntry<bool> FleeEnemies;
        internal static ConfigEntry<float> DangerRadius;
        internal static ConfigEntry<float> SafeRadius;
        internal static ConfigEntry<bool> RescueHeads;
        internal static ConfigEntry<bool> ActivateExtraction;
        internal static ConfigEntry<float> SpotRange;
        internal static ConfigEntry<float> MaxCarryMass;
        internal static ConfigEntry<bool> CheatKnowAllLoot;
        internal static ConfigEntry<bool> UseCart;
        internal static ConfigEntry<int> CartLoadTarget;
        internal static ConfigEntry<float> TruckWaitTime;
        internal static ConfigEntry<bool> OpenContainers;
        internal static ConfigEntry<bool> Trolling;
        internal static ConfigEntry<float> TrollChance;
        internal static ConfigEntry<bool> LobbyComeAndGo;
        internal static ConfigEntry<float> LobbyLeaveChance;
        internal static ConfigEntry<bool> HideFromMonsters;
        internal static ConfigEntry<bool> BotsShop;
        internal static ConfigEntry<bool> BotsPressShopButton;
        internal static ConfigEntry<bool> PlayMinigames;
        internal static ConfigEntry<bool> Conversations;
        internal static ConfigEntry<bool> ReplyToChat;
        internal static ConfigEntry<bool> UseExpressions;
        internal static ConfigEntry<bool> FooledByFellowDroid;
        internal static ConfigEntry<bool> SplitUp;
        internal static ConfigEntry<bool> GiveUp;
        internal static ConfigEntry<bool> AskForHelp;
        internal static ConfigEntry<bool> HealTeammates;
        internal static ConfigEntry<bool> Stamina;
        internal static ConfigEntry<float> SelfDestructWhenHumansDeadAfter;
        internal static ConfigEntry<bool> GiveUpSelfDestruct;
        internal static ConfigEntry<float> SplitChance;
        internal static ConfigEntry<float> BotsGiveUpAfter;

        /// <summary>
        /// Movement speeds in metres per second, plus a vertical offset for the bot's body.
        /// </summary>
        internal static ConfigEntry<float> WalkSpeed;
        internal static ConfigEntry<float> SprintSpeed;
        internal static ConfigEntry<float> CrouchSpeed;
        internal static ConfigEntry<float> CarrySpeed;
        internal static ConfigEntry<float> FootOffset;

        internal static ConfigEntry<int> ReviveHealth;

        /// <summary>
        /// Chat and speech settings, including whether players can command bots through chat.
        /// </summary>
        internal static ConfigEntry<bool> Chatty;
        internal static ConfigEntry<float> ChatCooldown;
        internal static ConfigEntry<bool> ChatCommands;
        internal static ConfigEntry<bool> UseGameChat;

        /// <summary>
        /// Advanced and debugging settings that are seldom changed.
        /// </summary>
        internal static ConfigEntry<byte> EventCodeBase;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> OverlayOnStart;
        internal static ConfigEntry<bool> SkipCompatCheck;
        internal static ConfigEntry<bool> BlockSetupDestroy;

        /// <summary>
        /// Binds every entry against the given ConfigFile; call it once at startup, before any
        /// field is read. Each cfg.Bind adds the key with its default when the file lacks it, or
        /// loads the saved value otherwise. The section name is what groups keys in the file, so
        /// LobbyComeAndGo and LobbyLeaveChance land under General even though they are bound among
        /// the behaviour settings.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true, "Master switch. Bots only spawn when you are the host of a lobby (solo private lobbies work).");
            // Clamped to 1..4 by the range: a 6 written in the file is read back as 4.
            BotCount = cfg.Bind("General", "BotCount", 1, new ConfigDescription("How many bots join each level.", new AcceptableValueRange<int>(1, 4)));
            AutoSpawn = cfg.Bind("General", "AutoSpawn", true, "Spawn bots automatically when a level starts. If false, use the spawn key.");
            SpawnInLobby = cfg.Bind("General", "SpawnInLobby", true,
                "Bots also join in the lobby menu, the truck between levels and the shop, like real players (they just hang around there). The same bots, with the same names and colours, stay with you all session.");
            SpawnDelay = cfg.Bind("General", "SpawnDelay", 3f, "Seconds after the level finishes loading before bots join.");
            BotNames = cfg.Bind("General", "BotNames", "", "Your own bot names, comma separated, used in order. Leave empty for random names from a built-in list of about 190.");
            RandomColors = cfg.Bind("General", "RandomColors", true, "Give each bot a random body colour.");
            // The default mode is Loot. The value is stored and parsed as a BotMode name.
            DefaultMode = cfg.Bind("General", "DefaultMode", BotMode.Loot, "What bots do when a level starts: Loot (play the game), Follow (stick to the host), Stay, Truck.");

            SpawnKey = cfg.Bind("Keys", "SpawnKey", KeyCode.F6, "Host only: add a bot to the current level.");
            DespawnKey = cfg.Bind("Keys", "DespawnKey", KeyCode.F7, "Host only: remove the newest bot.");
            OverlayKey = cfg.Bind("Keys", "OverlayKey", KeyCode.F5, "Toggle the debug overlay (bot state, target, path).");

            FleeEnemies = cfg.Bind("Behaviour", "FleeEnemies", true, "Bots drop what they hold and run from monsters that get close or are hunting them.");
            // DangerRadius (8) and SafeRadius (16) work as a pair, as their descriptions set out:
            // a monster within 8 m starts the flight, and the bot keeps running until monsters are
            // 16 m away. The gap between the two values keeps the bot from stopping and starting
            // again at one edge.
            DangerRadius = cfg.Bind("Behaviour", "DangerRadius", 8f, "A monster this close (with line of sight) makes the bot run.");
            SafeRadius = cfg.Bind("Behaviour", "SafeRadius", 16f, "The bot keeps running until monsters are this far away.");
            RescueHeads = cfg.Bind("Behaviour", "RescueHeads", true, "Bots carry dead teammates' heads to extraction so they get revived.");
            ActivateExtraction = cfg.Bind("Behaviour", "ActivateExtraction", true, "Bots press the button on an extraction point when they bring loot and none is active.");
            SpotRange = cfg.Bind("Behaviour", "SpotRange", 14f, "How far a bot can spot valuables it has line of sight to.");
            // This mass limit is also the line AskForHelp uses: with the default of 3.5, a
            // valuable of mass 5 is treated as too heavy for one bot.
            MaxCarryMass = cfg.Bind("Behaviour", "MaxCarryMass", 3.5f, "Bots ignore valuables heavier than this (rigidbody mass) when looting alone.");
            // Seconds with every human dead before the bots die; 0 turns the countdown off. This
            // is separate from SelfDestructWhenHumansDeadAfter, which defaults to 0.
            BotsGiveUpAfter = cfg.Bind("Behaviour", "BotsGiveUpAfter", 90f, "Like a real player, a living bot keeps the level going after every human dies (it can still carry your heads to extraction). After this many seconds with no human revived the bots die so the run can end. 0 = never give up.");
            CheatKnowAllLoot = cfg.Bind("Behaviour", "CheatKnowAllLoot", false, "If true bots know where every valuable is. If false they only go for loot they have seen themselves (in front of them, with nothing in the way).");
            UseCart = cfg.Bind("Behaviour", "UseCart", true, "One bot takes the C.A.R.T., pushes it around while looting, fills it and pushes it into extraction.");
            // Clamped to 1..12. With the default of 3, the cart bot heads to extraction after
            // loading its third valuable.
            CartLoadTarget = cfg.Bind("Behaviour", "CartLoadTarget", 3, new ConfigDescription("How many valuables a bot loads into the cart before pushing it to extraction.", new AcceptableValueRange<int>(1, 12)));
            // Seconds of waiting at the truck once the quota is met; 0 means wait with no limit.
            TruckWaitTime = cfg.Bind("Behaviour", "TruckWaitTime", 120f, "When the quota is done bots go to the truck and wait. If not everyone alive is in the truck after this many seconds, a bot uses the truck screen and leaves (anyone outside is left behind, the game's normal rule). 0 = wait forever.");
            HideFromMonsters = cfg.Bind("Behaviour", "HideFromMonsters", true, "Bots duck behind cover and crouch when a monster is around but hasn't noticed them, instead of always running. They still run from one that's hunting them or right on top of them.");
            BotsShop = cfg.Bind("Behaviour", "BotsShop", true, "In the shop each bot picks an upgrade it can afford (its share of the team's money) and puts it on the counter. Once bought, it finds the upgrade later and uses it on itself.");
            BotsPressShopButton = cfg.Bind("Behaviour", "BotsPressShopButton", true, "A bot presses the shop's buy button once the bots have put their picks on the counter and the team can afford everything there (that includes anything you put there). Off = you press it.");
            PlayMinigames = cfg.Bind("Behaviour", "PlayMinigames", true, "Bots join the after-failure minigames (the arena fight etc.): they grab weapons and go for other players. In anything else they don't recognise they look for checkpoints / a finish line, or follow the players.");
            OpenContainers = cfg.Bind("Behaviour", "OpenContainers", true, "Bots open cabinets, lids and other hinged things they walk past to look inside.");
            Trolling = cfg.Bind("Behaviour", "Trolling", true, "Now and then a bot messes with you: crouch-spams, stares, follows you, tosses junk at your feet, fake monster calls.");
            // Clamped to 0..1 and counted per minute for each bot. With the default of 0.15, a
            // minute with a human nearby gives each bot a 15% chance to troll.
            TrollChance = cfg.Bind("Behaviour", "TrollChance", 0.15f, new ConfigDescription("Chance per minute (per bot) of a troll while a human is nearby.", new AcceptableValueRange<float>(0f, 1f)));
            GiveUp = cfg.Bind("Behaviour", "GiveUp", true, "Bots give up when they think the quota can't be made (searched most of the level and not enough loot found, or most of the team is dead): they go back to the truck and hang around. A stubborn one may keep going. Say \"bot loot\" to get them back to work; finding more loot cheers them up.");
            // The talk-out words in this description match the cancel handling in
            // BotCommands.Handle. Handle only acts on them while BotSelfDestruct.AnyPending is
            // true, and then turns the self-destruct into BotMorale.Ordered.
            GiveUpSelfDestruct = cfg.Bind("Behaviour", "GiveUpSelfDestruct", true, "When bots give up they self-destruct like a player using the Esc-menu option (farewell line in chat and on the truck screen, then boom). You get ~10 s to talk them out of it: say \"no\", \"stop\" or \"bot loot\". Off = they go sit in the truck instead.");
            AskForHelp = cfg.Bind("Behaviour", "AskForHelp", true, "Bots pick up loot that's too heavy for one (over MaxCarryMass), say so and wait for help; other bots come and grab the other side and carry it together. You can help too.");
            // The ask is typed in chat: BotCommands.Handle reacts to the heal words before any
            // other command and picks the nearest living bot other than the speaker.
            HealTeammates = cfg.Bind("Behaviour", "HealTeammates", true, "Bots with health to spare heal hurt teammates (players and bots) the game's way: holding their health handle moves 10 HP a second. Say \"heal me\" to ask.");
            Stamina = cfg.Bind("Behaviour", "Stamina", true, "Bots run out of breath like players: sprinting uses energy (40 + their stamina upgrades) and they walk while it recharges.");
            // A countdown in seconds that defaults to 0, which means never. It differs from
            // BotsGiveUpAfter, whose default of 90 is already active.
            SelfDestructWhenHumansDeadAfter = cfg.Bind("Behaviour", "SelfDestructWhenHumansDeadAfter", 0f, "When every human is dead, bots keep playing (they can carry your heads to extraction to revive you) and only give up if they think the quota is lost. Set this to make them self-destruct after this many seconds anyway. 0 = never.");
            SplitUp = cfg.Bind("Behaviour", "SplitUp", true, "Now and then the bots split up: each takes its own side of the level for a couple of minutes, then they regroup. Even when not split they avoid exploring where another bot already is.");
            // Clamped to 0..1; the default of 0.5 splits the bots on about half of the checks.
            SplitChance = cfg.Bind("Behaviour", "SplitChance", 0.5f, new ConfigDescription("Chance the bots split up each time they consider it (roughly every 2-4 minutes).", new AcceptableValueRange<float>(0f, 1f)));
            FooledByFellowDroid = cfg.Bind("Behaviour", "FooledByFellowDroid", true, "With Fellow Droid (Wesleys Enemies add-on) installed, bots are fooled by a disguised droid like players are: they don't run from it until it comes for them.");
            LobbyComeAndGo = cfg.Bind("General", "LobbyComeAndGo", true, "In the lobby menu, bots sometimes say bye and leave, and someone new joins, like a real lobby.");
            // Per-minute chance in the lobby menu, clamped to 0..1.
            LobbyLeaveChance = cfg.Bind("General", "LobbyLeaveChance", 0.2f, new ConfigDescription("Chance per minute in the lobby menu that one bot leaves (a new one joins shortly after).", new AcceptableValueRange<float>(0f, 1f)));

            WalkSpeed = cfg.Bind("Movement", "WalkSpeed", 2.6f, "Metres per second.");
            SprintSpeed = cfg.Bind("Movement", "SprintSpeed", 4.4f, "Metres per second.");
            CrouchSpeed = cfg.Bind("Movement", "CrouchSpeed", 1.3f, "Metres per second.");
            CarrySpeed = cfg.Bind("Movement", "CarrySpeed", 2.1f, "Metres per second while hauling loot.");
            FootOffset = cfg.Bind("Movement", "FootOffset", 0f, "Raise (+) or lower (-) the bot if it floats or sinks into the floor.");

            // Health after a revive, clamped to 1..100.
            ReviveHealth = cfg.Bind("Health", "ReviveHealth", 20, new ConfigDescription("Health a bot comes back with after being revived.", new AcceptableValueRange<int>(1, 100)));

            Chatty = cfg.Bind("Chat", "Chatty", true, "Bots say things in a speech bubble above their head.");
            // The minimum gap in seconds between unprompted lines; replies to chat are not
            // described as bound by it.
            ChatCooldown = cfg.Bind("Chat", "ChatCooldown", 7f, "Minimum seconds between unprompted lines.");
            UseGameChat = cfg.Bind("Chat", "UseGameChat", true, "Bots get a voice like a player and talk through the game's own chat, so their lines are spoken with TTS (with the floating chat text, mouth movement and whispering when crouched - monsters can hear it too). If off, or if the game changed, they use a speech bubble instead.");
            Conversations = cfg.Bind("Chat", "Conversations", true, "Bots near each other have short conversations now and then, and talk to players near them.");
            ReplyToChat = cfg.Bind("Chat", "ReplyToChat", true, "Bots answer when you talk to them in chat (say their name, \"bot\" or \"guys\", or just talk near them): greetings, thanks, questions, jokes...");
            UseExpressions = cfg.Bind("Chat", "UseExpressions", true, "Bots pull the game's face expressions: happy when they find or deliver loot, scared when running, angry when hit, sad when someone dies.");
            // The commands listed here are only examples. BotCommands accepts more words for each
            // one, such as "wait" for stay and "explore" for loot.
            ChatCommands = cfg.Bind("Chat", "ChatCommands", true, "Let players command bots through in-game chat: \"bot follow\", \"bot stay\", \"bot loot\", \"bot truck\", \"bot drop\", \"bot come\", \"bot status\" (or use a bot's name instead of 'bot').");

            // The (byte) cast makes the generic Bind infer ConfigEntry<byte>. Without it, 180 is
            // an int, Bind returns ConfigEntry<int>, and the assignment to the byte field would
            // not compile.
            EventCodeBase = cfg.Bind("Advanced", "EventCodeBase", (byte)180, "First Photon event code RepoBots uses (it uses 4). Only change if another mod clashes. Must match for everyone.");
            VerboseLogging = cfg.Bind("Advanced", "VerboseLogging", false, "Log bot decisions to the BepInEx console.");
            BlockSetupDestroy = cfg.Bind("Advanced", "BlockSetupDestroy", true, "Newer game versions remove a player body during its setup if they think it's a duplicate of an existing player, which is what a bot looks like on the network. When on, RepoBots blocks that for bots and finishes their setup itself.");
            // Off by default, so the startup compatibility check runs unless this is set to true.
            SkipCompatCheck = cfg.Bind("Advanced", "SkipCompatCheck", false, "RepoBots checks at startup that everything it uses still exists in your game version, and switches itself off if not (so it can't break the game). Set true to load anyway - only for testing.");
            OverlayOnStart = cfg.Bind("Advanced", "OverlayOnStart", false, "Show the debug overlay without pressing the key.");
        }
    }
}
