/*
 * Reads the arena race and its vehicles through reflection. Both game types are looked up by name
 * on the first use only. Instance fetches the race's static instance, and State, NextTarget and
 * Speed read its fields. NextTarget maps a vehicle to its current piece index and then to that
 * piece's cached end position.
 */
using System;
using System.Collections;
using UnityEngine;

namespace RepoBots;

/// <summary>Helpers for the arena race round.</summary>
internal static class BotRace
{
    private static Type _race;
    private static Type _vehicle;
    /// <summary>
    /// Set before the lookups, so a missing type stays null and is never searched for again.
    /// </summary>
    private static bool _looked;

    private static void Look()
    {
        if (_looked) return;
        _looked = true;
        _race = Refl.GameType("ArenaRace");
        _vehicle = Refl.GameType("ItemVehicle");
    }

    internal static Component Instance()
    {
        Look();
        return Refl.GetStatic<Component>(_race, "instance");
    }

    /// <summary>
    /// Uses Unity's object truth test, so a destroyed instance counts as inactive.
    /// </summary>
    internal static bool Active => Instance();

    internal static string State()
    {
        object state = Refl.Get<object>(Instance(), "currentState");
        // Returns an empty string when there is no race or no state.
        return state == null ? "" : state.ToString();
    }

    internal static Component VehicleOf(PlayerAvatar p)
    {
        Look();
        if (_vehicle == null || !p) return null;
        Component v = Refl.CallStatic<Component>(_vehicle, "GetVehicleForPlayer", null, new object[] { p });
        // Turns a destroyed Unity object into a real null for callers.
        return v ? v : null;
    }

    internal static bool IsDriver(Component vehicle, PlayerAvatar p)
    {
        Array seats = Refl.Get<Array>(vehicle, "seats");
        if (seats == null || seats.Length <= 0) return false;
        // The driver is whoever sits in seat index 0; a vehicle with no seats has no driver.
        return Refl.Get<PlayerAvatar>(seats.GetValue(0), "seatedPlayer") == p;
    }

    /// <summary>The vehicle's next block and its goal node.</summary>
    internal static bool NextTarget(Component vehicle, Vector3 from, out Vector3 target)
    {
        target = default;
        Component race = Instance();
        if (!race || !vehicle) return false;

        IDictionary pieceOf = Refl.Get<IDictionary>(race, "vehicleCurrentPiece");
        if (pieceOf == null || !pieceOf.Contains(vehicle)) return false;
        IDictionary cache = Refl.Get<IDictionary>(race, "cachedPieceEndPositions");
        if (cache == null) return false;

        // The first dictionary maps a vehicle to an int piece index, and the second maps that
        // index to a Vector3 end position.
        int piece = (int)pieceOf[vehicle];
        if (!cache.Contains(piece)) return false;
        target = (Vector3)cache[piece];

        // Once we are standing at the block, head for the next one already so
        // we run straight through the trigger instead of wobbling around it.
        Vector3 flat = target - from;
        flat.y = 0f;
        // Height is ignored. For example, standing 5 units from piece 3's end switches the target
        // to piece 4's end, if that is cached.
        if (flat.magnitude < 7f && cache.Contains(piece + 1))
            target = (Vector3)cache[piece + 1];
        return true;
    }

    internal static float Speed(Component vehicle)
    {
        Rigidbody rb = Refl.Get<Rigidbody>(vehicle, "rb");
        if (!rb) return 0f;
        // Vertical velocity is dropped, so falling or jumping does not count as speed.
        Vector3 v = rb.velocity;
        v.y = 0f;
        return v.magnitude;
    }
}
