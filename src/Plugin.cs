using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace OrbitalPawnshop
{
    [BepInPlugin("OrbitalPawnshop", "Orbital Pawnshop", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static PawnConfig Cfg;
        internal static ManualLogSource Log;

        /// <summary>Sent in Hello; raise it when a message's layout changes.</summary>
        internal const int PacketVersion = 1;

        private void Awake()
        {
            Log = Logger;
            Cfg = new PawnConfig(Config);
            // Host rules changed while running reach the clients at once.
            Cfg.AnyHostSettingChanged += Net.BroadcastSettings;
            new Harmony("OrbitalPawnshop").PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Orbital Pawnshop loaded.");
        }
    }
}
