using UnityEngine;

namespace RepoBots;

/// <summary>
/// Logs the slowest long frame seen, naming what ran during it.
/// </summary>
internal static class SlowFrames
{
    private static float _nextLog;
    private static float _worst;
    private static string _worstWhat;

    internal static void Check(float started, string what)
    {
        float ms = (Time.realtimeSinceStartup - started) * 1000f;
        // Frames under 40 ms are ignored.
        if (ms < 40f) return;

        // Keeps the worst frame seen while logging is throttled, so the log names the slowest one,
        // not the latest.
        if (ms > _worst) { _worst = ms; _worstWhat = what; }
        if (Time.realtimeSinceStartup < _nextLog) return;

        // Once per few seconds, and about the slowest one seen since.
        _nextLog = Time.realtimeSinceStartup + 10f;
        Plugin.Log.LogWarning($"RepoBots slow frame: {_worstWhat} took {_worst:0} ms (send this line if the game stutters or disconnects).");
        // Reset after logging so the next report covers only the following window.
        _worst = 0f;
    }
}
