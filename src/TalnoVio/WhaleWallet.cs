namespace TalnoVio;

/// <summary>A tracked wallet: a label, its address, and whether the bot copies its buys.</summary>
public sealed class WhaleWallet
{
    public string Label { get; set; } = "";
    public string Address { get; set; } = "";
    public bool Copy { get; set; }
}
