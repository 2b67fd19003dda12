/*
 * Holds the mutable data for simulated trading agents and the arena that runs them, plus an
 * immutable record of per-agent performance figures. ArenaState owns the list of agents along with
 * posts and scheduling fields. Each ArenaAgent carries its own cash, positions, trades and equity
 * series, and settable properties with defaults let a fresh instance start usable.
 */
using System.Collections.Generic;

namespace TalnoVio.Desktop;

public sealed class ArenaAgent
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Emoji { get; set; } = "🤖";
    public string Brain { get; set; } = "";
    public string Bio { get; set; } = "";
    public string Persona { get; set; } = "";
    public double Cash { get; set; } = Arena.StartCash;
    public Dictionary<string, ArenaPos> Positions { get; set; } = new();
    public List<ArenaTrade> Trades { get; set; } = new();
    /// <summary>
    /// SortedDictionary enumerates entries in key order, so the equity series is walked by its keys
    /// rather than by insertion order.
    /// </summary>
    public SortedDictionary<string, double> Equity { get; set; } = new();
    public string LastView { get; set; } = "";
    public bool Custom { get; set; }
    public bool Copy { get; set; }
    public decimal CopyUsd { get; set; } = 250m;
}

public sealed class ArenaState
{
    public List<ArenaAgent> Agents { get; set; } = new();
    public List<ArenaPost> Posts { get; set; } = new();
    public string LastRoundDay { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string RunAt { get; set; } = "10:30";
    public Dictionary<string, decimal> Copied { get; set; } = new();
}

public sealed record ArenaStats(ArenaAgent Agent, double EquityNow, double ReturnPct,
    double VsSpyPct, double MaxDdPct, double Sharpe, double WinRatePct, int Closed,
    int Points, int Rank);
