using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace RepoBots
{
    // Failure isolation: a future game update must never crash a user's game.
    // Every patch body and every reflection read/write goes through here.
    internal static class Safe
    {
        /// <summary>
        /// Set once and never cleared here, so one breaking error keeps bots off until restart.
        /// </summary>
        internal static bool BotsBroken;

        private static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Safe to call every frame: the first error per place and exception type is logged,
        /// repeats are dropped.
        /// </summary>
        internal static void Report(string where, Exception e)
        {
            // Reflection calls wrap the real error in TargetInvocationException; unwrapping lets
            // the type test below see the missing member itself.
            var inner = e;
            while (inner is TargetInvocationException && inner.InnerException != null)
                inner = inner.InnerException;

            // Only missing-member and type-load errors mean the game changed shape; they switch
            // bots off for the session, other errors are just logged.
            bool breaking = inner is MissingFieldException || inner is MissingMethodException ||
                            inner is MissingMemberException || inner is TypeLoadException;
            if (breaking) BotsBroken = true;

            // Report each distinct problem once per session; never spam a frame loop.
            if (!Reported.Add(where + inner.GetType().Name)) return;

            if (breaking)
                Plugin.Log.LogError("[" + where + "] This game version changed something RepoBots uses: " + inner.Message +
                                 ". Bots are switched off; the game itself is unaffected. " +
                                 "Build RepoBots from source against your game (see README) and send the build errors.");
            else
                Plugin.Log.LogError(string.Format("[{0}] {1}", where, inner));
        }
    }
}
