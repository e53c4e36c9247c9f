/*
 * Keeps the bots' spoken text in fixed string arrays and picks lines from them at random. Pick
 * indexes an array with Unity's integer Random.Range, and its two-argument form runs the chosen
 * line through string.Format so a {0} slot receives a name. Worth turns a dollar figure into a
 * spoken estimate by rounding to thousands and handing the count to Words, which spells it out
 * recursively from the Ones and Tens tables. Each SmallTalk row holds pipe-separated trigger words
 * in element zero and replies after it, while each Conversations row is a run of turns read in
 * order. The class keeps no state besides these tables.
 */
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// What the bots actually say. Short lines, they read as dialogue in a chat bubble rather than announcing
    /// everything they see. {0} is filled with a team member's name or a monster name where it makes sense.
    /// </summary>
    internal static class BotLines
    {
        /// <summary>
        /// Random.Range with int arguments excludes the upper bound, so the index runs from 0 to
        /// Length - 1 and every entry is equally likely; with four lines each comes up a quarter of
        /// the time. The array must hold at least one line, since Range(0, 0) yields 0 and indexing
        /// an empty array throws.
        /// </summary>
        internal static string Pick(string[] lines) => lines[UnityEngine.Random.Range(0, lines.Length)];

        /// <summary>
        /// The line is chosen first and formatted afterwards, so a line without {0} comes back
        /// unchanged and the argument is dropped. A null arg formats as an empty string. A line
        /// passed through here must not contain a brace other than a placeholder, or string.Format
        /// throws a FormatException. Example: picking "Watch out, {0}!" with "Ghost" yields "Watch
        /// out, Ghost!".
        /// </summary>
        internal static string Pick(string[] lines, string arg) => string.Format(Pick(lines), arg);

        /// <summary>
        /// Describes a dollar amount the way a person would ("about two grand", "a few hundred bucks")
        /// instead of as a figure with a dollar sign. Rounded to the nearest thousand.
        /// </summary>
        internal static string Worth(float dollars)
        {
            // Mathf.RoundToInt rounds halves to the even integer, so 2,500 becomes 2 but 3,500
            // becomes 4, and 1,499 becomes 1.
            int thousands = Mathf.RoundToInt(dollars / 1000f);
            // Covers everything that rounds to zero or below: 499, exactly 500 (0.5 rounds to the
            // even 0), zero and negative amounts all come out as this same phrase.
            if (thousands <= 0) return "a few hundred bucks";
            // Kept apart from the general case so the result reads "about a grand" rather than
            // "about one grand".
            if (thousands == 1) return "about a grand";
            // Reached from 1,500 up; 12,400 rounds to 12 and reads "about twelve grand", and
            // 21,000 gives "about twenty one grand", since Words joins tens and ones with a space
            // and no hyphen.
            return "about " + Words(thousands) + " grand";
        }

        /// <summary>Spells out a whole number in English words.</summary>
        internal static string Words(int n)
        {
            // Negatives are spelled as their magnitude with a "minus" prefix, so -42 gives "minus
            // forty two".
            if (n < 0) return "minus " + Words(-n);
            // Zero is only spelled here when n itself is 0; the higher branches skip a zero
            // remainder, so 40 never becomes "forty zero".
            if (n < 20) return Ones[n];
            // Tens picks the word by n / 10 and Ones adds the remainder: 47 becomes "forty seven",
            // while 40 is just "forty".
            if (n < 100) return Tens[n / 10] + (n % 10 != 0 ? " " + Ones[n % 10] : "");
            // The hundreds digit comes from Ones and the rest recurses with no "and" between: 305
            // becomes "three hundred five", 310 becomes "three hundred ten".
            if (n < 1000) return Ones[n / 100] + " hundred" + (n % 100 != 0 ? " " + Words(n % 100) : "");
            // Splits off the thousands and spells both halves recursively: 12,345 becomes "twelve
            // thousand three hundred forty five", and 2,000 is just "two thousand".
            return Words(n / 1000) + " thousand" + (n % 1000 != 0 ? " " + Words(n % 1000) : "");
        }

        // spoken words for numbers, used by Words.
        private static readonly string[] Ones = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
                                                  "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        /// <summary>
        /// Slots 0 and 1 stay empty because Words reads this table only for n of 20 or more, where
        /// n / 10 is at least 2; the teens come from Ones instead.
        /// </summary>
        private static readonly string[] Tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

        /// <summary>
        /// Five greetings, so Pick returns each about one time in five; adding an entry lowers
        /// every other line's share.
        /// </summary>
        internal static readonly string[] Greeting =
        {
            "Let's get paid.",
            "Ready when you are.",
            "Time to haul some loot.",
            "Alright team, let's go.",
            "Hello friends."
        };

        /// <summary>
        /// Six lines; a single pick has a one-in-six chance of each, so two picks in a row land on
        /// the same line one time in six.
        /// </summary>
        internal static readonly string[] FoundSomething =
        {
            "I found something!",
            "Found some loot over here.",
            "Ooh, shiny.",
            "There's something here.",
            "Got eyes on some loot.",
            "Found a thing!"
        };

        /// <summary>
        /// Four short lines, each returned a quarter of the time.
        /// </summary>
        internal static readonly string[] GotIt =
        {
            "Got it.",
            "Got one.",
            "Grabbed it.",
            "Mine now."
        };

        internal static readonly string[] Hauling =
        {
            "Taking this to extraction.",
            "Bringing this back.",
            "Coming through, carrying loot.",
            "This is heavy."
        };

        internal static readonly string[] DroppedOff =
        {
            "Dropped it off.",
            "That's another one in.",
            "Loot delivered.",
            "Into the extraction it goes."
        };

        /// <summary>
        /// Has no {0} slot, so the one-argument Pick returns these exactly as written.
        /// </summary>
        internal static readonly string[] MonsterGeneric =
        {
            "Monster!",
            "Run!",
            "Nope nope nope!",
            "Something's here!",
            "It's coming!"
        };

        /// <summary>
        /// Every line here holds a {0} slot, so these need the two-argument Pick; the one-argument
        /// form would leave the braces in the text literally.
        /// </summary>
        internal static readonly string[] MonsterNamed =
        {
            "There's a {0}! Run!",
            "{0}! Nope!",
            "Run, it's a {0}!",
            "Watch out, {0}!"
        };

        /// <summary>
        /// No placeholder here; each of the four lines is as likely as the next.
        /// </summary>
        internal static readonly string[] LostIt =
        {
            "I think I lost it.",
            "Okay. I think it's gone.",
            "Phew. That was close.",
            "Hiding for a sec."
        };

        internal static readonly string[] Hurt =
        {
            "Ow!",
            "Ouch!",
            "Hey!",
            "Ow, that hurt!"
        };

        /// <summary>
        /// Three entries, so each comes up about a third of the time, more often than any single
        /// line of Hurt, which has four.
        /// </summary>
        internal static readonly string[] HurtBad =
        {
            "Aaagh!",
            "I'm hurt bad!",
            "Help!"
        };

        /// <summary>
        /// Also {0} lines, filled through the two-argument Pick: "{0} died!" with a teammate's name
        /// gives that name followed by " died!".
        /// </summary>
        internal static readonly string[] TeammateDown =
        {
            "Oh no, {0} is down!",
            "{0} died!",
            "We lost {0}!",
            "{0}! No!"
        };

        /// <summary>
        /// Each of these three lines carries a {0} slot, so they follow the same rule as
        /// MonsterNamed and need the two-argument Pick.
        /// </summary>
        internal static readonly string[] GrabbingHead =
        {
            "Hang on {0}, grabbing your head!",
            "Got you {0}, taking you to extraction.",
            "I'll bring you back, {0}."
        };

        /// <summary>
        /// Nine lines, the largest of the string[] tables, so any one line comes up about one pick
        /// in nine.
        /// </summary>
        internal static readonly string[] Chatter =
        {
            "This place gives me the creeps.",
            "Did anyone else hear that?",
            "How much do we need again?",
            "Where is everyone?",
            "I love my job.",
            "Is it just me or is it cold in here?",
            "Stay close, team.",
            "I hope the taxman is happy.",
            "Beep boop. Just kidding."
        };

        internal static readonly string[] AllDone =
        {
            "That's everything, back to the truck!",
            "We did it! Everyone to the truck.",
            "Extraction done, let's go home."
        };

        /// <summary>
        /// Five lines, each with a one-in-five chance per pick.
        /// </summary>
        internal static readonly string[] Knocked =
        {
            "Whoa!",
            "Hey, watch it!",
            "Ow, I'm down!",
            "Who did that?",
            "Oof!"
        };

        /// <summary>
        /// Four lines, so the same line repeats on back-to-back picks one time in four.
        /// </summary>
        internal static readonly string[] Lost =
        {
            "Uh, where's extraction?",
            "I think I'm lost.",
            "Has anyone found extraction?",
            "Which way was it again?"
        };

        internal static readonly string[] FoundExtraction =
        {
            "Found an extraction point.",
            "Extraction's over here.",
            "Here's an extraction point!"
        };

        internal static readonly string[] TakingCart =
        {
            "I'll take the cart.",
            "Grabbing the cart.",
            "Cart's mine, load it up."
        };

        internal static readonly string[] IntoCart =
        {
            "In the cart.",
            "Loaded it.",
            "Into the cart it goes."
        };

        internal static readonly string[] CartToExtraction =
        {
            "Cart's full, taking it to extraction.",
            "Bringing the cart in.",
            "Pushing the cart to extraction."
        };

        internal static readonly string[] CartDelivered =
        {
            "Cart's at extraction.",
            "Cart delivered.",
            "Parked the cart in extraction."
        };

        internal static readonly string[] TruckHurry =
        {
            "Come on, everyone to the truck!",
            "Waiting at the truck!",
            "Hurry up, we're at the truck!"
        };

        internal static readonly string[] TruckLeaving =
        {
            "Nobody's coming. We're leaving!",
            "Sorry, we're going without you!",
            "Alright, we're out of here."
        };

        // --- troll actions ---

        internal static readonly string[] TrollTeabag =
        {
            "gee gee.",
            "Hehe.",
            "Get dunked on.",
            "Respect the crouch."
        };

        internal static readonly string[] TrollStare =
        {
            "I'm watching you.",
            "Don't mind me.",
            "Just looking.",
            "Nice face."
        };

        internal static readonly string[] TrollToss =
        {
            "Catch!",
            "Think fast!",
            "Heads up!",
            "Present for you!"
        };

        internal static readonly string[] TrollFake =
        {
            "MONSTER! RUN!",
            "Behind you!",
            "Oh no, it's right there!"
        };

        internal static readonly string[] TrollFakeReveal =
        {
            "Just kidding.",
            "Made you look.",
            "Hehe, got you."
        };

        internal static readonly string[] TrollBoo =
        {
            "Boo!",
            "Gotcha!",
            "Surprise!"
        };

        internal static readonly string[] TrollSpin =
        {
            "Wheeee!",
            "I'm a helicopter!",
            "Look at me go!"
        };

        // --- cart race minigame, see BotMinigames ---

        internal static readonly string[] RaceStart =
        {
            "Vroom vroom!",
            "Eat my dust!",
            "See you at the finish!",
            "I was born for this."
        };

        /// <summary>
        /// Five lines, each about 20% per pick.
        /// </summary>
        internal static readonly string[] RaceChatter =
        {
            "Coming through!",
            "Wheee!",
            "Out of my way!",
            "Is this thing even safe?",
            "Faster, faster!"
        };

        // --- splitting up: proposing it, answering it, and regrouping afterwards ---

        internal static readonly string[] SplitCall =
        {
            "Let's split up, we'll cover more ground.",
            "Okay team, split up!",
            "Everyone pick a direction.",
            "We'll find more if we spread out.",
            "Splitting up. What could go wrong?"
        };

        /// <summary>
        /// Six replies, so each turns up about 17% of the time.
        /// </summary>
        internal static readonly string[] SplitReply =
        {
            "I'll take this side.",
            "Okay, I'll go this way.",
            "Is that a good idea?",
            "Fine, but if I die it's your fault.",
            "Shout if you find anything.",
            "See you later. Hopefully."
        };

        internal static readonly string[] Regroup =
        {
            "Alright, let's regroup.",
            "Okay, sticking together again.",
            "Everyone still alive?",
            "Back together, team."
        };

        // --- giving up, and the stubborn ones who keep going ---

        internal static readonly string[] GiveUpLoot =
        {
            "We're not going to make the quota.",
            "There isn't enough loot left, guys.",
            "I've looked everywhere. It's not happening.",
            "It's over. We're short.",
            "The taxman is going to be so mad."
        };

        /// <summary>
        /// Three lines with no slot, a third each.
        /// </summary>
        internal static readonly string[] GiveUpDead =
        {
            "Too many of us are dead. I'm calling it.",
            "We can't do this with half the team gone.",
            "I think we're done for."
        };

        internal static readonly string[] GiveUpReply =
        {
            "Yeah... back to the truck.",
            "Well, it was fun.",
            "Agreed. I'm going to go sit down.",
            "Rest in peace, our paycheck.",
            "Can we at least try to look busy?"
        };

        internal static readonly string[] Stubborn =
        {
            "I'm not giving up!",
            "You quit, I'm still looting.",
            "Never! There's always more loot.",
            "Speak for yourself."
        };

        internal static readonly string[] Rally =
        {
            "Wait, we might actually make it!",
            "Okay, there's more loot than I thought. Back to work!",
            "Never mind, we're back in this!"
        };

        internal static readonly string[] OneMoreTry =
        {
            "Fine, one more try.",
            "Okay okay, back to work.",
            "If you say so, boss.",
            "Alright, let's give it another go."
        };

        // --- asking for help with something too heavy to carry alone ---

        internal static readonly string[] AskHelp =
        {
            "This one's too heavy, can someone help me?",
            "Need a hand over here, it's heavy!",
            "Help! I can't lift this alone.",
            "Anyone? Heavy thing, two hands needed."
        };

        /// <summary>
        /// Each reply has a {0} slot; string.Format reads only that first argument, and Pick never
        /// passes more than one.
        /// </summary>
        internal static readonly string[] HelpComing =
        {
            "Coming, {0}!",
            "Hang on {0}, I'll grab the other end.",
            "On my way, {0}."
        };

        internal static readonly string[] HelpThanks =
        {
            "Thanks! Let's go.",
            "Got it, together now.",
            "Perfect, lift!"
        };

        internal static readonly string[] HelpGiveUp =
        {
            "Forget it, it's too heavy.",
            "Nobody? Fine, leaving it.",
            "I give up on this one."
        };

        // --- healing an ally ---

        internal static readonly string[] Healing =
        {
            "Hold still {0}, I'll patch you up.",
            "{0}, you look hurt. Let me help.",
            "Here {0}, have some health."
        };

        /// <summary>
        /// Plain lines with no slot, so the one-argument Pick is enough for them.
        /// </summary>
        internal static readonly string[] HealDone =
        {
            "All better.",
            "Good as new.",
            "There you go."
        };

        // --- looking for the next extraction point ---

        internal static readonly string[] NeedExtraction =
        {
            "We need to find the next extraction point.",
            "Anyone seen another extraction?",
            "Where's the next extraction point?"
        };

        /// <summary>Said by a bot that takes the crown.</summary>
        internal static readonly string[] Crowned =
        {
            "I am the king of the losers!",
            "Bow before your king!",
            "The crown is mine!",
            "Long live the king. Me. I'm the king."
        };

        /// <summary>
        /// Four lines at 25% each.
        /// </summary>
        internal static readonly string[] Hiding =
        {
            "Shh, hiding.",
            "Something's out there. Staying quiet.",
            "Hiding, don't give me away.",
            "Nobody move."
        };

        // --- leaving for good, rather than for a minute ---

        internal static readonly string[] Farewell =
        {
            "See you guys later!",
            "Gotta go, bye!",
            "I'm out, good games.",
            "Dinner's ready, bye!",
            "Later, nerds.",
            "Alright, that's me done. See ya!"
        };

        // --- replacements and walk-ups, see BotSocial ---

        internal static readonly string[] Joined =
        {
            "Hey everyone!",
            "Yo, what's up?",
            "Hi! Can I join?",
            "Hello hello.",
            "What did I miss?"
        };

        // --- shopping and upgrading, see BotSocial ---

        internal static readonly string[] Shopping =
        {
            "Ooh, I want this.",
            "Buying this one.",
            "Treat yourself.",
            "This looks useful."
        };

        /// <summary>
        /// Four lines, no placeholder.
        /// </summary>
        internal static readonly string[] Upgraded =
        {
            "Upgrade time!",
            "I feel stronger.",
            "Ooh, that tingles.",
            "New me."
        };

        // --- the arena, see BotMinigames ---

        internal static readonly string[] ArenaStart =
        {
            "Only one of us gets the crown!",
            "Sorry friends, it's every bot for itself.",
            "Let's dance!",
            "I'm taking that crown."
        };

        /// <summary>
        /// Four entries, so a given line comes up once every four picks on average.
        /// </summary>
        internal static readonly string[] ArenaHit =
        {
            "Take that!",
            "Bonk!",
            "Got you!",
            "Hiyah!"
        };

        // --- chat: replies to things a player types in chat ---

        /// <summary>
        /// Small talk, keyed on words a player might actually use. Each row starts with the words to listen
        /// for, separated by '|', followed by the possible replies; {0} is the player's name.
        /// </summary>
        internal static readonly string[][] SmallTalk =
        {
            new[] { "hi|hello|hey|yo|sup|hiya", "Hey {0}!", "Hi {0}.", "Yo!", "Hello!" },
            new[] { "gg|good job|nice|well done|great job|good work", "Thanks!", "We make a good team.", "Teamwork!", "Ha, thanks {0}." },
            new[] { "lol|lmao|haha|xd", "Haha.", "Hehe.", "Ha!" },
            new[] { "sorry|my bad|oops", "It's fine.", "All good.", "Don't worry about it." },
            new[] { "help|save me|help me", "Coming!", "Hang on!", "On my way!" },
            new[] { "bye|cya|see ya|goodnight|gn", "Bye {0}!", "See ya!", "Later!" },
            new[] { "thanks|thank you|ty", "No problem.", "Anytime.", "You got it." },
            new[] { "who are you|are you a bot|are you real", "I'm totally a real person.", "Beep boop. I mean, hello fellow human.", "Just a regular guy." },
        };

        /// <summary>Answers to a question asked of a bot directly.</summary>
        internal static readonly string[] Shrug =
        {
            "I dunno.",
            "Maybe?",
            "Ask the taxman.",
            "No idea.",
            "Probably."
        };

        // --- scripted conversations: short back-and-forths between bots, one line per turn ---

        internal static readonly string[][] Conversations =
        {
            new[] { "Do you ever wonder what the taxman does with all this stuff?", "I try not to think about it.", "Fair." },
            new[] { "How much have you found?", "Not enough.", "Same. Let's keep looking." },
            new[] { "Did you hear that?", "Hear what?", "Never mind. Probably nothing.", "That's what they always say." },
            new[] { "I'm so tired.", "We're robots.", "I'm still tired." },
            new[] { "If I die, you can have my stuff.", "You don't have any stuff.", "Then you get nothing. Deal?" },
            new[] { "What's your favourite monster?", "The one that's far away.", "Good answer." },
            new[] { "Race you to the next room.", "You're on.", "Wait, I didn't mean it." },
            new[] { "Who keeps breaking the vases?", "Not me.", "You're holding a broken vase.", "Okay, maybe me." },
            new[] { "Do we get paid for this?", "In upgrades.", "So no." },
            new[] { "Stay close, okay?", "Why, are you scared?", "No! Yes. A little." },
            new[] { "I think this place is haunted.", "Everywhere we go is haunted.", "Good point." },
            new[] { "Nice hat.", "Thanks, it's new.", "It's crooked.", "That's the style." },
            new[] { "What's for dinner?", "Batteries.", "Again?" },
            new[] { "Should we split up?", "Absolutely not.", "Agreed." },
        };
    }
}
