/*
 * Drives the plug-in end to end through GameSession, which starts a host, or a host with a joined
 * client, places scrap, types terminal lines and ticks the network. Each test captures standard
 * output, where the stub classes print chat, tips and screens. Dispose puts the config keys back
 * to Defaults because the plug-in stays loaded for the whole process. Messages move only when a
 * test calls Tick, and a reply sent during a tick waits for the next one, so client tests tick
 * once to reach the host and again to hear back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using OrbitalPawnshop;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

// Unity's and Netcode's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PawnshopTests : IDisposable
{
    /// <summary>
    /// Dispose writes these back through SetConfig because the plug-in and its config stay loaded
    /// for the whole process; each key is Section.Key.
    /// </summary>
    private static readonly (string key, string value)[] Defaults =
    {
        ("Pawnshop.PayoutPercent", "50"), ("Pawnshop.CountsTowardsQuota", "false"), ("Pawnshop.OnlyInOrbit", "true"),
        ("Pawnshop.AnnounceInChat", "true"), ("Pawnshop.Blacklist", ""), ("Terminal.Command", "pawn"),
    };

    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private GameSession s;

    public PawnshopTests() => Console.SetOut(output);

    private GameSession Start(bool client = false, bool hostHasPlugins = true)
    {
        return s = client ? GameSession.Join(typeof(Plugin).Assembly, hostHasPlugins) : GameSession.StartHost(typeof(Plugin).Assembly);
    }

    private string Type(string line) => s.Type(line).displayText;

    public void Dispose()
    {
        Console.SetOut(console);
        if (s == null) return;
        // The plug-in loads once per process, so its config goes back to the defaults.
        foreach (var (key, value) in Defaults) s.SetConfig(key, value);
        s.Dispose();
    }

    // ---------------- one test a job ----------------

    [Fact]
    public void PluginLoadsWithDefaultConfigAndPatches()
    {
        Start();
        // A config file that doesn't exist leaves every entry at its default, which the tuple
        // checks.
        HostSettings local = new PawnConfig(new ConfigFile("missing.cfg")).Local;
        Assert.Equal((50, false, true, true, ""), (local.PayoutPercent, local.CountsTowardsQuota, local.OnlyInOrbit, local.AnnounceInChat, local.Blacklist));
        Assert.Equal("pawn", Plugin.Cfg.CommandWord);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Terminal) && m.Name == "ParsePlayerSentence");
    }

    [Fact]
    public void OtherPageListsThePawnshopOnce()
    {
        Start();
        s.Terminal.Start();
        string page = Type("other");
        Assert.Contains(">PAWN\nSell scrap", page);
        // Equal first and last positions mean '>PAWN' appears exactly once.
        Assert.Equal(page.IndexOf(">PAWN"), page.LastIndexOf(">PAWN"));
    }

    [Fact]
    public void HostListsScrapOnTheShipFloor()
    {
        Start();
        Assert.Contains("no scrap on the ship's floor", Type("pawn"));
        s.Place<GrabbableObject>(157, "Golden cup");
        s.Place<GrabbableObject>(40, "Airhorn");
        s.Place<GrabbableObject>(90, "Brass bell", onShip: false);
        string screen = Type("pawn");
        // Payouts are floored: 157 at 50% is 78.5, shown as $78, and the total of 197 pays 98.
        Assert.Contains("1. Airhorn: value $40, pays $20\n2. Golden cup: value $157, pays $78\n", screen);
        Assert.DoesNotContain("Brass bell", screen);
        Assert.Contains("2 item(s) worth $197, pays $98", screen);
    }

    [Fact]
    public void QuoteThenConfirmOnTheHostSellsTheItem()
    {
        Start();
        s.Place<GrabbableObject>(157, "Golden cup");
        s.Place<GrabbableObject>(40, "Airhorn");
        Assert.Contains("offers $78 for 1 item(s) worth $157", Type("pawn 2"));
        // The terminal starts at 60 credits here, so selling for 78 leaves 138.
        Assert.Contains("Pawned 1 item(s) worth $157 for $78.\nThe ship now has $138 credits.", Type("confirm"));
        Assert.Equal(138, s.Terminal.groupCredits);
        Assert.Equal(new[] { "Airhorn" }, Pawnshop.GetPawnableItems().Select(Pawnshop.ItemName));
        Assert.Contains("[chat] <color=#E8A33D>[Pawnshop]</color> Host pawned Golden cup for $78", output.ToString());
    }

    [Fact]
    public void DenyWalkingAwayAndAWrongNumberLeaveNoDeal()
    {
        Start();
        s.Place<GrabbableObject>(100, "Bottles");
        Type("pawn all");
        Assert.Contains("Deal's off", Type("deny"));
        // With no deal pending, confirm gets null from Handle and the game's parser answers it.
        Assert.Contains("no action supplied", Type("confirm"));
        Type("pawn all");
        s.WalkAway();
        Assert.Contains("no action supplied", Type("confirm"));
        // One number out of range rejects the whole line, and no deal is left behind.
        Assert.Contains("no item 2 on the list (1 to 1)", Type("pawn 1 2"));
        Assert.Null(Pawnshop.Pending);
        Assert.Equal(60, s.Terminal.groupCredits);
    }

    [Fact]
    public void ConfirmOnAClientIsCarriedOutByTheHost()
    {
        Start(client: true);
        s.SetConfig("Pawnshop.CountsTowardsQuota", "true");
        s.Place<GrabbableObject>(100, "Bottles");
        s.Tick();
        Type("pawn 1");
        Assert.Contains("went to the host", Type("confirm"));
        // Nothing changes until a Tick carries the request to the host, which sells for 50: 60 +
        // 50 = 110.
        Assert.Equal(60, s.Terminal.groupCredits);
        s.Tick();
        Assert.Equal(110, s.Terminal.groupCredits);
        Assert.Contains("Client pawned Bottles for $50", output.ToString());
        s.TimeOfDay.quotaFulfilled = 0; // the client's own copy, which only the host's Quota message sets
        // The host's replies were sent during the last Tick, so they arrive only on this one.
        s.Tick();
        Assert.Contains("The ship now has $110 credits.\nThe payout counted towards the quota.", s.Terminal.currentNode.displayText);
        Assert.Equal(50, s.TimeOfDay.quotaFulfilled);
    }

    [Fact]
    public void AResultAfterWalkingAwayComesAsATip()
    {
        Start(client: true);
        s.Place<GrabbableObject>(100, "Bottles");
        Type("pawn 1");
        Type("confirm");
        s.WalkAway();
        // One Tick takes the request to the host and the next brings the answer; the player has
        // left the terminal, so it shows as a tip.
        s.Tick();
        s.Tick();
        Assert.Contains("[tip] Orbital Pawnshop: Pawned 1 item(s) for $50.", output.ToString());
        Assert.False(Pawnshop.IsAwaitingResult());
    }

    [Fact]
    public void AHostSettingChangedWhileRunningReachesTheClient()
    {
        Start(client: true);
        s.Place<GrabbableObject>(100, "Bottles");
        s.SetConfig("Pawnshop.PayoutPercent", "80");
        // The client still quotes 50% until a Tick brings the host's new setting; then 100 at 80%
        // pays 80.
        Assert.Contains("pays 50%", Type("pawn"));
        s.Tick();
        Assert.Contains("1. Bottles: value $100, pays $80", Type("pawn"));
    }

    [Fact]
    public void AClientWhoseHostHasNoPawnshopIsTurnedAway()
    {
        Start(client: true, hostHasPlugins: false);
        Assert.Contains("host of this ship doesn't run the Orbital Pawnshop", Type("pawn"));
    }

    // ---------------- the rules the jobs rest on ----------------

    [Fact]
    public void WhatIsNotPawnable()
    {
        Start();
        s.Place<GrabbableObject>(10, "Held").isHeld = true;
        s.Place<GrabbableObject>(10, "Pocketed").isPocketed = true;
        s.Place<GrabbableObject>(10, "Key").itemProperties.isScrap = false;
        s.Place<RagdollGrabbableObject>(10, "Body");
        s.Place<GrabbableObject>(10, "Outside", onShip: false);
        s.Place<GrabbableObject>(10, "Golden Cup");
        s.Place<GrabbableObject>(10, "Bottles");
        // Blacklist names match after normalising, so 'golden-cup' removes 'Golden Cup', and the
        // empty entries between commas remove nothing.
        s.SetConfig("Pawnshop.Blacklist", "golden-cup, ,");
        Assert.Equal(new[] { "Bottles" }, Pawnshop.GetPawnableItems().Select(Pawnshop.ItemName));
    }

    [Fact]
    public void PayoutIsFlooredOnTheTotalWithoutOverflow()
    {
        Assert.Equal(78, Pawnshop.PayoutFor(157, 50));
        // int.MaxValue at 100% stays int.MaxValue, so the product doesn't wrap, and a negative
        // value pays 0.
        Assert.Equal(int.MaxValue, Pawnshop.PayoutFor(int.MaxValue, 100));
        Assert.Equal(0, Pawnshop.PayoutFor(-5, 50));
    }

    [Fact]
    public void ServerSellCapsCreditsAndSkipsRepeatedAndVanishedIds()
    {
        Start();
        ulong id = s.Place<GrabbableObject>(100, "Bottles").NetworkObjectId;
        s.Terminal.groupCredits = int.MaxValue - 10;
        SaleResult r = Pawnshop.ServerSell(new[] { id, id, 999UL }, NetworkManager.ServerClientId);
        // The repeated id sells once and 999 matches nothing, so one item pays 50, and the credits
        // stop at int.MaxValue instead of wrapping past it.
        Assert.Equal((true, 1, 50, int.MaxValue), (r.Ok, r.Items, r.Payout, s.Terminal.groupCredits));
        // The first sale removed the item, so selling its id again fails.
        r = Pawnshop.ServerSell(new[] { id }, NetworkManager.ServerClientId);
        Assert.False(r.Ok);
        Assert.Contains("aren't on the ship's floor anymore", r.Error);
    }

    [Fact]
    public void ARequestWithABadCountGetsAnErrorReply()
    {
        Start(client: true);
        Pawnshop.MarkAwaiting();
        var w = new FastBufferWriter(8, Allocator.Temp);
        // A count of -1 can't be read as an offer; the host's error reply reaches the client as a
        // warning tip and ends its wait.
        w.WriteValueSafe(-1);
        s.Client.CustomMessagingManager.SendNamedMessage("OrbitalPawnshop.Request", NetworkManager.ServerClientId, w);
        s.Tick();
        s.Tick();
        Assert.Contains("[warning] Orbital Pawnshop: The pawnbroker couldn't read your offer.", output.ToString());
        Assert.False(Pawnshop.IsAwaitingResult());
    }

    [Fact]
    public void OnlyInOrbitRefusesALandedShip()
    {
        Start();
        ulong id = s.Place<GrabbableObject>(100, "Bottles").NetworkObjectId;
        s.Round.inShipPhase = false;
        Assert.Contains("only deals with ships in orbit", Type("pawn"));
        Assert.Contains("only deals with ships in orbit", Pawnshop.ServerSell(new[] { id }, NetworkManager.ServerClientId).Error);
        s.SetConfig("Pawnshop.OnlyInOrbit", "false");
        Assert.Contains("1. Bottles", Type("pawn"));
    }

    [Fact]
    public void CommandWordIsNormalisedAndFallsBackToPawn()
    {
        Start();
        // 'Sell!' normalises to 'sell', so 'SELL' opens the shop and 'pawn' no longer does; '!!'
        // normalises to nothing, so the word falls back to 'pawn'.
        s.SetConfig("Terminal.Command", "Sell!");
        Assert.Contains("ORBITAL PAWNSHOP", Type("SELL"));
        Assert.Contains("no action supplied", Type("pawn"));
        s.SetConfig("Terminal.Command", "!!");
        Assert.Contains("ORBITAL PAWNSHOP", Type("pawn"));
    }

    [Fact]
    public void TheWaitForAResultEndsAfterTenSeconds()
    {
        Start(client: true);
        Pawnshop.MarkAwaiting();
        Assert.Contains("still answering your last offer", Type("pawn"));
        // Moves the clock past the ten-second wait instead of sleeping.
        UnityEngine.Time.skipped += 10.5f;
        Assert.Contains("ORBITAL PAWNSHOP", Type("pawn"));
    }
}
