/*
 * Registers named-message handlers for whichever role this machine holds and runs the pawnshop
 * protocol over them. A client sends Hello and the host answers with its settings. The client then
 * sends the item ids it wants to sell, and the host returns a sale result. When sales count
 * towards quota, the host also sends the new quota to the other clients. Register needs a
 * listening NetworkManager, resets Pawnshop's session state and records the role, so that
 * Unregister removes the same handlers it added.
 */
using System;
using Unity.Collections;
using Unity.Netcode;

namespace OrbitalPawnshop
{
    /// <summary>
    /// Named messages between the host and the clients:
    ///
    /// <list type="bullet">
    /// <item><description><c>Hello</c> — a client announcing that it runs the mod.</description></item>
    /// <item><description><c>Settings</c> — the host telling everyone its rules (payout %, quota counting, orbit-only, blacklist).</description></item>
    /// <item><description><c>Request</c> — a client asking the host to buy specific items.</description></item>
    /// <item><description><c>Result</c> — the host reporting how a sale went, for chat and the terminal screen.</description></item>
    /// <item><description><c>Quota</c> — the host sending the new fulfilled quota after a sale that counts towards it.</description></item>
    /// </list>
    /// </summary>
    internal static class Net
    {
        private const string Prefix = "OrbitalPawnshop.";
        private const string MsgHello = Prefix + "Hello";
        private const string MsgSettings = Prefix + "Settings";
        private const string MsgRequest = Prefix + "Request";
        private const string MsgResult = Prefix + "Result";
        private const string MsgQuota = Prefix + "Quota";

        /// <summary>
        /// OnRequest checks this bound before allocating the id array; a count outside 0 to 1024 is
        /// treated as an unreadable offer.
        /// </summary>
        private const int MaxItemsPerRequest = 1024; // sanity bound on packets from other players

        private static bool registered;
        /// <summary>
        /// Records the role at registration so Unregister removes the matching handler set rather
        /// than asking the manager again.
        /// </summary>
        private static bool registeredAsServer;

        private static NetworkManager NM => NetworkManager.Singleton;

        // ------------------------------------------------------------------ lifecycle

        public static void Register()
        {
            // Tears down the previous registration first, so handlers from an earlier session are
            // not registered twice.
            if (registered) Unregister(); // e.g. restarting a host session without leaving the process
            // Without a listening manager there is nothing to register on; registered stays false,
            // so a later call can try again.
            if (NM == null || !NM.IsListening || NM.CustomMessagingManager == null) return;

            var cmm = NM.CustomMessagingManager;
            // Drops any leftover pending deal, host settings or awaiting flag from a previous
            // session.
            Pawnshop.ResetSession();

            if (NM.IsServer)
            {
                cmm.RegisterNamedMessageHandler(MsgHello, OnHello);
                cmm.RegisterNamedMessageHandler(MsgRequest, OnRequest);
                registeredAsServer = true;

                // Reaches clients already connected; clients that join later get the settings when
                // their Hello arrives.
                BroadcastSettings();
            }
            else
            {
                cmm.RegisterNamedMessageHandler(MsgSettings, OnSettings);
                cmm.RegisterNamedMessageHandler(MsgResult, OnResult);
                cmm.RegisterNamedMessageHandler(MsgQuota, OnQuota);
                registeredAsServer = false;

                SendHello();
            }

            // Set only once the handlers are in place, so Unregister never runs against handlers
            // that were never added.
            registered = true;
        }

        public static void Unregister()
        {
            if (!registered) return;
            // Cleared before the unregister calls, so a throw below does not cause the teardown to
            // be retried.
            registered = false;
            Pawnshop.ResetSession();

            var cmm = NM != null ? NM.CustomMessagingManager : null;
            if (cmm == null) return;
            try
            {
                if (registeredAsServer)
                {
                    cmm.UnregisterNamedMessageHandler(MsgHello);
                    cmm.UnregisterNamedMessageHandler(MsgRequest);
                }
                else
                {
                    cmm.UnregisterNamedMessageHandler(MsgSettings);
                    cmm.UnregisterNamedMessageHandler(MsgResult);
                    cmm.UnregisterNamedMessageHandler(MsgQuota);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"Unregister: {ex.Message}");
            }
        }

        private delegate void Writer(ref FastBufferWriter w);

        private static void Send(string name, ulong target, int size, Writer write)
        {
            if (NM == null || NM.CustomMessagingManager == null) return;
            // The size is the starting capacity; the writer may grow to 65536 bytes. Writing past
            // that throws, which is logged below, and the message is not sent. A full request of
            // 1024 ids needs 16 + 8192 bytes and fits.
            var w = new FastBufferWriter(size, Allocator.Temp, 65536);
            try
            {
                write(ref w);
                // Fragmented delivery lets a message larger than one transport packet arrive whole
                // and in order.
                NM.CustomMessagingManager.SendNamedMessage(name, target, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to send {name}: {ex}");
            }
            finally
            {
                // Runs on every path, so the temporary native buffer is released even when writing
                // or sending fails.
                w.Dispose();
            }
        }

        private static void SendToOtherClients(string name, int size, Writer write)
        {
            if (NM == null || !NM.IsServer) return;
            foreach (ulong id in NM.ConnectedClientsIds)
            {
                // Skips the host's own client; the host reads its rules directly from its config.
                if (id != NetworkManager.ServerClientId) Send(name, id, size, write);
            }
        }

        // ------------------------------------------------------------------ Hello (client -> host)

        public static void SendHello()
        {
            if (NM == null || NM.IsServer) return;
            // Only the arrival of Hello matters to the host: OnHello ignores the payload and
            // replies with settings.
            Send(MsgHello, NetworkManager.ServerClientId, 8, (ref FastBufferWriter w) => w.WriteValueSafe(Plugin.PacketVersion));
        }

        // ------------------------------------------------------------------ Settings (host -> clients)

        private static void WriteSettings(ref FastBufferWriter w)
        {
            HostSettings s = Plugin.Cfg.Local;
            w.WriteValueSafe(s.PayoutPercent);
            w.WriteValueSafe(s.CountsTowardsQuota);
            w.WriteValueSafe(s.OnlyInOrbit);
            w.WriteValueSafe(s.AnnounceInChat);
            // A null blacklist goes out as an empty string, so the reader can always read a string
            // in that slot.
            w.WriteValueSafe(s.Blacklist ?? "");
        }

        public static void BroadcastSettings()
        {
            if (!registered || NM == null || !NM.IsServer) return;
            SendToOtherClients(MsgSettings, 512, WriteSettings);
        }

        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            if (NM == null || !NM.IsServer) return;
            // Sent only to the client that said Hello, so a late joiner gets the rules without a
            // full broadcast.
            Send(MsgSettings, sender, 512, WriteSettings);
        }

