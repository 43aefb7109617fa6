using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace OrbitalPawnshop
{
    /// <summary>A sale the player has been shown a price for. Nothing leaves the ship until they accept.</summary>
    internal sealed class PendingDeal
    {
        /// <summary>
        /// The host re-resolves and re-checks these ids, so Value and Payout are only the quoted
        /// figures. The real sale can come out lower.
        /// </summary>
        public ulong[] Ids;   // NetworkObject ids
        public int Value;     // total scrap value
        public int Payout;    // what the broker pays
    }

    internal static class Pawnshop
    {
        // ---------------- state shared with the terminal UI ----------------

        /// <summary>Host-enforced settings this client has been handed by the host.</summary>
        public static HostSettings Remote;
        /// <summary>
        /// Remote holds nothing meaningful until this is true. ResetSession clears it for each new
        /// session.
        /// </summary>
        public static bool HasRemoteSettings;

        public static PendingDeal Pending;

        /// <summary>A pawn request is in flight to the host; ignore terminal input until a result arrives.</summary>
        public static bool AwaitingResult;
        /// <summary>
        /// realtimeSinceStartup is unaffected by Time.timeScale, so a paused or slowed game can't
        /// stretch the 10 s limit.
        /// </summary>
        private static float awaitingSince;

        private static NetworkManager NM => NetworkManager.Singleton;

        public static bool IsServer => NM != null && NM.IsServer;

        public static bool InSession => NM != null && NM.IsListening;

        /// <summary>Whether this machine is the host or has received the host's rules.</summary>
        public static bool HostHasMod => IsServer || HasRemoteSettings;

        /// <summary>The rules that apply right now: this client's own on the host, the host's otherwise.</summary>
        public static HostSettings Settings => IsServer ? Plugin.Cfg.Local : Remote;

        public static void ResetSession()
        {
            HasRemoteSettings = false;
            Pending = null;
            AwaitingResult = false;
        }

        /// <summary>
        /// Clears the flag once 10 s have passed since MarkAwaiting. Callers should poll this
        /// method instead of reading AwaitingResult directly.
        /// </summary>
        public static bool IsAwaitingResult()
        {
            // Never block the terminal forever if a reply goes missing (dropped packet, lag spike).
            if (AwaitingResult && Time.realtimeSinceStartup - awaitingSince > 10f) AwaitingResult = false;
            return AwaitingResult;
        }

        public static void MarkAwaiting()
        {
            AwaitingResult = true;
            awaitingSince = Time.realtimeSinceStartup;
        }

        // ---------------- what may be pawned ----------------

        public static string ItemName(GrabbableObject g)
        {
            string n = g.itemProperties != null ? g.itemProperties.itemName : null;
            // When the item name is missing or blank, the GameObject name is used. Blacklist
            // matching then goes by that name too.
            return !string.IsNullOrWhiteSpace(n) ? n.Trim() : g.gameObject.name;
        }

        /// <summary>Credits for an item of the given scrap value at the host's payout rate (floored).</summary>
        public static int PayoutFor(int value, int percent)
        {
            if (value <= 0 || percent <= 0) return 0;
            // Floored once, on the total. Value 157 at 50% is 78.5, which pays 78. The
            // multiplication is done in double, so a large value can't overflow int.
            return (int)Math.Floor(value * (percent / 100.0));
        }

        public static bool IsOpenForBusiness(out string reason)
        {
            reason = null;
            var round = StartOfRound.Instance;
            if (round == null || !InSession)
            {
                reason = "The pawnbroker only answers ships that are online.";
                return false;
            }
            // On a client this uses the host's rules. ServerSell runs the check again on the host
            // with its own rules.
            if (Settings.OnlyInOrbit && !round.inShipPhase)
            {
                reason = "The pawnbroker only deals with ships in orbit.\nCome back once you've left the moon.";
                return false;
            }
            return true;
        }

        /// <summary>Is the object on the ship? Prefers the flag Lethal Company sets; falls back to geometry.</summary>
        private static bool InShip(GrabbableObject g)
        {
            if (g.isInShipRoom) return true;
            var round = StartOfRound.Instance;
            if (round != null && round.shipInnerRoomBounds != null)
            {
                return round.shipInnerRoomBounds.bounds.Contains(g.transform.position);
            }
            return false;
        }

        public static bool IsPawnable(GrabbableObject g, HashSet<string> blacklist)
        {
            if (g == null || g.itemProperties == null) return false;
            if (!g.itemProperties.isScrap || g.scrapValue <= 0) return false; // tools and quest objects aren't for sale
            if (g is RagdollGrabbableObject) return false;                    // dead bodies
            // Anything carried by a player or an enemy is excluded, even while it's inside the
            // ship.
            if (g.isHeld || g.isPocketed || g.playerHeldBy != null || g.isHeldByEnemy) return false;
            if (g.deactivated || g.itemUsedUp) return false;

            var no = g.NetworkObject;
            // An unspawned object has no id the host could resolve.
            if (no == null || !no.IsSpawned) return false; // only things that really exist on the server

            if (!InShip(g)) return false;

            if (blacklist.Count > 0 && blacklist.Contains(PawnConfig.Normalize(ItemName(g)))) return false;

            return true;
        }

        /// <summary>
        /// Everything currently sellable, in a stable order: by name, then highest value first,
        /// then by network id.
        /// </summary>
        public static List<GrabbableObject> GetPawnableItems()
        {
            var blacklist = PawnConfig.ParseBlacklist(Settings.Blacklist);
            var list = new List<GrabbableObject>();
            var all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            foreach (var g in all)
            {
                if (IsPawnable(g, blacklist)) list.Add(g);
            }
            // The final tie-break on network id gives a total order, so List.Sort (which isn't
            // stable) returns the same listing every call.
            list.Sort((a, b) =>
            {
                int c = string.Compare(ItemName(a), ItemName(b), StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = b.scrapValue.CompareTo(a.scrapValue);
                if (c != 0) return c;
                return a.NetworkObjectId.CompareTo(b.NetworkObjectId);
            });
            return list;
        }

        public static PendingDeal MakeDeal(List<GrabbableObject> items)
        {
            int value = items.Sum(i => i.scrapValue);
            return new PendingDeal
            {
                Ids = items.Select(i => i.NetworkObjectId).ToArray(),
                Value = value,
                Payout = PayoutFor(value, Settings.PayoutPercent),
            };
        }

        // ---------------- the sale itself (host only) ----------------

        /// <summary>
        /// Validate and perform a sale. Host only. Every requested id is checked again against the
        /// host's own rules before anything is sold.
        /// </summary>
        public static SaleResult ServerSell(ulong[] ids, ulong requesterClientId)
        {
            SaleResult result = default;

            // Read once, so the whole sale uses one snapshot of the host's rules.
            HostSettings settings = Plugin.Cfg.Local; // the host's rules decide the host's trades
            if (!IsServer)
            {
                result.Error = "Only the host can close a deal.";
                return result;
            }
            if (!IsOpenForBusiness(out string reason))
            {
                result.Error = reason;
                return result;
            }

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null)
            {
                result.Error = "The ship's terminal is offline.";
                return result;
            }

            var blacklist = PawnConfig.ParseBlacklist(settings.Blacklist);

            // Resolve and re-validate everything that is still on the ship floor. Anything that moved,
            // was picked up, or got used up since the listing was shown simply isn't counted.
            var toSell = new List<GrabbableObject>();
            var seen = new HashSet<ulong>();
            foreach (ulong id in ids)
            {
                // A repeated id is sold and paid for only once.
                if (!seen.Add(id)) continue; // de-duplicate
                // Ids that no longer resolve, for example items already sold by an earlier
                // request, are skipped without error.
                if (!NM.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) || no == null) continue;
                var g = no.GetComponent<GrabbableObject>();
                // GetComponent may return null here. IsPawnable rejects null.
                if (IsPawnable(g, blacklist)) toSell.Add(g);
            }

            // Only a request where nothing is left fails. If some items are still valid, those
            // alone are sold and paid for.
            if (toSell.Count == 0)
            {
                result.Error = "Those items aren't on the ship's floor anymore.\nType '" + Plugin.Cfg.CommandWord + "' to see what's left.";
                return result;
            }

            // Enumerable.Sum is checked: a total past int.MaxValue throws, and OnRequest turns
            // that into a generic error reply.
            int value = toSell.Sum(g => g.scrapValue);

            // Remove the items first, then pay out — so a failure can never leave the crew richer *and* holding the goods.
            foreach (var g in toSell.ToArray())
            {
                try
                {
                    g.NetworkObject.Despawn(true);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Could not remove {ItemName(g)}: {ex.Message}");
                    // It stays on the ship, so it is neither sold nor paid for.
                    toSell.Remove(g);
                    value -= g.scrapValue;
                }
            }
            int payout = PayoutFor(value, settings.PayoutPercent);

            // Summed as long, then capped: 2,147,483,000 credits plus a payout of 1,000 stays at
            // int.MaxValue instead of wrapping negative.
            long newTotal = (long)terminal.groupCredits + payout;
            terminal.groupCredits = (int)Math.Min(newTotal, int.MaxValue);
            // Pushes the host's new credit total to every client. The dropship count is passed
            // through unchanged.
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);

            if (settings.CountsTowardsQuota && TimeOfDay.Instance != null)
            {
                // Adds the payout, not the scrap value. Clients get the new total from
                // BroadcastQuota, which overwrites their value rather than adding to it.
                TimeOfDay.Instance.quotaFulfilled += payout;
                TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();
                Net.BroadcastQuota(TimeOfDay.Instance.quotaFulfilled);
            }

            if (settings.AnnounceInChat && HUDManager.Instance != null)
            {
                string who = PlayerName(requesterClientId);
                string what = toSell.Count == 1 ? ItemName(toSell[0]) : $"{toSell.Count} items";
                HUDManager.Instance.AddTextToChatOnServer($"<color=#E8A33D>[Pawnshop]</color> {who} pawned {what} for ${payout}");
            }

            Plugin.Log.LogInfo($"{PlayerName(requesterClientId)} pawned {toSell.Count} item(s) worth {value} for ${payout} (quota: {settings.CountsTowardsQuota}).");

            result.Ok = true;
            result.Items = toSell.Count;
            result.Value = value;
            result.Payout = payout;
            result.NewCredits = terminal.groupCredits;
            result.CountedTowardsQuota = settings.CountsTowardsQuota;
            return result;
        }

        private static string PlayerName(ulong clientId)
        {
            var round = StartOfRound.Instance;
            if (round != null && round.allPlayerScripts != null)
            {
                foreach (PlayerControllerB p in round.allPlayerScripts)
                {
                    // Unoccupied slots are skipped even when their actualClientId matches.
                    if (p != null && p.actualClientId == clientId && (p.isPlayerControlled || p.isPlayerDead))
                    {
                        return p.playerUsername;
                    }
                }
            }
            return "Someone";
        }

        // ---------------- client side ----------------

        public static void OnResult(SaleResult result)
        {
            // Cleared first, so terminal input unblocks even if showing the result fails.
            AwaitingResult = false;

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The terminal screen is only redrawn while the local player is actually using it.
            if (terminal != null && me != null && me.inTerminalMenu)
            {
                terminal.LoadNewNode(TerminalUI.ResultNode(result));
                return;
            }

            // Player walked away mid-deal: still let them know how it went.
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("Orbital Pawnshop",
                    result.Ok ? $"Pawned {result.Items} item(s) for ${result.Payout}." : result.Error,
                    isWarning: !result.Ok);
            }
        }
    }
}
