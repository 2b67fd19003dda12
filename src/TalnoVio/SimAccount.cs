using System.Text.Json;
using TalnoVio.Desktop;

namespace TalnoVio;

/// <summary>
/// The SIMULATED $100k account traded without Alpaca keys (BotHost.Create): orders fill at live prices
/// from the market-data layer, and cash, positions (with their average price), orders and the equity
/// history persist in sim-account.json. Market orders fill at once; limit, stop and trailing-stop orders
/// rest until the price reaches them, which is checked whenever the account is read. Stock orders fill
/// only in regular US market hours: placed while the market is closed, they wait for the open. Like a
/// broker's one account, every SimAccount of the same file reads it before and writes it after each change.
/// </summary>
public sealed class SimAccount
{
    public const decimal StartingCash = 100_000m;

    public sealed record Holding(decimal Qty, decimal AvgPrice, bool Crypto);

    public sealed class Order
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public OrderRequest Req { get; set; } = null!;
        public DateTime Created { get; set; } = DateTime.UtcNow;
        /// <summary>new (resting), filled, canceled or rejected.</summary>
        public string Status { get; set; } = "new";
        public string Note { get; set; } = "";
        /// <summary>A trailing stop's best price so far.</summary>
        public decimal? Peak { get; set; }
        /// <summary>On a bracket's exit legs, the entry's id: one leg filling cancels the other.</summary>
        public string Group { get; set; } = "";
        public decimal FilledQty { get; set; }
        public decimal FilledPrice { get; set; }
    }

    public decimal Cash { get; set; } = StartingCash;
    /// <summary>Symbol ("AAPL", "BTC/USD") → holding.</summary>
    public Dictionary<string, Holding> Positions { get; set; } = new();
    public List<Order> Orders { get; set; } = new();
    /// <summary>UTC time → equity: a point at most every 5 minutes while the account is read, one a day after a week.</summary>
    public SortedDictionary<DateTime, decimal> Equity { get; set; } = new();

    string _path = "";
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> Gates = new();
    object _gate => Gates.GetOrAdd(Path.GetFullPath(_path), _ => new object());
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static SimAccount Load(string path)
    {
        SimAccount? a = null;
        try { if (File.Exists(path)) a = JsonSerializer.Deserialize<SimAccount>(File.ReadAllText(path), Opts); }
        catch (JsonException e) { Log.Warn($"Simulated account file was unreadable ({e.Message}); starting a fresh $100k account."); }
        a ??= new SimAccount();
        a._path = path;
        return a;
    }

    /// <summary>Takes up what another SimAccount of the same file has written since.</summary>
    void Reload()
    {
        var a = Load(_path);
        (Cash, Positions, Orders, Equity) = (a.Cash, a.Positions, a.Orders, a.Equity);
    }

    void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(this, Opts));

    /// <summary>Regular US stock-market hours: 9:30am-4pm New York time on weekdays (holidays aside).</summary>
    public static bool MarketOpen(DateTime utc) => MarketClock.Status(utc).Open;

    /// <summary>The live price from the market-data layer.</summary>
    public static async Task<decimal> PriceAsync(string symbol)
    {
        var price = (decimal)(await MarketData.GetAsync(symbol, "1D")).Price;
        return price > 0 ? price : throw new InvalidOperationException($"No live price for {symbol}.");
    }

    static async Task<Dictionary<string, decimal>> PricesAsync(IEnumerable<string> symbols)
    {
        var list = symbols.Distinct().ToList();
        var prices = await Task.WhenAll(list.Select(PriceAsync));
        return list.Zip(prices).ToDictionary(x => x.First, x => x.Second);
    }

    string? Held(string symbol) => Positions.Keys.FirstOrDefault(k => Util.Norm(k) == Util.Norm(symbol));

    public async Task<string> PlaceAsync(OrderRequest req)
    {
        var o = new Order { Req = req with { Symbol = req.Crypto ? Util.ToPair(req.Symbol) : req.Symbol.Trim().ToUpperInvariant() } };
        var price = await PriceAsync(o.Req.Symbol);
        lock (_gate)
        {
            Reload();
            Work(o, price);
            Orders.Add(o);
            var drop = Orders.Count - 500;
            if (drop > 0) Orders.RemoveAll(x => x.Status != "new" && drop-- > 0);
            Save();
        }
        return o.Id;
    }

    /// <summary>Fills the order if its price has come: a triggered stop becomes a market order, a
    /// triggered stop-limit a limit order, and a trailing stop follows the best price since it was placed.</summary>
    void Work(Order o, decimal px)
    {
        if (!o.Req.Crypto && !MarketOpen(DateTime.UtcNow)) return;
        var r = o.Req;
        var buy = r.Side == Side.Buy;
        if (r.Type is OrderType.Stop or OrderType.StopLimit && r.StopPrice is { } stop && (buy ? px >= stop : px <= stop))
            o.Req = r = r with { Type = r.Type == OrderType.Stop ? OrderType.Market : OrderType.Limit };
        if (r.Type == OrderType.TrailingStop && r.TrailPercent is { } trail)
        {
            var peak = (o.Peak = buy ? Math.Min(o.Peak ?? px, px) : Math.Max(o.Peak ?? px, px)).Value;
            if (buy ? px >= peak * (1 + trail / 100) : px <= peak * (1 - trail / 100)) o.Req = r = r with { Type = OrderType.Market };
        }
        if (r.Type == OrderType.Market || r.Type == OrderType.Limit && r.LimitPrice is { } limit && (buy ? px <= limit : px >= limit))
            Fill(o, px);
    }

    void Fill(Order o, decimal px)
    {
        var r = o.Req;
        var qty = r.Notional is { } usd ? Math.Round(usd / px, 9) : r.Qty ?? 0;
        if (qty <= 0) throw new InvalidOperationException("qty or notional is required");
        // A dollar order costs (or brings) exactly its dollars.
        var value = r.Notional ?? qty * px;
        var key = (r.Side == Side.Sell ? Held(r.Symbol) : null) ?? r.Symbol;
        Positions.TryGetValue(key, out var h);
        if (r.Side == Side.Buy)
        {
            if (value > Cash)
                throw new InvalidOperationException($"insufficient buying power (cash ${Cash:N2}, order ${value:N2})");
            var held = h?.Qty ?? 0;
            Positions[key] = new Holding(held + qty, (held * (h?.AvgPrice ?? 0) + value) / (held + qty), r.Crypto);
            Cash -= value;
        }
        else
        {
            if (h is null || qty > h.Qty * 1.000001m)
                throw new InvalidOperationException($"insufficient qty available for order (requested: {qty:0.#########}, available: {h?.Qty ?? 0:0.#########})");
            if (qty > h.Qty) (qty, value) = (h.Qty, h.Qty * px);
            Cash += value;
            if (h.Qty - qty <= 0.000000001m) Positions.Remove(key);
            else Positions[key] = h with { Qty = h.Qty - qty };
        }
        o.Status = "filled";
        o.FilledQty = qty;
        o.FilledPrice = px;
        if (r.Side == Side.Buy && r.TakeProfit is { } tp)
            Orders.Add(new Order { Req = new OrderRequest(key, Side.Sell, r.Crypto, OrderType.Limit, qty, LimitPrice: tp), Group = o.Id, Note = "take-profit" });
        if (r.Side == Side.Buy && r.StopLoss is { } sl)
            Orders.Add(new Order { Req = new OrderRequest(key, Side.Sell, r.Crypto, OrderType.Stop, qty, StopPrice: sl), Group = o.Id, Note = "stop-loss" });
        foreach (var leg in Orders.Where(x => o.Group.Length > 0 && x.Group == o.Group && x != o && x.Status == "new"))
            leg.Status = "canceled";
    }

    /// <summary>Fills the resting orders whose price has come; one that can no longer be paid for is rejected.</summary>
    async Task WorkAsync()
    {
        List<Order> open;
        lock (_gate) { Reload(); open = Orders.Where(o => o.Status == "new").ToList(); }
        if (open.Count == 0) return;
        var prices = await PricesAsync(open.Select(o => o.Req.Symbol));
        lock (_gate)
        {
            Reload();
            foreach (var o in Orders.Where(o => o.Status == "new" && prices.ContainsKey(o.Req.Symbol)).ToList())
                try { Work(o, prices[o.Req.Symbol]); }
                catch (InvalidOperationException e) { o.Status = "rejected"; o.Note = e.Message; }
            Save();
        }
    }

    public async Task<List<Position>> PositionsAsync()
    {
        await WorkAsync();
        Dictionary<string, Holding> held;
        lock (_gate) held = new(Positions);
        var px = await PricesAsync(held.Keys);
        return held.Select(p => new Position(p.Key, p.Value.Qty, p.Value.Qty * px[p.Key],
            p.Value.AvgPrice > 0 ? px[p.Key] / p.Value.AvgPrice - 1 : 0, p.Value.Crypto)).ToList();
    }

    /// <summary>Cash plus positions at live prices; last equity is the latest recorded before today (UTC).</summary>
    public async Task<Account> AccountAsync()
    {
        var positions = await PositionsAsync();
        lock (_gate)
        {
            Reload();
            var now = DateTime.UtcNow;
            var equity = Cash + positions.Sum(p => p.MarketValue);
            var last = Equity.Where(p => p.Key.Date < now.Date).Select(p => p.Value).DefaultIfEmpty(StartingCash).Last();
            if (Equity.Count == 0 || now - Equity.Keys.Last() >= TimeSpan.FromMinutes(5))
            {
                Equity[now] = equity;
                foreach (var day in Equity.Keys.Where(k => k < now.AddDays(-7)).GroupBy(k => k.Date).ToList())
                    foreach (var k in day.SkipLast(1)) Equity.Remove(k);
                Save();
            }
            return new Account(equity, last, Cash, false);
        }
    }

    /// <summary>The equity points within an Alpaca-style period (1D, 1W, 1M, 3M, 1A), local times.</summary>
    public async Task<List<(DateTime Time, double Equity)>> HistoryAsync(string period)
    {
        await AccountAsync();
        var days = period switch { "1D" => 1, "1W" => 7, "1M" => 31, "3M" => 92, _ => 366 };
        lock (_gate)
            return Equity.Where(p => p.Key >= DateTime.UtcNow.AddDays(-days)).Select(p => (p.Key.ToLocalTime(), (double)p.Value)).ToList();
    }

    public async Task CloseAsync(string symbol)
    {
        string? key;
        Holding? h = null;
        lock (_gate) { Reload(); if ((key = Held(symbol)) is not null) h = Positions[key]; }
        if (key is null || h is null) throw new InvalidOperationException($"position does not exist: {symbol}");
        await PlaceAsync(new OrderRequest(key, Side.Sell, h.Crypto, OrderType.Market, h.Qty));
    }

    public async Task<List<OpenOrder>> OpenOrdersAsync()
    {
        await WorkAsync();
        lock (_gate)
            return Orders.Where(o => o.Status == "new").Select(o => new OpenOrder(o.Id, o.Req.Symbol, o.Req.Side == Side.Buy ? "buy" : "sell",
                AlpacaClient.TypeName(o.Req.Type), o.Req.Qty ?? 0, o.Req.Notional, o.Req.LimitPrice, o.Req.StopPrice, o.Req.TrailPercent,
                o.Status, o.Created.ToLocalTime(), o.Note)).ToList();
    }

    public void Cancel(string id)
    {
        lock (_gate)
        {
            Reload();
            var o = Orders.FirstOrDefault(x => x.Id == id && x.Status == "new") ?? throw new InvalidOperationException("order not found or no longer open");
            o.Status = "canceled";
            Save();
        }
    }
}
