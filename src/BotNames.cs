/*
 * Chooses a display name for a new bot from, in order, the configured comma-separated list, a
 * randomly composed gamer-style name, a built-in list, and finally a numbered "Bot N" form. The
 * caller's taken callback decides which names are already in use. A static session set also keeps
 * generated and built-in picks from repeating until the built-in list runs out, and Generate
 * builds names from the adjective, noun and tag tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoBots;

internal static class BotNames
{
    /// <summary>
    /// The configured list is skipped when it equals this string exactly after trimming, so that
    /// value falls through to the random paths instead of returning these names in list order.
    /// </summary>
    internal const string OldDefault = "Clanker,Rusty,Gizmo,Bolt,Sprocket,Widget";

    /// <summary>First config name not already in use. Otherwise, half of the time, a generated one; else a random built-in name not used this session; numbered as a last resort.</summary>
    internal static string Pick(Func<string, bool> taken)
    {
        // A null config value becomes empty, which also skips the configured list.
        string list = (BotConfig.BotNames.Value ?? "").Trim();
        if (list.Length > 0 && list != OldDefault)
            foreach (string raw in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries are trimmed, so "Rusty, Gizmo" yields "Gizmo" once "Rusty" is taken.
                // Config names are not recorded in the session set.
                string t = raw.Trim();
                if (t.Length > 0 && !taken(t)) return t;
            }

        // A coin flip decides whether to try generation. There are up to 20 tries, and a name is
        // accepted only if the caller doesn't hold it and the session set hasn't seen it; Add both
        // tests and records it.
        if (UnityEngine.Random.value < 0.5f)
            for (int i = 0; i < 20; i++)
            {
                string name = Generate();
                if (!taken(name) && UsedThisSession.Add(name)) return name;
            }

        var free = new List<string>();
        foreach (string n in BuiltIn) if (!taken(n) && !UsedThisSession.Contains(n)) free.Add(n);
        // When every untaken built-in name has been used this session, the session set is cleared,
        // which also forgets generated names. The list is then rebuilt with only the taken filter.
        if (free.Count == 0)
        {
            UsedThisSession.Clear();
            foreach (string n in BuiltIn) if (!taken(n)) free.Add(n);
        }
        // The list can still be empty here if the caller holds every built-in name.
        if (free.Count > 0)
        {
            string pick = free[UnityEngine.Random.Range(0, free.Count)];
            UsedThisSession.Add(pick);
            return pick;
        }
        // The numbered fallback tries "Bot 1" through "Bot 999". If all of those are taken, plain
        // "Bot" is returned without checking taken.
        for (int i = 1; i < 1000; i++)
        {
            string name = "Bot " + i;
            if (!taken(name)) return name;
        }
        return "Bot";
    }

    /// <summary>
    /// Comparison ignores case, so "Rusty" and "rusty" count as the same pick.
    /// </summary>
    private static readonly HashSet<string> UsedThisSession = new(StringComparer.OrdinalIgnoreCase);

    private static string Generate()
    {
        // Three times out of four the word is an adjective followed by a noun, such as
        // "SleepyToaster"; otherwise it is a single noun.
        string word = UnityEngine.Random.value < 0.75f
            ? Adjectives[UnityEngine.Random.Range(0, Adjectives.Length)] + Nouns[UnityEngine.Random.Range(0, Nouns.Length)]
            : Nouns[UnityEngine.Random.Range(0, Nouns.Length)];
        string tag = Tags[UnityEngine.Random.Range(0, Tags.Length)];
        // Integer Range excludes its upper bound, so the number is 1 to 99. Tags without a {1}
        // placeholder ignore it.
        string num = UnityEngine.Random.Range(1, 100).ToString();
        // This tag is returned without the length check.
        if (tag == "{0}_{1}") return string.Format(tag, word, num);
        string name = string.Format(tag, word, num);
        // Other results over 20 characters fall back to the bare word. "Captain{0}" with
        // "UnluckyAstronaut" gives 23 characters and returns "UnluckyAstronaut", while "xX{0}Xx"
        // gives exactly 20 and is kept.
        return name.Length > 20 ? word : name;
    }

    /// <summary>
    /// Several entries contain spaces. Picks from this list are random, not in list order.
    /// </summary>
    internal static readonly string[] BuiltIn = new[]
    {
        "Clanker","Rusty","Gizmo","Bolt","Sprocket","Widget","Cog","Gears","Servo","Piston",
        "Rivet","Tinker","Ratchet","Dynamo","Gadget","Bleep","Bloop","Beep","Boop","Diode",
        "Volt","Ohm","Joule","Circuit","Pixel","Glitch","Buzz","Whirr","Clank","Sparky",
        "Spanner","Wrench","Hinge","Gasket","Nozzle","Torque","Axle","Tachyon","Neutron","Proton",
        "Quark","Photon","Sonar","Rover","Unit Seven","Model T","Mark Two","Kilobyte","Megabyte","Floppy",
        "Cassette","Dial-Up","Modem","Router","Toaster","Blender","Kettle","Microwave","Fridge","Roomba",
        "Vacuum","Tostada","Robo","Mecha","Android","Cyborg","Botty","Botley","Boltzmann","Automaton",
        "Steve","Gary","Kevin","Dave","Barry","Terry","Larry","Jerry","Doug","Greg","Carl","Phil",
        "Stan","Frank","Hank","Earl","Walter","Norman","Herbert","Gerald","Linda","Karen","Susan",
        "Brenda","Doris","Gloria","Martha","Beatrice","Agnes","Mildred","Bob","Bobby","Rob","Robbie",
        "Roberta","Tim","Tom","Ted","Ned","Fred","Ollie","Milo","Otto","Hugo","Felix","Jasper","Rufus",
        "Gus","Murphy","Toby","Penny","Molly","Daisy","Rosie","Lulu","Mabel","Ivy","Hazel","Poppy","Winnie",
        "Noodle","Pickles","Biscuit","Muffin","Waffles","Pancake","Nugget","Taco","Burrito","Meatball",
        "Turnip","Radish","Pumpkin","Peanut","Cashew","Pretzel","Crouton","Dumpling","Wonton","Spud",
        "Lentil","Mango","Kiwi","Banana","Coconut","Cheddar","Gouda","Brie","Goober","Doofus","Dingus",
        "Wobble","Jiggles","Tumbles","Kaboom","Butterfingers","Slippy","Wonky","Rattles","Squeaky","Creaky",
        "Dusty","Chonk","Bubbles","Fizzy","Zippy","Zoomer","Speedy","Sneezy","Dopey","Taxman Jr","Loot Goblin",
        "Haul Monster","Cart Guy","Box Boy","Mr Grabby","Sir Yoink","Captain Oops","Lord Clank","Duke Bolt",
    };

    private static readonly string[] Adjectives = new[]
    {
        "Sleepy","Grumpy","Sneaky","Crispy","Soggy","Spicy","Salty","Chunky","Tiny","Mega","Ultra","Turbo",
        "Lazy","Crazy","Angry","Happy","Silent","Loud","Shiny","Rusty","Dusty","Fuzzy","Wobbly","Lucky",
        "Unlucky","Clumsy","Brave","Scared","Cursed","Haunted","Frozen","Toasty","Greasy","Sticky","Bouncy",
        "Speedy","Slow","Big","Lil","Old","Young","Wild","Feral","Cozy","Spooky","Goofy","Silly","Dizzy",
        "Hungry","Thirsty","Smelly","Funky","Jazzy","Rad","Epic","Mighty","Humble","Quiet","Noisy","Cranky",
        "Frosty","Golden","Silver","Purple","Crimson","Neon","Pixel","Retro","Cyber","Atomic","Cosmic",
        "Lunar","Solar","Swift","Sly","Bold","Shady","Sunny","Stormy","Moist","Crunchy","Squishy","Lumpy","Bald"
    };

    private static readonly string[] Nouns = new[]
    {
        "Toaster","Potato","Pickle","Noodle","Goblin","Wizard","Ninja","Pirate","Robot","Gamer","Raccoon",
        "Possum","Badger","Walrus","Penguin","Llama","Moose","Goose","Duck","Frog","Toad","Gecko","Otter",
        "Hamster","Ferret","Panda","Koala","Wombat","Platypus","Shark","Squid","Crab","Lobster","Shrimp",
        "Waffle","Pancake","Muffin","Burrito","Taco","Nacho","Pretzel","Bagel","Donut","Cookie","Biscuit",
        "Sandwich","Meatball","Dumpling","Turnip","Cabbage","Carrot","Onion","Bean","Pepper","Melon","Lemon",
        "Spoon","Fork","Sock","Boot","Hat","Lamp","Chair","Bucket","Brick","Pebble","Rock","Stick","Cactus",
        "Ghost","Zombie","Skeleton","Vampire","Gremlin","Troll","Knight","Viking","Cowboy","Astronaut","Chef",
        "Janitor","Plumber","Dentist","Banker","Mailman","Hobo","Bandit","Hunter","Sniper","Tank","Medic",
        "Dragon","Unicorn","Yeti","Kraken","Phoenix","Golem","Goose","Pigeon","Seagull","Crow","Owl","Bat"
    };

    private static readonly string[] Tags = new[]
    {
        "xX{0}Xx","{0}","{0}{1}","The{0}","{0}_{1}","Mr{0}","Its{0}","{0}TV","Real{0}","Not{0}","{0}Main",
        "Captain{0}","Lord{0}","Sir{0}","Big{0}","{0}69","{0}420","{0}2000","{0}Gaming","Just{0}"
    };
}
