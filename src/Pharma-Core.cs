/*
 * Immutable records holding pharmaceutical company identifiers, per-company return and lobbying
 * figures, and drug recall entries.
 */
using System;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TalnoVio.Desktop;

public sealed record PharmaCo(string Name, string LdaClient, string Ticker);

/// <summary>
/// Either return figure may be null, unlike the lobbying amount and filing count.
/// </summary>
public sealed record PharmaRow(string Name, string Ticker,
    double? Ret1M, double? Ret1Y, double Lobbying, int Filings);

public sealed record DrugRecall(DateTime Date, string Firm, string Product,
    string Reason, string Class, bool BigPharma);
