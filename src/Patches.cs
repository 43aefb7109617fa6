using HarmonyLib;

namespace OrbitalPawnshop
{
    [HarmonyPatch]
    internal static class Patches
    {
        // ---------------- terminal commands ----------------

        /// <summary>
        /// Hands what the player typed (the last <c>textAdded</c> characters of the screen) to the
        /// pawnshop. If the pawnshop doesn't answer it, the game's own parser runs as usual.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static bool ParsePlayerSentencePrefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                string screen = __instance.screenText != null ? __instance.screenText.text : null;
                int added = __instance.textAdded;
                // textAdded is the number of characters typed after the prompt. Zero, or more than
                // the screen holds, leaves nothing usable, so the game's parser runs.
                if (screen == null || added <= 0 || added > screen.Length) return true;

                string typed = screen.Substring(screen.Length - added);
                TerminalNode response = TerminalUI.Handle(typed);
                // null means the input isn't a pawnshop command. Returning true lets the original
                // parser handle it.
                if (response == null) return true;

                __result = response;
                // Returning false skips the game's parser and uses __result as the response.
                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Terminal command failed: {ex}");
                // On any exception the game's own parser still runs, so the terminal keeps
                // working.
                return true;
            }
        }

        [HarmonyPatch(typeof(Terminal), "Start")]
        [HarmonyPostfix]
        private static void TerminalStartPostfix(Terminal __instance)
        {
            TerminalUI.AddToOtherCommands(__instance);
        }

        // ---------------- session lifecycle ----------------

        /// <summary>Walking away from the terminal discards a price that was shown but never accepted.</summary>
        [HarmonyPatch(typeof(Terminal), "QuitTerminal")]
        [HarmonyPostfix]
        private static void QuitTerminalPostfix()
        {
            Pawnshop.Pending = null;
        }

        /// <summary>Registers the network handlers once the ship scene has started.</summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void StartOfRoundStartPostfix()
        {
            // Register also resets pending deals and any host settings from an earlier session.
            try { Net.Register(); }
            catch (System.Exception ex) { Plugin.Log.LogError($"Network setup failed: {ex}"); }
        }

        /// <summary>Clears the session's handlers and stale host settings when the ship scene goes away.</summary>
        [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
        [HarmonyPrefix]
        private static void StartOfRoundOnDestroyPrefix()
        {
            try { Net.Unregister(); }
            catch (System.Exception ex) { Plugin.Log.LogDebug($"Network teardown: {ex.Message}"); }
        }
    }
}
