/*
 * Row models for the fund, holding and crypto-wallet grids. FundRow and WhaleRow wrap a profile or
 * wallet and derive their display text from it. Their fields that change later (Filed, Copying,
 * Photo, Balance) go through the base class's Set. HoldingRow is an immutable record that carries
 * its status colours with it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace TalnoVio.Desktop;

// One well-known fund manager's row: the fund's latest report, its filing date,
// a portrait and the manager's Wikipedia title.
public sealed class FundRow : Observable
{
    public required FundProfile Fund { get; init; }
    public string Name => Fund.Name;
    public string Manager => Fund.Manager;
    public string Initials => Palette.Initials(Fund.Name);
    public IBrush AvatarBrush => Palette.Avatar(Fund.Cik);

    /// <summary>
    /// This is a plain setter, unlike Filed and Photo, so assigning a report does not go through
    /// Set.
    /// </summary>
    public FundReport? Report { get; set; }
    /// <summary>
    /// A Cik that is not in the table gives null, so funds outside it simply have no Wikipedia
    /// title.
    /// </summary>
    public string? Wiki => WikiByCik.GetValueOrDefault(Fund.Cik);
    private static readonly Dictionary<string, string> WikiByCik = new()
    {
        ["1067983"] = "Warren Buffett",
        ["1649339"] = "Michael Burry",
        ["1336528"] = "Bill Ackman",
        ["1536411"] = "Stanley Druckenmiller",
        ["1656456"] = "David Tepper",
        ["1029160"] = "George Soros",
        ["1697748"] = "Cathie Wood",
        ["1350694"] = "Ray Dalio",
        ["1423053"] = "Ken Griffin",
        ["1037389"] = "Jim Simons",
        ["2012383"] = "Larry Fink",
        ["102909"] = "John C. Bogle",
    };
    /// <summary>
    /// Shows an ellipsis as a placeholder until a filing date is assigned.
    /// </summary>
    private string _filed = "…";
    public string Filed { get => _filed; set => Set(ref _filed, value); }
    private bool _copying;
    public bool Copying { get => _copying; set => Set(ref _copying, value); }
    private Avalonia.Media.Imaging.Bitmap? _photo;
    public Avalonia.Media.Imaging.Bitmap? Photo { get => _photo; set => Set(ref _photo, value); }
}

// What one holding row displays. The Status colours ride along on the row too.
public sealed record HoldingRow(
    string Label, string Issuer, string Value, string Change, string Status,
    IBrush StatusFg, IBrush StatusBg, string? Symbol);

public sealed class WhaleRow : Observable
{
    public required WhaleWallet Wallet { get; init; }
    /// <summary>
    /// An empty wallet label falls back to the shortened address.
    /// </summary>
    public string Label => Wallet.Label.Length > 0 ? Wallet.Label : Short;
    /// <summary>
    /// Addresses under 10 characters are shown whole, which keeps both slices in range. Longer ones
    /// keep the first 6 and last 4 characters, so a 42-character address becomes 11 characters.
    /// </summary>
    public string Short => Wallet.Address.Length < 10 ? Wallet.Address
        : Wallet.Address[..6] + "…" + Wallet.Address[^4..];
    /// <summary>
    /// Unlabelled wallets get the fixed text "0x" instead of initials.
    /// </summary>
    public string Initials => Wallet.Label.Length > 0 ? Palette.Initials(Wallet.Label) : "0x";
    /// <summary>
    /// The address is lowercased first, so addresses that differ only in letter case give
    /// Palette.Avatar the same input.
    /// </summary>
    public IBrush AvatarBrush => Palette.Avatar(Wallet.Address.ToLowerInvariant());
    private string _balance = "";
    public string Balance { get => _balance; set => Set(ref _balance, value); }
    private bool _copying;
    public bool Copying { get => _copying; set => Set(ref _copying, value); }
}
