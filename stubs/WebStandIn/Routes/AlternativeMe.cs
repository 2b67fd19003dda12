// Stands in for the Crypto Fear & Greed Index, https://api.alternative.me/fng/?limit=N: one reading a
// day, newest first, computed from the stand-in's Bitcoin price (its two-week move).
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class AlternativeMe
{
    public static void Register(Router r) => r.Add("api.alternative.me", "GET", "/fng/?", (q, _) => Index(q));

    static Response Index(Request q)
    {
        // The real API returns all available readings for limit 0; here 0 or less, like any larger
        // limit, gives at most 365.
        int limit = q.QInt("limit", 1) is var l && l <= 0 ? 365 : Math.Min(l, 365);
        var btc = Prices.Find("BTC-USD")!;
        var (bars, _) = Prices.Daily(btc, Prices.LastDay(btc).AddDays(-limit - 20));
        var data = new JsonArray();
        for (int n = 0; n < limit && bars.Count - 1 - n - 14 >= 0; n++)
        {
            int j = bars.Count - 1 - n;
            int v = (int)Math.Clamp(Math.Round(50 + 1.8 * (bars[j].Close / bars[j - 14].Close - 1) * 100), 1, 99);
            var item = new JsonObject
            {
                ["value"] = v.ToString(), ["value_classification"] = v < 25 ? "Extreme Fear" : v < 47 ? "Fear" : v < 55 ? "Neutral" : v < 76 ? "Greed" : "Extreme Greed",
                ["timestamp"] = new DateTimeOffset(bars[j].Utc.Date, TimeSpan.Zero).ToUnixTimeSeconds().ToString(),
            };
            if (n == 0) item["time_until_update"] = ((int)(DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow).TotalSeconds).ToString();
            data.Add(item);
        }
        return Response.Json(new JsonObject { ["name"] = "Fear and Greed Index", ["data"] = data, ["metadata"] = new JsonObject { ["error"] = null } });
    }
}
