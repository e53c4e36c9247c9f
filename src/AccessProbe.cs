using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Startup gate.  Forces a JIT of members the Harmony patches rely on; a
/// missing member throws MissingMemberException here
/// instead of deep inside game flow and corrupting unrelated systems.
/// </summary>
internal static class AccessProbe
{
    internal static bool Check(out string error)
    {
        error = null;
        try
        {
            // Passing null returns 0 without reading any field; the call exists only to force
            // those fields to be resolved.
            Touch(null);
            return true;
        }
        catch (Exception ex)
        {
            // Type name plus message, such as "MissingFieldException: ...", is the only error
            // detail the caller receives.
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// NoInlining keeps Touch a separate method, so its member references are resolved when Check
    /// calls it and a missing member surfaces inside the try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Touch(PlayerHealth health)
    {
        return health == null ? 0
            : health.health + (health.playerAvatar == null ? 0 : (health.playerAvatar.playerName != null ? 1 : 0));
    }
}
