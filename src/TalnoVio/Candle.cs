/*
 * Price bar holding time, open, high, low, close, volume, and a provider tag that defaults to
 * empty.
 */
using System;

namespace TalnoVio;

public sealed record Candle(DateTime Time, double Open, double High, double Low, double Close, double Volume, string Provider = "");
