/*
 * Finds the game's shop types by name at runtime and reads their private fields through
 * reflection, so a missing type, field or method gives null or zero instead of an exception.
 * PickPurchase scans the items for sale for an upgrade within the bot's budget, and AddPending
 * records that upgrade's asset name under the bot's SteamId. FindMyUpgrade later finds a matching
 * delivered upgrade near the bot, and Use toggles it and removes one pending entry. The cached
 * types are only filled by Look, which ShopInstance, PickPurchase, FindMyUpgrade and Use call
 * before reading them. TryPressBuy clicks the shop extraction point once the cart has a cost the
 * run's money covers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RepoBots
{
    /// <summary>
    /// Team buying.
    ///
    /// Bots look up the game's shop types by reflection, pick the best upgrade they can pay
    /// for from their share of the run's money, remember what they bought and later use it.
    /// </summary>
    internal static class BotShop
    {
        // Reflection flags for the game's shop members.
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Types resolved by Look. Each one stays null if the game's assembly has no type of that
        /// name.
        /// </summary>
        private static Type _attrType, _upgradeType, _toggleType, _shopType;
        /// <summary>
        /// Look sets this before it resolves anything, so the lookup runs once and a missing type
        /// is never searched for again.
        /// </summary>
        private static bool _looked;
        private static void Look()
        {
            if (_looked) return;
            _looked = true;
            // Assembly.GetType returns null rather than throwing for an unknown name, so each
            // missing type just stays null.
            var a = typeof(PlayerAvatar).Assembly;
            _attrType = a.GetType("ItemAttributes");
            _upgradeType = a.GetType("ItemUpgrade");
            _toggleType = a.GetType("ItemToggle");
            _shopType = a.GetType("ShopManager");
            // Only these two are reported. A missing upgrade or toggle type silently makes
            // FindMyUpgrade or Use return null or false.
            if (_attrType == null || _shopType == null)
                Plugin.Log.LogInfo("RepoBots: shop classes not found - bots won't shop.");
        }

        /// <summary>
        /// Reads a public or non-public instance field by name. A null object, a missing field or
        /// an exception all give null, so callers test the result with type patterns.
        /// </summary>
        private static object Field(object o, string name)
        {
            if (o == null) return null;
            try { return o.GetType().GetField(name, Inst)?.GetValue(o); } catch { return null; }
        }

        private static object ShopInstance()
        {
            Look();
            // The static "instance" field is read with a null receiver. The result is null if the
            // shop type was not found.
            return _shopType?.GetField("instance", Stat)?.GetValue(null);
        }

        /// <summary>The run's shared money, read through SemiFunc by reflection.</summary>
        internal static int Currency()
        {
            try
            {
                var m = typeof(SemiFunc).GetMethod("StatGetRunCurrency", Stat);
                // A missing method or a failed call gives 0, so PickPurchase sees an empty pool
                // and buys nothing.
                return m != null ? Convert.ToInt32(m.Invoke(null, null)) : 0;
            }
            catch { return 0; }
        }

        /// <summary>The shop's own running total of the current cart (ShopManager.totalCost).</summary>
        internal static int TotalCost()
        {
            // A missing or non-int field reads as 0, which TryPressBuy treats as an empty cart.
            return Field(ShopInstance(), "totalCost") is int t ? t : 0;
        }

        /// <summary>Where delivered items appear. Normally the shop's extractionPoint.platform.</summary>
        internal static Transform DropPoint()
        {
            // If the field is missing, or holds something other than a Transform, the code falls
            // back to the first ExtractionPoint in the scene. It uses that point's platform, or
            // else the point's own transform.
            var p = Field(ShopInstance(), "extractionPoint") as Transform;
            if (p) return p;
            var ex = UnityEngine.Object.FindObjectOfType<ExtractionPoint>();
            return ex ? (ex.platform ? ex.platform : ex.transform) : null;
        }

        private static bool InShoppingList(Component attr)
        {
            // An item already in the shop's shopping list is excluded from picking.
            var list = Field(ShopInstance(), "shoppingList") as System.Collections.IList;
            return list != null && list.Contains(attr);
        }

        internal sealed class Offer
        {
            internal Component Attributes;
            internal string AssetName;
            internal PhysGrabObject Grab;
            internal string Name;
            internal string Type;
            internal int Value;
        }

        /// <summary>
        /// The display name is taken from the attributes, then from the item, then from the
        /// object's name. The type is the string form of itemType, or empty, which IsUpgrade then
        /// matches only through the component check.
        /// </summary>
        private static Offer Describe(Component attr)
        {
            var item = Field(attr, "item");
            return new Offer
            {
                Attributes = attr,
                Grab = attr.GetComponent<PhysGrabObject>(),
                Value = Field(attr, "value") is int v ? v : 0,
                Name = (Field(attr, "itemName") as string) ?? (Field(item, "itemName") as string) ?? attr.name,
                AssetName = (Field(item, "itemAssetName") as string) ?? attr.name,
                Type = (Field(item, "itemType") ?? Field(attr, "itemType") ?? "").ToString(),
            };
        }

        /// <summary>
        /// A missing or non-bool field counts as not for sale.
        /// </summary>
        private static bool IsShopItem(Component attr) =>
            Field(attr, "shopItem") is bool b && b;

        private static bool IsUpgrade(Offer o) =>
            o.Type.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0 ||
            (_upgradeType != null && o.Attributes.GetComponent(_upgradeType));

        /// <summary>Higher values; upgrade families the team commonly wants get a nudge.</summary>
        private static int Priority(Offer o)
        {
            // The first matching keyword wins, checked on the name and asset name together. For
            // example, a name containing both "health" and "range" scores 5.
            var n = (o.Name + " " + o.AssetName).ToLowerInvariant();
            if (n.Contains("health")) return 5;
            if (n.Contains("energy") || n.Contains("stamina")) return 4;
            if (n.Contains("strength")) return 3;
            if (n.Contains("sprint") || n.Contains("speed")) return 3;
            if (n.Contains("range")) return 2;
            if (n.Contains("map") || n.Contains("count")) return 0;
            return 1;
        }

        /// <summary>The run's best upgrade this bot can afford from its share of what is left.</summary>
        internal static Offer PickPurchase(BotInfo bot, Func<PhysGrabObject, bool> unavailable)
        {
            Look();
            if (_attrType == null) return null;
            int pool = Currency();
            // This is negative when the cart already costs more than the pool, and then the bot
            // buys nothing.
            int leftover = pool - TotalCost();
            // A bot spends at most an even share of the pool per player.
            int team = GameDirector.instance ? Mathf.Max(1, GameDirector.instance.PlayerList.Count) : 1;
            // For example, a pool of 1000 with 300 in the cart and 4 players gives a leftover of
            // 700 and a share of 250, so the budget is 250. With a pool of 0, the share floor of 1
            // still leaves the budget at 0.
            int budget = Mathf.Min(leftover, Mathf.Max(1, pool / team));
            if (budget <= 0) return null;
            Offer best = null;
            int bestScore = int.MinValue;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(_attrType))
            {
                if (!(o is Component attr) || !attr || !IsShopItem(attr) || InShoppingList(attr))
                    continue;
                var offer = Describe(attr);
                // Items without a PhysGrabObject, and items a player is currently holding, are
                // skipped.
                if (!(offer.Grab && offer.Grab.playerGrabbing.Count <= 0)) continue;
                if (unavailable(offer.Grab)) continue;
                if (!IsUpgrade(offer)) continue;
                if (offer.Value <= 0 || offer.Value > budget) continue;
                // Random.Range with ints excludes 30, so the jitter is 0 to 29. A health item
                // priced 200 scores 300 to 329, and an energy item priced 50 scores 350 to 379. A
                // lower priority can win when it is more than about 100 cheaper.
                int score = Priority(offer) * 100 - offer.Value + UnityEngine.Random.Range(0, 30);
                if (score > bestScore) { bestScore = score; best = offer; }
            }
            return best;
        }

        /// <summary>SteamId -> asset names of upgrades this bot bought and still has to use.</summary>
        private static readonly Dictionary<string, List<string>> Pending = new Dictionary<string, List<string>>();

        internal static void AddPending(BotInfo bot, Offer o)
        {
            if (bot == null || bot.SteamId == null || o == null) return;
            // The list may hold the same asset name twice. Use removes one occurrence per
            // successful use.
            if (!Pending.TryGetValue(bot.SteamId, out var l)) Pending[bot.SteamId] = l = new List<string>();
            l.Add(o.AssetName);
        }

        internal static bool HasPending(BotInfo bot) =>
            bot != null && bot.SteamId != null && Pending.TryGetValue(bot.SteamId, out var l) && l.Count > 0;

        /// <summary>The nearest upgrade waiting in the pool that THIS bot owns and still has to hand out.</summary>
        internal static Offer FindMyUpgrade(BotInfo bot, Vector3 near, float range)
        {
            Look();
            if (_attrType == null || _upgradeType == null || !HasPending(bot)) return null;
            var mine = Pending[bot.SteamId];
            Offer best = null;
            // Starting at range means only upgrades strictly closer than range can be returned.
            float bestDist = range;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(_upgradeType))
            {
                // Only ItemUpgrade components whose isPlayerUpgrade field is true are considered.
                if (!(o is Component up && up && Field(up, "isPlayerUpgrade") is bool pu && pu)) continue;
                var attr = up.GetComponent(_attrType);
                // Items still flagged for sale are skipped, leaving only delivered ones.
                if (!attr || IsShopItem(attr)) continue;
                var offer = Describe(attr);
                // Matching is by asset name, so any delivered copy of an upgrade this bot is owed
                // qualifies, not a specific instance.
                if (!(mine.Contains(offer.AssetName) && offer.Grab)) continue;
                if (offer.Grab.playerGrabbing.Count > 0) continue;
                float d = Vector3.Distance(near, up.transform.position);
                if (d < bestDist) { bestDist = d; best = offer; }
            }
            return best;
        }

        /// <summary>Fires ItemToggle.ToggleItem on the item, for this bot as the player.</summary>
        internal static bool Use(BotInfo bot, Offer o)
        {
            Look();
            if (_toggleType == null || o?.Attributes == null || !bot.Avatar) return false;
            var toggle = o.Attributes.GetComponent(_toggleType);
            var method = _toggleType.GetMethod("ToggleItem", Inst);
            if (!toggle || method == null) return false;
            try
            {
                // Arguments are built from the method's actual parameter list. The first two get
                // the on state and the avatar's view id, and any further ones get their declared
                // defaults or null.
                var ps = method.GetParameters();
                var args = new object[ps.Length];
                if (ps.Length > 0) args[0] = true; // toggleState: on
                if (ps.Length > 1) args[1] = bot.Avatar.photonView.ViewID; // playerID: the recipient
                for (int i = 2; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                method.Invoke(toggle, args);
                // The pending entry is removed only after the call returns. If the call throws,
                // the entry remains, and MethodInfo.Invoke wraps the thrown error, which is why
                // the handler reports InnerException.
                if (Pending.TryGetValue(bot.SteamId, out var l)) l.Remove(o.AssetName);
                return true;
            }
            catch (Exception e) { Plugin.Debug("Using upgrade failed: " + (e.InnerException ?? e).Message); return false; }
        }

        internal static bool InShopNow => GameShim.RunIs("RunIsShop");

        internal static Vector3? DropSpot()
        {
            Transform d = DropPoint();
            return d ? d.position : (Vector3?)null;
        }

        /// <summary>Presses the shop's buy button once the cart is filled and affordable.</summary>
        internal static bool TryPressBuy(BotInfo bot)
        {
            // This refuses when the cart is empty or costs more than the run's money.
            if (TotalCost() <= 0 || TotalCost() > Currency()) return false;
            foreach (ExtractionPoint ep in UnityEngine.Object.FindObjectsOfType<ExtractionPoint>())
            {
                // Only extraction points whose isShop field is true are used. The first one found
                // decides the outcome, and if it is not Idle the others are not tried.
                if (!(Field(ep, "isShop") is bool shop && shop)) continue;
                if (ep.currentState != ExtractionPoint.State.Idle) return false;
                try { ep.OnClick(); BotSpeech.Say(bot, "Buying!", true); return true; }
                catch (Exception e) { Plugin.Debug("Shop button failed: " + e.Message); return false; }
            }
            return false;
        }

        /// <summary>The item's name without any trailing rich-text tags.</summary>
        internal static string Spoken(Offer o)
        {
            // The name is cut at the first '<'. For example, "Strength <b>x</b>" becomes
            // "Strength". A name that starts with '<' is kept whole because lt must be above 0.
            string s = o?.Name ?? "thing";
            int lt = s.IndexOf('<');
            if (lt > 0) s = s.Substring(0, lt);
            return s.Trim();
        }
    }
}
