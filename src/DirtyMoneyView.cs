/*
 * Keeps a desktop view's static display data and one formatting helper. Two brushes are parsed
 * from hex colour strings. The market table pairs each ticker symbol with a readable label and a
 * one-sentence note on why that price is worth watching. The stats table holds rows that each
 * carry a figure, a description, a source name and a source address. Every table is static
 * readonly, so it is built once and shared by all instances of the control.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class DirtyMoneyView : UserControl
{
    // Theme colours.
    private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#22C55E"));
    /// <summary>
    /// Like Green, this brush is parsed once when the type is first initialized and then reused by
    /// every instance. A malformed hex string would make Color.Parse throw at that point and stop
    /// the type from loading.
    /// </summary>
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#F85149"));

    /// <summary>Black-market price prints shown in the Economy tab (Yahoo Finance tickers).</summary>
    private static readonly (string Ticker, string Label, string Note)[] DarkMarkets =
    [
        ("GC=F",     "Gold",
            "The classic way to move and hide wealth outside banks; sanctioned states and smugglers buy it."),
        ("BZ=F",     "Brent crude",
            "Sanctioned oil (Russia, Iran, Venezuela) moves through 'shadow fleets'; enforcement news hits this price."),
        ("RUB=X",    "US dollar / Russian ruble",
            "Sanctions and capital flight show up here first."),
        ("MXN=X",    "US dollar / Mexican peso",
            "Cartel cash and remittance crackdowns move the peso."),
        ("CNY=X",    "US dollar / Chinese yuan",
            "Underground banking and trade mis-invoicing run through yuan."),
        ("XMR-USD",  "Monero",
            "Privacy coin used where Bitcoin is too traceable - delisted by many exchanges."),
        ("USDT-USD", "Tether (USDT)",
            "The most-used stablecoin in illicit crypto flows (watch for any de-peg)."),
        ("BTC-USD",  "Bitcoin",
            "Still the most-tracked coin; seizures and big moves from flagged wallets make headlines."),
        ("SI=F",     "Silver",
            "Secondary store of value in smuggling and sanctions evasion."),
    ];

    /// <summary>"How big is this market" figures - quick facts with the source behind each one.</summary>
    private static readonly DarkStatRow[] DarkStats =
    [
        new("2–5% of world GDP", "Money laundered globally every year (about $800B–$2T)", "UNODC estimate", "https://www.unodc.org/unodc/en/money-laundering/overview.html"),
        new("$236B / yr", "Illegal profits from forced labour and human trafficking", "ILO, 2024 report", "https://www.ilo.org/publications/major-publications/profits-and-poverty-economics-forced-labour"),
        new("$467B", "Global trade in counterfeit & pirated goods (2.3% of world imports, 2021 data)", "OECD / EUIPO, 2025 report", "https://www.google.com/search?q=OECD+EUIPO+Mapping+Global+Trade+in+Fakes+2025"),
        new("$40.9B+", "Crypto received by illicit addresses in 2024 (lower-bound estimate)", "Chainalysis 2025 Crypto Crime Report", "https://www.chainalysis.com/blog/2025-crypto-crime-report-introduction/"),
        new("$2.2B", "Crypto stolen in hacks during 2024", "Chainalysis", "https://www.chainalysis.com/blog/crypto-hacking-stolen-funds-2025/"),
        new("$814M", "Ransomware payments in 2024 (down ~35% from 2023)", "Chainalysis", "https://www.google.com/search?q=Chainalysis+ransomware+payments+2024+813+million"),
        new("292 million", "People who used drugs worldwide in 2022", "UNODC World Drug Report 2024", "https://www.unodc.org/unodc/en/data-and-analysis/world-drug-report-2024.html"),
        new("2,757 tons", "Record global cocaine production (2022)", "UNODC World Drug Report 2024", "https://www.unodc.org/unodc/en/data-and-analysis/world-drug-report-2024.html"),
        new("~80,000", "US overdose deaths in 2024 (provisional, down ~27%)", "CDC", "https://www.google.com/search?q=CDC+provisional+drug+overdose+deaths+2024"),
    ];

    /// <summary>
    /// A null input returns an em dash so a missing value still shows something. Otherwise the
    /// two-section custom format "+0.0;-0.0" puts an explicit sign and one decimal on the number.
    /// For example, 1.234 becomes "+1.2%" and -0.56 becomes "-0.6%". Zero falls into the first
    /// section and prints "+0.0%". The decimal separator comes from the current culture.
    /// </summary>
    internal static string Pct(double? v) => v is double d ? $"{d:+0.0;-0.0}%" : "—";
}
