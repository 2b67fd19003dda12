/*
 * Holds display-ready text for one trade row, plus foreground and background brushes for drawing
 * the action label.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Net.Http;
using System.Text.Json;
using UglyToad.PdfPig;
using TalnoVio.Desktop;

namespace TalnoVio.Desktop;

public sealed record ReportedTradeRow(
    string Date,
    string Action,
    IBrush ActionFg,
    IBrush ActionBg,
    string Amount,
    string Description,
    string Url);
