namespace OrbitalPawnshop
{
    /// <summary>The gameplay rules the host decides for everyone; Net sends them to the clients.</summary>
    internal sealed class HostSettings
    {
        public int PayoutPercent;
        public bool CountsTowardsQuota;
        public bool OnlyInOrbit;
        public bool AnnounceInChat;
        public string Blacklist;
    }

    /// <summary>How a sale went, as the host reports it. Fields, so Net.OnResult can read into them.</summary>
    internal struct SaleResult
    {
        public bool Ok;
        public int Items;
        public int Value;
        public int Payout;
        public int NewCredits;
        public bool CountedTowardsQuota;
        public string Error;
    }
}
