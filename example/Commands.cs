/*
 * Runs one typed command against a GameWorld and reports through its Lines list. Run splits off
 * the first word as the command and keeps the rest as one argument. Commands that change the game
 * then call world.Frame, so the change is stepped before the output is read. wait steps its own
 * frames, while money, goal, join, save and show step none. Show walks the live scene and the game
 * singletons and builds a text report, one line per player, object or state, which the show
 * command appends to Lines.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using RepoBots;
using UnityEngine;

namespace Example;

/// <summary>The typed commands, one a line.</summary>
public static class Commands
{
    public static void Run(GameWorld world, string line)
    {
        // Splits at most once, so "monster Name 3 4" gives "monster" and "Name 3 4". The line
        // needs a non-space character, since an all-space line leaves parts empty and parts[0]
        // throws.
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        // Command words match exactly and case-sensitively, so "Say" falls to the default case.
        switch (parts[0])
        {
            case "key":
                // Key names ignore case, so "space" and "Space" both give KeyCode.Space; an
                // unknown name makes Enum.Parse throw.
                Input.PressKey(Enum.Parse<KeyCode>(arg, true));
                world.Frame();
                break;
            case "say":
                world.Me.ChatMessageSend(arg);
                world.Frame();
                break;
            case "wait":
                // No Frame here, because Wait steps its own frames: "wait 0.5" gives 30. The
                // invariant culture makes the decimal separator a dot.
                world.Wait(float.Parse(arg, CultureInfo.InvariantCulture));
                break;
            case "level":
                // A bare "level" and "level level" both generate the default level kind.
                world.GoTo(arg.Length == 0 ? "level" : arg);
                world.Frame();
                break;
            case "monster":
            {
                var m = arg.Split(' ');
                // From "monster Name 3 4" this places Name at (3, 0, 4). The name can't contain
                // spaces, and a missing coordinate throws at m[1] or m[2].
                world.Monster(m[0], new Vector3(float.Parse(m[1], CultureInfo.InvariantCulture), 0f, float.Parse(m[2], CultureInfo.InvariantCulture)));
                world.Frame();
                break;
            }
            case "hunt":
                // Every monster in the scene gets the same target; Player throws through First
                // when no listed player has that name.
                foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>()) e.TargetPlayerAvatar = Player(world, arg);
                world.Frame();
                break;
            case "hit":
            {
                var h = arg.Split(' ');
                // The argument is the player and then the damage, as in "hit me 40".
                world.Hit(Player(world, h[0]), int.Parse(h[1]));
                world.Frame();
                break;
            }
            case "revive":
                Player(world, arg).photonView.RPC("ReviveRPC", Photon.Pun.RpcTarget.All, false);
                world.Frame();
                break;
            case "extract":
                world.Extract();
                world.Frame();
                break;
            case "slackers":
                TruckScreenText.instance.GetComponent<Photon.Pun.PhotonView>().RPC("SelfDestructPlayersOutsideTruckRPC", Photon.Pun.RpcTarget.All);
                world.Frame();
                break;
            case "join":
                Photon.Pun.PhotonNetwork.AddPlayer(arg);
                break;
            case "save":
                StatsManager.instance.SaveGame("run");
                // Reads the save file back right after writing it and joins its lines with commas,
                // so the output shows what SaveGame wrote.
                world.Lines.Add("saved " + StatsManager.instance.saveFilePath + ": " + string.Join(", ", System.IO.File.ReadAllLines(StatsManager.instance.saveFilePath)));
                break;
            case "money":
                // This sets the value directly without stepping a frame; goal below does the same,
                // and GoTo sets haulGoal back to 3000 on each new level.
                StatsManager.instance.runStats["currency"] = int.Parse(arg);
                break;
            case "goal":
                RoundDirector.instance.haulGoal = int.Parse(arg);
                break;
            case "show":
                // Empty pieces are dropped, so the newline after the last line adds no blank
                // entry.
                world.Lines.AddRange(Show().Split('\n', StringSplitOptions.RemoveEmptyEntries));
                break;
            default:
                // quit is listed although Run has no case for it, because the reading loop stops
                // on it before Run is called.
                world.Lines.Add("unknown command: " + parts[0] + " (key, say, wait, level, show, monster, hunt, hit, revive, extract, slackers, money, goal, join, save, quit)");
                break;
        }
    }

    /// <summary>A player by name; "me" is the local one.</summary>
    static PlayerAvatar Player(GameWorld world, string name)
        => name == "me" ? world.Me : GameDirector.instance.PlayerList.First(p => p && string.Equals(SemiFunc.PlayerGetName(p), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prints one decimal in the invariant culture, so (2.04, 0, -3) becomes "(2.0, 0.0, -3.0)".
    /// </summary>
    static string P(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

    public static string Show()
    {
        var sb = new StringBuilder();
        // The Unity truthiness check skips destroyed or missing entries in PlayerList.
        foreach (var p in GameDirector.instance.PlayerList.Where(p => p))
        {
            var bot = BotRegistry.Get(p);
            // An object counts as held only when the grabber exists, is grabbing and has an
            // object; any missing part gives an empty suffix.
            var held = p.physGrabber && p.physGrabber.grabbed && p.physGrabber.grabbedPhysGrabObject ? " holding " + p.physGrabber.grabbedPhysGrabObject.name : "";
            // There are three cases. A bot with a brain shows its mode, current step and note,
            // with the trailing space trimmed when the note is empty. A registered bot without a
            // brain shows "bot", and anyone else shows "human".
            string what = bot?.Brain ? $"{bot.Brain.Mode} {bot.Brain.Current} {bot.Brain.Note}".TrimEnd() : bot != null ? "bot" : "human";
            // Active expression keys index into the expressions list, so two active faces print
            // as, for example, "happy+angry".
            var face = p.playerExpression ? string.Join("+", p.playerExpression.active.Keys.Select(i => p.playerExpression.expressions[i].name)) : "";
            sb.AppendLine($"player {SemiFunc.PlayerGetName(p)} at {P(p.transform.position)} colour {p.playerColorIndex} health {(p.playerHealth ? p.playerHealth.health : 0)}{(p.deadSet ? " dead" : "")} {what}{held}{(face.Length > 0 ? " face " + face : "")}");
        }
        // Only text meshes whose renderer is enabled count as speech bubbles; line breaks in their
        // text become spaces.
        foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMesh>())
            if (t.GetComponent<MeshRenderer>().enabled) sb.AppendLine($"bubble at {P(t.transform.position)}: {t.text.Replace('\n', ' ')}");
        foreach (var v in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            sb.AppendLine($"valuable {v.name} ${v.dollarValueCurrent:0} at {P(v.transform.position)}{(v.roomVolumeCheck && v.roomVolumeCheck.inExtractionPoint ? " in extraction" : "")}");
        foreach (var h in UnityEngine.Object.FindObjectsOfType<PhysGrabHinge>())
            sb.AppendLine($"door {h.name} at {P(h.transform.position)} {(h.closed ? "closed" : "open")}");
        foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>())
            sb.AppendLine($"monster {e.EnemyParent.enemyName} at {P(e.transform.position)}{(e.TargetPlayerAvatar ? " hunting " + SemiFunc.PlayerGetName(e.TargetPlayerAvatar) : "")} knows {e.GetComponent<EnemyVision>().playersAdded.Count} players");
        foreach (var h in UnityEngine.Object.FindObjectsOfType<PlayerDeathHead>())
            if (h.triggered) sb.AppendLine($"head of {SemiFunc.PlayerGetName(h.playerAvatar)} at {P(h.transform.position)}{(h.inExtractionPoint ? " in extraction" : "")}");
        foreach (var e in UnityEngine.Object.FindObjectsOfType<ExtractionPoint>())
            sb.AppendLine($"extraction {e.name} {e.currentState}");
        foreach (var i in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
            sb.AppendLine($"item {i.itemName} ${i.value}k at {P(i.transform.position)}{(ShopManager.instance && ShopManager.instance.shoppingList.Contains(i) ? " on the counter" : "")}");
        if (ShopManager.instance) sb.AppendLine($"shop: money {SemiFunc.StatGetRunCurrency()}k, on the counter {ShopManager.instance.totalCost}k");
        // Keeps players that have a health-upgrade entry, with a null steamID looked up as the
        // empty key. The inner check then skips those whose three counts sum to zero, and H gives
        // 0 for a missing entry.
        foreach (var p in GameDirector.instance.PlayerList.Where(p => p && StatsManager.instance.playerUpgradeHealth.TryGetValue(p.steamID ?? "", out _)))
        {
            var st = StatsManager.instance;
            int H(System.Collections.Generic.Dictionary<string, int> t) => t.TryGetValue(p.steamID, out var n) ? n : 0;
            if (H(st.playerUpgradeHealth) + H(st.playerUpgradeStamina) + H(st.playerUpgradeSpeed) > 0)
                sb.AppendLine($"upgrades of {SemiFunc.PlayerGetName(p)}: health {H(st.playerUpgradeHealth)} stamina {H(st.playerUpgradeStamina)} speed {H(st.playerUpgradeSpeed)}");
        }
        var rd = RoundDirector.instance;
        if (rd) sb.AppendLine($"haul {rd.currentHaul} of {rd.haulGoal}{(rd.allExtractionPointsCompleted ? ", all extraction points completed" : "")}");
        if (TruckScreenText.instance)
            foreach (var l in TruckScreenText.instance.lines) sb.AppendLine("truck screen: " + l);
        return sb.ToString();
    }
}