        private static void OnSettings(ulong sender, FastBufferReader reader)
        {
            try
            {
                // These reads must match WriteSettings field for field and in the same order, or
                // every later value is misread.
                reader.ReadValueSafe(out int pct);
                reader.ReadValueSafe(out bool quota);
                reader.ReadValueSafe(out bool orbit);
                reader.ReadValueSafe(out bool announce);
                reader.ReadValueSafe(out string blacklist);

                Pawnshop.Remote = new HostSettings
                {
                    PayoutPercent = pct,
                    CountsTowardsQuota = quota,
                    OnlyInOrbit = orbit,
                    AnnounceInChat = announce,
                    Blacklist = blacklist ?? "",
                };
                // On a client this is the only place HostHasMod becomes true, which marks the host
                // as running the mod.
                Pawnshop.HasRemoteSettings = true;
                Plugin.Log.LogInfo($"Host pawnshop rules: {pct}% payout, quota {(quota ? "counted" : "not counted")}, orbit only: {orbit}.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Bad settings message from host: {ex}");
            }
        }

        // ------------------------------------------------------------------ Request (client -> host)

        public static void SendRequest(ulong[] ids)
        {
            // Sizes the buffer as the count plus 8 bytes per id, with spare room; for example, 3
            // ids start at 16 + 24 = 40 bytes.
            Send(MsgRequest, NetworkManager.ServerClientId, 16 + ids.Length * 8, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(ids.Length);
                foreach (ulong id in ids) w.WriteValueSafe(id);
            });
        }

        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            if (NM == null || !NM.IsServer) return;

            SaleResult result;
            try
            {
                reader.ReadValueSafe(out int n);
                // The count is checked before the allocation, so a bogus length cannot request a
                // huge array.
                if (n < 0 || n > MaxItemsPerRequest) throw new InvalidOperationException($"bad item count {n}");
                ulong[] ids = new ulong[n];
                for (int i = 0; i < n; i++) reader.ReadValueSafe(out ids[i]);
                result = Pawnshop.ServerSell(ids, sender);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Bad pawn request from client {sender}: {ex}");
                // A failed read still produces a result, so the requesting client gets a reply and
                // stops waiting.
                result = new SaleResult { Error = "The pawnbroker couldn't read your offer." };
            }

            // Each request gets exactly one Result reply, whether the sale succeeded or failed.
            Send(MsgResult, sender, 512, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(result.Ok);
                w.WriteValueSafe(result.Items);
                w.WriteValueSafe(result.Value);
                w.WriteValueSafe(result.Payout);
                w.WriteValueSafe(result.NewCredits);
                w.WriteValueSafe(result.CountedTowardsQuota);
                w.WriteValueSafe(result.Error ?? "");
            });
        }

        private static void OnResult(ulong sender, FastBufferReader reader)
        {
            try
            {
                var r = new SaleResult();
                reader.ReadValueSafe(out r.Ok);
                reader.ReadValueSafe(out r.Items);
                reader.ReadValueSafe(out r.Value);
                reader.ReadValueSafe(out r.Payout);
                reader.ReadValueSafe(out r.NewCredits);
                reader.ReadValueSafe(out r.CountedTowardsQuota);
                reader.ReadValueSafe(out string err);
                // Maps the empty string back to null, reversing the "?? """ used when the result
                // was written.
                r.Error = string.IsNullOrEmpty(err) ? null : err;
                Pawnshop.OnResult(r);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Bad result message from host: {ex}");
                // Frees terminal input at once instead of waiting for the ten-second timeout in
                // IsAwaitingResult.
                Pawnshop.AwaitingResult = false;
            }
        }

        // ------------------------------------------------------------------ Quota (host -> clients)

        public static void BroadcastQuota(int quotaFulfilled)
        {
            // ServerSell has already updated the host's own TimeOfDay, so only the other clients
            // need the value.
            SendToOtherClients(MsgQuota, 8, (ref FastBufferWriter w) => w.WriteValueSafe(quotaFulfilled));
        }

        private static void OnQuota(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out int value);
                // The value is read before this check; without a TimeOfDay instance the update is
                // dropped.
                if (TimeOfDay.Instance == null) return;
                TimeOfDay.Instance.quotaFulfilled = value;
                // Called after the assignment so the game updates its quota display from the new
                // fulfilled value.
                TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Bad quota message from host: {ex}");
            }
        }
    }
}
