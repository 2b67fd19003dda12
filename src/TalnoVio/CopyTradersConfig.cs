using System.Collections.Generic;

namespace TalnoVio
{
    /// <summary>
    /// One leader to mirror.
    /// </summary>
    public sealed class FollowedTrader
    {
        /// <summary>Display name of the leader.</summary>
        public string Name { get; set; } = "";
        /// <summary>Wallet address - optional.</summary>
        public string Address { get; set; } = "";
        /// <summary>False = fully skipped.</summary>
        public bool Copy { get; set; }
        /// <summary>False = copied silently.</summary>
        public bool Alerts { get; set; } = true;
    }

    /// <summary>
    /// Tool-wide settings for mirroring leaders, including the list and the sizing and timing rules
    /// shared by all of them.
    /// </summary>
    public sealed class CopyTradersConfig
    {
        /// <summary>
        /// Defaults to true, so a config without this field still runs.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>The leaders to mirror.</summary>
        public List<FollowedTrader> Traders { get; set; } = new();
        /// <summary>
        /// Defaults to 2.0. A double, unlike the decimal money fields.
        /// </summary>
        public double Weight { get; set; } = 2.0;
        /// <summary>
        /// Defaults to 1000 USD, as a decimal to avoid rounding.
        /// </summary>
        public decimal MinTradeUsd { get; set; } = 1000m;
        /// <summary>
        /// Defaults to one scan every 60 seconds.
        /// </summary>
        public int ScanEverySeconds { get; set; } = 60;
    }
}
