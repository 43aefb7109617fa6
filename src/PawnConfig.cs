using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;

namespace OrbitalPawnshop
{
    /// <summary>
    /// BepInEx configuration. Gameplay rules are host settings (the host's values apply to everyone),
    /// while presentation settings stay local.
    /// </summary>
    internal sealed class PawnConfig
    {
        // ---- host-enforced gameplay rules ----
        private readonly ConfigEntry<int> payoutPercent;
        private readonly ConfigEntry<bool> countsTowardsQuota;
        private readonly ConfigEntry<bool> onlyInOrbit;
        private readonly ConfigEntry<bool> announceInChat;
        private readonly ConfigEntry<string> blacklist;

        // ---- local presentation ----
        private readonly ConfigEntry<string> command;

        /// <summary>
        /// Fires when any host (gameplay) setting changes. Brand-new bind events do not fire when the
        /// config file is first read, only when one of these is changed afterwards.
        /// </summary>
        public event System.Action AnyHostSettingChanged;

        public PawnConfig(ConfigFile cfg)
        {
            // AcceptableValueRange keeps edited values within 0..100, and Local clamps to the same
            // range again before anything uses it.
            payoutPercent = cfg.Bind("Pawnshop", "PayoutPercent", 50,
                new ConfigDescription(
                    "How much of an item's scrap value the pawnbroker pays, in percent.\n" +
                    "HOST SETTING: the host's value is used for everyone.",
                    new AcceptableValueRange<int>(0, 100)));

            countsTowardsQuota = cfg.Bind("Pawnshop", "CountsTowardsQuota", false,
                "If true, the credits you get from the pawnbroker also count towards the profit quota,\n" +
                "just like selling at the Company desk. If false, pawning only gives credits.\n" +
                "HOST SETTING.");

            onlyInOrbit = cfg.Bind("Pawnshop", "OnlyInOrbit", true,
                "If true, the pawnbroker only deals with ships in orbit (between days).\n" +
                "Set to false to also allow pawning while landed on a moon.\n" +
                "HOST SETTING.");

            announceInChat = cfg.Bind("Pawnshop", "AnnounceInChat", true,
                "Post a chat message for the whole crew whenever something is pawned.\n" +
                "HOST SETTING.");

            blacklist = cfg.Bind("Pawnshop", "Blacklist", "",
                "Comma-separated item names the pawnbroker refuses to buy (e.g. \"Apparatus, Golden cup\").\n" +
                "Case and spaces don't matter. HOST SETTING.");

            // This entry has no SettingChanged handler, so changing it never raises
            // AnyHostSettingChanged.
            command = cfg.Bind("Terminal", "Command", "pawn",
                "The terminal word that opens the pawnshop. LOCAL SETTING: each player can pick their own.");

            // Notify on *changes* made while running, never on the initial read.
            payoutPercent.SettingChanged += (_, __) => AnyHostSettingChanged?.Invoke();
            countsTowardsQuota.SettingChanged += (_, __) => AnyHostSettingChanged?.Invoke();
            onlyInOrbit.SettingChanged += (_, __) => AnyHostSettingChanged?.Invoke();
            announceInChat.SettingChanged += (_, __) => AnyHostSettingChanged?.Invoke();
            blacklist.SettingChanged += (_, __) => AnyHostSettingChanged?.Invoke();
        }

        /// <summary>This machine's own (host-only) rules, normalised.</summary>
        public HostSettings Local => new HostSettings
        {
            PayoutPercent = System.Math.Max(0, System.Math.Min(100, payoutPercent.Value)),
            CountsTowardsQuota = countsTowardsQuota.Value,
            OnlyInOrbit = onlyInOrbit.Value,
            AnnounceInChat = announceInChat.Value,
            Blacklist = blacklist.Value ?? "",
        };

        public string CommandWord
        {
            get
            {
                string c = Normalize(command.Value);
                // A word that normalises to nothing (blank, or only symbols like "!!") falls back
                // to "pawn", so the shop always has a command.
                return c.Length == 0 ? "pawn" : c;
            }
        }

        // ---- parsing helpers (pure static) ----

        /// <summary>Lower-cased, letters and digits only — "Golden Cup " and "golden cup" compare equal.</summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Spaces and punctuation are dropped and letters lower-cased, so "Golden-Cup" and
                // "golden cup" both become "goldencup".
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>Split a comma-separated blacklist into normalised tokens.</summary>
        public static HashSet<string> ParseBlacklist(string list)
        {
            var set = new HashSet<string>();
            // A null or empty list gives an empty set, so nothing is refused.
            if (string.IsNullOrEmpty(list)) return set;
            foreach (string part in list.Split(','))
            {
                string n = Normalize(part);
                // Entries that normalise to nothing, like ",," or " - ", are dropped. Otherwise an
                // item whose name normalises to "" would be refused.
                if (n.Length > 0) set.Add(n);
            }
            return set;
        }
    }
}
