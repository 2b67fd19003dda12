/*
 * Holds one reported trade; the trade date may be missing, and the amount stays as text.
 */
using System;
using UglyToad.PdfPig;

namespace TalnoVio.Desktop;

public sealed record ReportedTrade(
    DateTime ReportDate,
    DateTime? TradeDate,
    string Description,
    string Type,
    string Amount,
    string ReportUrl);
