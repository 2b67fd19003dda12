namespace TalnoVio;

/// <summary>
/// Places the Kalshi auto-bet rules while the bot runs: a rule buys its side once the ask is at or under
/// its MaxPrice, for its stake (at most MaxBetUsd), as a limit order at MaxPrice whose unfilled rest is
/// cancelled. The day's spending stops at MaxDailyUsd (UTC day, kept in BotState.KalshiDay /
/// KalshiSpentToday). A filled rule is Done; onChanged runs whenever a rule's status changes.
/// </summary>
public sealed class KalshiAutoBettor(KalshiConfig cfg, KalshiClient client, BotState state, Action onChanged)
{
    readonly HashSet<string> _dryRunLogged = new();

    public async Task RunAsync(bool dryRun, CancellationToken ct)
    {
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (state.KalshiDay != today) { state.KalshiDay = today; state.KalshiSpentToday = 0; }
        var changed = false;
        foreach (var rule in cfg.Rules.Where(r => !r.Done).ToList())
        {
            ct.ThrowIfCancellationRequested();
            var yes = !rule.Side.Equals("no", StringComparison.OrdinalIgnoreCase);
            var side = yes ? "YES" : "NO";
            var name = rule.Title.Length > 0 ? rule.Title + (rule.Outcome.Length > 0 ? " · " + rule.Outcome : "") : rule.Ticker;
            var left = cfg.MaxDailyUsd - state.KalshiSpentToday;
            var budget = Math.Min(Math.Min(rule.StakeUsd, cfg.MaxBetUsd), left);
            var count = rule.MaxPrice > 0 ? (int)Math.Floor(budget / rule.MaxPrice) : 0;
            string status;
            if (left < rule.MaxPrice)
                status = $"Daily cap reached (${cfg.MaxDailyUsd:N0}): waits for tomorrow (UTC)";
            else if (count < 1)
                status = $"Stake is less than one contract at {rule.MaxPrice * 100:0}¢";
            else
            {
                var q = await client.GetQuoteAsync(rule.Ticker);
                var ask = yes ? q.YesCost : q.NoCost;
                if (ask <= 0 || ask > rule.MaxPrice)
                    status = $"Waiting for {side} at {rule.MaxPrice * 100:0}¢ or less";
                else if (dryRun)
                {
                    if (_dryRunLogged.Add(rule.Id))
                        Log.Trade($"[DRY RUN] would place Kalshi auto-bet: {count} {side} on \"{name}\" at up to {rule.MaxPrice * 100:0}¢");
                    status = $"Dry run: would buy {count} {side} at up to {rule.MaxPrice * 100:0}¢";
                }
                else
                {
                    var fill = await client.BuyAsync(rule.Ticker, yes, count, rule.MaxPrice);
                    if (fill.Filled > 0)
                    {
                        var spent = fill.Filled * fill.AvgPrice;
                        state.KalshiSpentToday += spent;
                        rule.Done = true;
                        status = $"Filled {fill.Filled:0.##} {side} @ {fill.AvgPrice * 100:0.#}¢ (${spent:N2}) on {DateTime.Now:MMM d}";
                        Log.Trade($"Kalshi auto-bet ({client.ModeLabel}): {fill.Filled:0.##} {side} on \"{name}\" @ {fill.AvgPrice * 100:0.#}¢ (${spent:N2})"
                            + (fill.Remaining > 0 ? $"; {fill.Remaining:0.##} unfilled were cancelled" : ""));
                    }
                    else status = $"No fill at {rule.MaxPrice * 100:0}¢ or less yet";
                }
            }
            if (status != rule.Status) { rule.Status = status; changed = true; }
        }
        if (changed) onChanged();
    }
}
