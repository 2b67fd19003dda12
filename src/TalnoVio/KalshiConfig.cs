namespace TalnoVio;

/// <summary>Kalshi account access and the auto-bet rules with their caps (appsettings.json "Kalshi").</summary>
public sealed class KalshiConfig
{
    /// <summary>The API key id from kalshi.com → Account → API keys (env KALSHI_KEY_ID wins).</summary>
    public string KeyId { get; set; } = "";
    /// <summary>Path of the RSA private key file Kalshi gave with the key (env KALSHI_PRIVATE_KEY_PATH wins).</summary>
    public string PrivateKeyPath { get; set; } = "";
    /// <summary>Off: Kalshi's demo exchange with practice money. On: real money.</summary>
    public bool Live { get; set; }
    /// <summary>Largest single bet the auto-bettor places.</summary>
    public decimal MaxBetUsd { get; set; } = 25;
    /// <summary>Most the auto-bettor spends in one (UTC) day.</summary>
    public decimal MaxDailyUsd { get; set; } = 100;
    public List<BetRule> Rules { get; set; } = new();
}
