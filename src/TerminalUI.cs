/*
 * Answers the pawnshop's terminal commands and builds every screen it shows. Handle reads the
 * first word and takes confirm or deny only while a deal is pending. It then checks the wait, the
 * host and whether the shop is open, and sends a bare command word to Listing and anything after
 * it to Quote. Listing and Quote each fetch the pawnable items afresh. Quote leaves its deal in
 * Pawnshop.Pending for Confirm, which sells at once on the host; on a client it marks the wait and
 * sends the ids to the host, whose answer ResultNode shows. Node makes each screen replace the
 * last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace OrbitalPawnshop
{
    /// <summary>The pawnshop's screens on the ship's terminal.</summary>
    internal static class TerminalUI
    {
        /// <summary>
        /// Answers the pawnshop's command word, and confirm or deny while a deal is shown. Anything
        /// else returns null, so the game's own parser answers it.
        /// </summary>
        public static TerminalNode Handle(string typed)
        {
            // Commas split like spaces, so 'pawn 1,3' picks what 'pawn 1 3' does; a blank line has
            // no words and goes to the game.
            string[] words = typed.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            string first = PawnConfig.Normalize(words[0]);

            // Deny comes before the checks below, so a shown deal can be dropped even while a
            // result is awaited.
            if (Pawnshop.Pending != null && first == "deny")
            {
                Pawnshop.Pending = null;
                return Node("Deal's off. The pawnbroker shrugs and closes the hatch.");
            }
            bool confirm = Pawnshop.Pending != null && first == "confirm";
            if (!confirm && first != Plugin.Cfg.CommandWord) return null;

            // A refusal here returns before Pending is cleared, so a confirm refused while waiting
            // keeps its deal.
            if (Pawnshop.IsAwaitingResult()) return Node("The pawnbroker is still answering your last offer. Give it a moment.");
            if (!Pawnshop.HostHasMod) return Node("No pawnbroker answers: the host of this ship doesn't run the Orbital Pawnshop.");
            if (!Pawnshop.IsOpenForBusiness(out string reason)) return Node(reason);

            if (confirm) return Confirm();
            // A new listing or quote replaces a deal that was shown.
            Pawnshop.Pending = null;
            return words.Length == 1 ? Listing() : Quote(words.Skip(1).ToArray());
        }

        private static TerminalNode Listing()
        {
            List<GrabbableObject> items = Pawnshop.GetPawnableItems();
            int percent = Pawnshop.Settings.PayoutPercent;
            string cmd = Plugin.Cfg.CommandWord;
            var sb = new StringBuilder($"ORBITAL PAWNSHOP: the broker pays {percent}% of scrap value.\n\n");
            if (items.Count == 0) return Node(sb.Append("There's no scrap on the ship's floor to pawn.").ToString());

            for (int i = 0; i < items.Count; i++)
            {
                sb.Append($"{i + 1}. {Pawnshop.ItemName(items[i])}: value ${items[i].scrapValue}, pays ${Pawnshop.PayoutFor(items[i].scrapValue, percent)}\n");
            }
            // The total pays on the summed value, not on the sum of the line payouts: two items of
            // 3 at 50% show 1 each but 3 in total.
            int total = items.Sum(g => g.scrapValue);
            sb.Append($"\nTotal: {items.Count} item(s) worth ${total}, pays ${Pawnshop.PayoutFor(total, percent)}.\n");
            sb.Append($"Type '{cmd} <numbers>' (e.g. '{cmd} 1 3') or '{cmd} all' to get a price.");
            return Node(sb.ToString());
        }

        private static TerminalNode Quote(string[] picks)
        {
            List<GrabbableObject> items = Pawnshop.GetPawnableItems();
            List<GrabbableObject> chosen;
            if (picks.Length == 1 && PawnConfig.Normalize(picks[0]) == "all")
            {
                chosen = items;
            }
            else
            {
                var numbers = new List<int>();
                foreach (string p in picks)
                {
                    if (!int.TryParse(p, out int n) || n < 1 || n > items.Count)
                    {
                        return Node($"There's no item {p} on the list (1 to {items.Count}). Type '{Plugin.Cfg.CommandWord}' to see it.");
                    }
                    // Repeats are dropped and typed order is kept, so 'pawn 3 1 3' quotes items 3
                    // and 1 once each.
                    if (!numbers.Contains(n)) numbers.Add(n);
                }
                chosen = numbers.Select(n => items[n - 1]).ToList();
            }
            // Only 'all' on an empty floor gets here, because with no items every number fails the
            // range check.
            if (chosen.Count == 0) return Node("There's no scrap on the ship's floor to pawn.");

            PendingDeal deal = Pawnshop.MakeDeal(chosen);
            Pawnshop.Pending = deal;
            return Node($"The pawnbroker offers ${deal.Payout} for {deal.Ids.Length} item(s) worth ${deal.Value}.\n\nPlease CONFIRM or DENY.");
        }

        private static TerminalNode Confirm()
        {
            // Pending is cleared before selling or sending, so a second confirm can't send the
            // same ids again.
            ulong[] ids = Pawnshop.Pending.Ids;
            Pawnshop.Pending = null;
            if (Pawnshop.IsServer) return ResultNode(Pawnshop.ServerSell(ids, NetworkManager.ServerClientId));

            Pawnshop.MarkAwaiting();
            Net.SendRequest(ids);
            return Node("Your offer went to the host's pawnbroker. The answer will show here.");
        }

        public static TerminalNode ResultNode(SaleResult result)
        {
            if (!result.Ok) return Node(result.Error);
            return Node($"Pawned {result.Items} item(s) worth ${result.Value} for ${result.Payout}.\n" +
                        $"The ship now has ${result.NewCredits} credits.\n" +
                        (result.CountedTowardsQuota ? "The payout counted towards the quota." : "The payout doesn't count towards the quota."));
        }

        /// <summary>Lists the pawnshop on the 'other' page, once, however often the terminal starts.</summary>
        public static void AddToOtherCommands(Terminal terminal)
        {
            string line = $">{Plugin.Cfg.CommandWord.ToUpperInvariant()}\nSell scrap from the ship's floor to the orbital pawnbroker for credits.\n\n";
            foreach (TerminalKeyword k in terminal.terminalNodes.allKeywords)
            {
                // The line is added only to an 'other' page that doesn't hold it yet, so starting
                // the terminal again leaves one copy.
                if (k.word == "other" && k.specialKeywordResult != null && !k.specialKeywordResult.displayText.Contains(line))
                {
                    k.specialKeywordResult.displayText += line;
                }
            }
        }

        private static TerminalNode Node(string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = "\n\n" + text + "\n\n";
            node.clearPreviousText = true;
            return node;
        }
    }
}
