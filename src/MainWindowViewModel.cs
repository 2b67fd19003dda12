/*
 * Immutable records that each hold one display row for ratings, earnings or option tables, with
 * values kept as ready-made strings next to the brushes and font weight used to style them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

// ---- Display row types ----

public sealed record RatingBar(string Label, IBrush Fill, double Width, int Count);
public sealed record RatingRow(string Date, string Firm, string Action, IBrush ActionFg, string Grade);
public sealed record EarnRow(string Quarter, string Est, string Act, string Surprise, IBrush SurpriseFg);
/// <summary>
/// Per-row styling, meaning the volume colour and weight and the row background, is fixed when each
/// record is built.
/// </summary>
public sealed record OptRow(string Strike, string Last, string BidAsk, string Vol, IBrush VolFg,
    FontWeight VolWeight, string Oi, string Iv, IBrush RowBg);
