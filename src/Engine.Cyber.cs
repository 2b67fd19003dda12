using System;

namespace TalnoVio.Desktop;

/// <summary>An SEC 8-K cybersecurity incident filing by a public company, mapped to its ticker.</summary>
public sealed record CyberFiling(DateTime Filed, string Company, string Ticker, string Url, double? MoveSincePct);

/// <summary>A documented crypto hack: date, name, amount (USD), technique, chain and amount returned.</summary>
public sealed record CryptoHack(DateTime Date, string Name, double Amount, string Technique, string Chain, double? Returned);

/// <summary>
/// A vulnerability added to a known-exploited list; Ransomware flags known ransomware use, and
/// Ticker links the vendor to a listed stock.
/// </summary>
public sealed record ExploitedVuln(DateTime Added, string Vendor, string Product, string Name, string Cve, bool Ransomware, string Ticker);
