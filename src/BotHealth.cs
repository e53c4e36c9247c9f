/*
 * Changes the bot avatar's PlayerHealth, then passes most changes through Push. Push saves health
 * to StatsManager under the bot's SteamId and, in multiplayer, sends UpdateHealthRPC to other
 * clients. Hurt applies damage with a saving-grace rule and tells the brain, then either triggers
 * PlayerDeath or pushes. InitFromStats and RefreshMax compute max health as 100 plus a
 * non-negative stored bonus.
 */
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Bot health: damage, death, healing, and keeping it in step with the saved
/// stats and the other clients.
/// </summary>
internal static class BotHealth
{
    internal static void Hurt(BotInfo bot, int damage, bool savingGrace, int enemyIndex)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar) return;
        PlayerHealth h = avatar.playerHealth;
        // Damage is ignored without a health component, for non-positive amounts, on a dead
        // avatar, or while the invincibility timer runs.
        if (!h || damage <= 0 || avatar.deadSet || h.invincibleTimer > 0f) return;
        if (Refl.Get<bool>(h, "godMode")) return;
        // Damage counts only in the Main game state, or when no GameDirector exists.
        if (GameDirector.instance && GameDirector.instance.currentState != GameDirector.gameState.Main) return;

        // Applies only to hits of 25 or less landing at health 6 to 20. For example, health 10
        // with damage 15 goes to -5 and is reset to Random.Range(1, 5), which gives 1 to 4.
        if (savingGrace && damage <= 25 && h.health > 5 && h.health <= 20)
        {
            // Saving grace leaves a sliver of health.
            h.health -= damage;
            if (h.health <= 0) h.health = Random.Range(1, 5);
        }
        else
        {
            h.health -= damage;
        }

        // The brain hears about every hit, lethal ones included, before the death check.
        if (bot.Brain != null) bot.Brain.OnHurt(damage, enemyIndex);

        // A lethal hit clamps health to 0 and calls PlayerDeath without Push, so the zero is not
        // saved or broadcast on this path.
        if (h.health <= 0)
        {
            h.health = 0;
            Plugin.Debug($"{bot.Name} died (enemy index {enemyIndex}).");
            avatar.PlayerDeath(enemyIndex);
        }
        else
        {
            Push(bot, true);
        }
    }

    /// <summary>A death not caused by a named enemy.</summary>
    internal static void Kill(BotInfo bot)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar || avatar.deadSet || avatar.isDisabled) return;
        if (!avatar.playerHealth) return;
        // godMode is cleared by reflection so the death is not blocked. Health 0 is pushed before
        // PlayerDeath(-1).
        Refl.Set(avatar.playerHealth, "godMode", false);
        avatar.playerHealth.health = 0;
        Push(bot, false);
        avatar.PlayerDeath(-1);
    }

    internal static void Heal(BotInfo bot, int amount, bool effect)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar) return;
        PlayerHealth h = avatar.playerHealth;
        // Full health, a disabled avatar or a non-positive amount skips the heal. For example, 90
        // of 100 healed by 25 clamps to 100.
        if (!h || amount <= 0 || avatar.isDisabled || h.health >= h.maxHealth) return;
        h.health = Mathf.Clamp(h.health + amount, 0, h.maxHealth);
        Push(bot, effect);
    }

    /// <summary>
    /// Sets the bot's health and max health from its saved stats.
    /// </summary>
    internal static void InitFromStats(BotInfo bot)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar || !avatar.playerHealth) return;
        PlayerHealth h = avatar.playerHealth;

        // These defaults stay in place when StatsManager is missing or either lookup throws.
        int stored = 100;
        int bonus = 0;
        try
        {
            if (StatsManager.instance)
            {
                stored = StatsManager.instance.GetPlayerHealth(bot.SteamId);
                bonus = StatsManager.instance.GetPlayerMaxHealth(bot.SteamId);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Debug($"Bot health fetch failed, using 100: {e.Message}");
            stored = 100;
            bonus = 0;
        }
        // Health 0 with bonus 20 gives max 120 and health 1, and stored 150 with the same bonus
        // clamps to 120.
        if (stored <= 0) stored = 1;    // dead characters come back alive
        h.maxHealth = 100 + Mathf.Max(0, bonus);
        h.health = Mathf.Clamp(stored, 1, h.maxHealth);
        h.healthSet = true;
        Push(bot, false);
    }

    /// <summary>
    /// Picks up a max health upgrade and adds the gained amount to health.
    /// </summary>
    internal static void RefreshMax(BotInfo bot)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar || !avatar.playerHealth || StatsManager.instance == null) return;
        PlayerHealth h = avatar.playerHealth;
        int bonus = 0;
        try { bonus = StatsManager.instance.GetPlayerMaxHealth(bot.SteamId); }
        catch (System.Exception) { return; }
        int wanted = 100 + Mathf.Max(0, bonus);
        // Max health only grows here. With max 100 and bonus 20, the gain is 20, so health 70
        // becomes 90. A lookup failure or no gain returns without pushing.
        if (wanted <= h.maxHealth) return;
        int gained = wanted - h.maxHealth;
        h.maxHealth = wanted;
        h.health = Mathf.Clamp(h.health + gained, 1, wanted);
        Push(bot, true);
    }

    internal static void SetHealth(BotInfo bot, int value, bool effect)
    {
        PlayerAvatar avatar = bot.Avatar;
        if (!avatar || !avatar.playerHealth) return;
        PlayerHealth h = avatar.playerHealth;
        // A non-positive max is reset to 100. The value is clamped to at least 1, so this never
        // kills the bot.
        if (h.maxHealth <= 0) h.maxHealth = 100;
        h.health = Mathf.Clamp(value, 1, h.maxHealth);
        Push(bot, effect);
    }

    private static void Push(BotInfo bot, bool effect)
    {
        // Every caller has already confirmed the avatar and its health component exist.
        PlayerHealth h = bot.Avatar.playerHealth;
        // Save the health to the bot's stats.
        if (StatsManager.instance && bot.SteamId != null)
        {
            StatsManager.instance.SetPlayerHealth(bot.SteamId, h.health, false);
        }
        // In single player, health is saved but nothing is sent. Otherwise the RPC goes through
        // the health component's view, falling back to the avatar's view.
        if (!SemiFunc.IsMultiplayer()) return;
        PhotonView pv = h.photonView ? h.photonView : bot.Avatar.photonView;
        SafeRpc.Send(pv, typeof(PlayerHealth), "UpdateHealthRPC", RpcTarget.Others, new object[] { h.health, h.maxHealth, effect });
    }
}
