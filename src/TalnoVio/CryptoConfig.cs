using System.Collections.Generic;
using System.Linq;

namespace TalnoVio;

/// <summary>
/// Crypto-whale sentiment source: watches publicly-known crypto wallets (Ethereum + Bitcoin)
/// for large transfers into EXCHANGES — the classic "whale prepared to sell" tell. Inflow ->
/// bearish on the asset, outflow -> bullish.
/// </summary>
public sealed class CryptoConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>Etherscan v2 API key.</summary>
    public string EtherscanApiKey { get; set; } = "";
    /// <summary>
    /// Seeded from KnownWhales with fresh WhaleWallet instances, so editing an entry here never
    /// alters the static KnownWhales array.
    /// </summary>
    public List<WhaleWallet> WhaleWallets { get; set; } =
        KnownWhales.Select(k => new WhaleWallet { Label = k.Label, Address = k.Address }).ToList();
    /// <summary>
    /// Starts empty; Bitcoin wallets are never seeded automatically, unlike the Ethereum list.
    /// </summary>
    public List<WhaleWallet> BtcWallets { get; set; } = new();   // BTC wallets — add any address you've tagged
    /// <summary>Only transfers worth at least this many USD count (filters dust and token spam).</summary>
    public decimal MinUsd { get; set; } = 50_000m;
    /// <summary>
    /// Window of past transfers examined on each scan, in hours.
    /// </summary>
    public int LookbackHours { get; set; } = 6;
    /// <summary>
    /// Multiplier applied to this source's sentiment relative to other sources.
    /// </summary>
    public double Weight { get; set; } = 1.0;
    /// <summary>
    /// Two minutes between wallet scans by default.
    /// </summary>
    public int ScanEverySeconds { get; set; } = 120;
    /// <summary>Whale token -> tradable symbol. Unknown tokens are skipped.</summary>
    public Dictionary<string, string> SymbolMap { get; set; } = new()
    {
        ["WETH"] = "ETH/USD", ["ETH"] = "ETH/USD", ["WBTC"] = "BTC/USD", ["cbBTC"] = "BTC/USD",
        ["LINK"] = "LINK/USD", ["UNI"] = "UNI/USD", ["AAVE"] = "AAVE/USD", ["SHIB"] = "SHIB/USD",
        ["PEPE"] = "PEPE/USD", ["CRV"] = "CRV/USD", ["MKR"] = "MKR/USD", ["GRT"] = "GRT/USD",
        ["SUSHI"] = "SUSHI/USD", ["BAT"] = "BAT/USD", ["YFI"] = "YFI/USD",
    };
    /// <summary>Public, attributed Ethereum wallets (all verifiable on Etherscan; labels are *attributed*, not self-proven).</summary>
    public static readonly WhaleWallet[] KnownWhales =
    {
        new() { Label = "vitalik.eth (Vitalik Buterin)",        Address = "0xd8dA6BF26964aF9D7eEd9e03E53415D37aA96045" },
        new() { Label = "Donald Trump (attributed by Arkham)",  Address = "0x94845333028B1204Fbe14E1278Fd4Adde46B22ce" },
        new() { Label = "Justin Sun (Etherscan label)",         Address = "0x3DdfA8eC3052539b6C9549F12cEA2C295cfF5296" },
        new() { Label = "Ethereum Foundation (announced treasury multisig)", Address = "0x9fC3dc011b461664c835F2527fffb1169b3C213e" },
    };
    /// <summary>
    /// Set once the known Ethereum wallets have been added, so a wallet the user removes is not
    /// added back on the next start.
    /// </summary>
    public bool KnownWhalesAdded { get; set; }   // one-time auto-add marker
    /// <summary>
    /// Same one-time marker for Bitcoin wallets, which stay opt-in.
    /// </summary>
    public bool KnownBtcAdded { get; set; }      // one-time auto-add marker (BTC wallets are opt-in)
}
