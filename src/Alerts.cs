using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVio.Desktop;

/// <summary>
/// Throne's notification center: every interesting bot event lands here as a titled
/// message with a link back to the tab that explains it — instead of scrolling through
/// the log and decoding `[dry-run] BUY 40 AMYP`.
/// <para>
/// One recording path for everything (trades, restocks, drops, price drops, Arena,
/// Autopilot, trader mirroring, hacks, strong signals, scanner setups, price alerts,
/// card alerts, watchlist news, problems), plus an OS notification when the app is
/// in the background. The settings decide which kinds are recorded — Throne notifies;
/// it never makes the trading decisions, that stays with you.
/// </para>
/// </summary>
public static class Alerts
{
    static List<AlertItem>? _items;
    static AlertSettings? _settings;
    static readonly object Gate = new();

    static string ItemsPath => Path.Combine(BotHost.UserDataDir, "notifications.json");
    static string SettingsPath => Path.Combine(BotHost.UserDataDir, "alert-settings.json");

    /// <summary>
    /// What each kind is called, described and sounds like, plus where its link
    /// leads. <see cref="AlertItem.Link"/> defaults to <c>Link</c>.
    /// </summary>
    public sealed record KindInfo(string Label, string Description, string Sound, string Link);

    public static readonly Dictionary<AlertKind, KindInfo> Info = new()
    {
        [AlertKind.Trade]      = new("✅ Trades", "Every buy and sell the bots make", "Notification.SMS", "throne://tab/Dashboard"),
        [AlertKind.Restock]    = new("🛒 Restocks", "Consoles, GPUs and sneakers back in stock", "Notification.Reminder", "throne://tab/Collectibles"),
        [AlertKind.Drop]       = new("🚀 Drops", "Drop in 15 minutes / drop is live", "Notification.Reminder", "throne://tab/Collectibles"),
        [AlertKind.PriceDrop]  = new("💲 Price drops", "Collectibles you watch got cheaper", "Notification.Default", "throne://tab/Collectibles"),
        [AlertKind.Arena]      = new("🏟 AI Arena", "Daily round results", "Notification.IM", "throne://tab/Arena"),
        [AlertKind.Autopilot]  = new("🧠 Autopilot", "The AI's daily plan and trades", "Notification.IM", "throne://tab/Autopilot"),
        [AlertKind.Trader]     = new("👤 Traders you follow", "Their new trades", "Notification.IM", "throne://tab/Traders"),
        [AlertKind.Hack]       = new("🛡 Hacks & leaks", "New company breaches and crypto exploits", "Notification.Mail", "throne://tab/Hacks"),
        [AlertKind.Setup]      = new("🔎 Scanner setups", "Strong setups found by the AI scanner", "Notification.Default", "throne://tab/Scanner"),
        [AlertKind.PriceAlert] = new("🔔 Price alerts", "Prices you set alerts on", "Notification.Reminder", "throne://tab/Candles"),
        [AlertKind.Signal]     = new("🔥 Strong signals", "Congress/insider buys stacking up", "Notification.Default", "throne://tab/Dashboard"),
        [AlertKind.News]       = new("📰 Watchlist news", "Headlines about stocks you watch", "Notification.Default", "throne://tab/Terminal"),
        [AlertKind.Card]       = new("🃏 Card prices", "Pokémon / Magic / Yu-Gi-Oh! cards hitting your price", "Notification.Reminder", "throne://tab/Collectibles"),
        [AlertKind.Problem]    = new("⚠ Problems", "Something failed and needs a look", "Notification.Mail", "throne://tab/Dashboard"),
    };

    /// <summary>The recorded history, newest last. Lazy-loaded; capped at 300 entries.</summary>
    public static List<AlertItem> Items
    {
        get
        {
            lock (Gate)
            {
                if (_items != null) return _items;
                try
                {
                    // A missing file, null JSON, unreadable file or malformed JSON all start an
                    // empty history rather than throwing; the next save overwrites the bad file.
                    _items = File.Exists(ItemsPath)
                        ? JsonSerializer.Deserialize<List<AlertItem>>(File.ReadAllText(ItemsPath)) ?? new List<AlertItem>()
                        : new List<AlertItem>();
                }
                catch (Exception e) when (e is IOException or JsonException)
                {
                    _items = new List<AlertItem>();
                }
                return _items;
            }
        }
    }

    /// <summary>
    /// The lock is re-entrant, so calling Items inside it is fine.
    /// </summary>
    public static int Unread { get { lock (Gate) return Items.Count(i => !i.Read); } }

    public static AlertSettings Settings
    {
        get
        {
            // Unlike Items this is loaded without the lock, so two first callers may each read the
            // file; either result is kept.
            if (_settings != null) return _settings;
            try
            {
                // Missing, null or unreadable settings fall back to defaults.
                _settings = File.Exists(SettingsPath)
                    ? JsonSerializer.Deserialize<AlertSettings>(File.ReadAllText(SettingsPath)) ?? new AlertSettings()
                    : new AlertSettings();
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                _settings = new AlertSettings();
            }
            return _settings;
        }
    }

    public static void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            // Write failures are swallowed, so settings changes can silently stay in memory only.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { }
    }

    static void SaveItems()
    {
        try
        {
            List<AlertItem> snapshot;
            // Copies under the lock so serialization and the file write run outside it and never
            // see the list change mid-enumeration.
            lock (Gate) snapshot = Items.ToList();
            Directory.CreateDirectory(BotHost.UserDataDir);
            File.WriteAllText(ItemsPath, JsonSerializer.Serialize(snapshot));
        }
        catch (IOException) { }
    }

    public static event System.Action? Changed;   // list grew / was cleared
    public static event System.Action<AlertItem>? Added;  // for a live toast

    public static void MarkAllRead()
    {
        lock (Gate) foreach (var i in Items) i.Read = true;
        SaveItems();
        Changed?.Invoke();
    }

    public static void Clear() { lock (Gate) Items.Clear(); SaveItems(); Changed?.Invoke(); }

    /// <summary>True during the configured quiet window (overnight wrap supported).</summary>
    public static bool InQuietHours(DateTime now)
    {
        var s = Settings;
        if (!s.QuietHours) return false;
        // An unparsable start or end time disables quiet hours rather than muting everything.
        if (!TimeSpan.TryParse(s.QuietFrom, System.Globalization.CultureInfo.InvariantCulture, out var from)) return false;
        if (!TimeSpan.TryParse(s.QuietTo,   System.Globalization.CultureInfo.InvariantCulture, out var to))   return false;
        var t = now.TimeOfDay;
        // When from > to the window wraps midnight, so a time counts if it is after the start or
        // before the end; 22:00 → 06:00 mutes 23:30 and 05:59 but not 06:00. Equal bounds give an
        // empty window, not a full day.
        return from <= to ? t >= from && t < to : t >= from || t < to; // e.g. 22:00 → 06:00
    }

    /// <summary>
    /// Record one notification (if its kind is on), and — when the app isn't in the
    /// user's face and it isn't quiet hours — show an OS notification.
    /// </summary>
    public static AlertItem? Raise(AlertKind kind, string title, string body, bool appInFront, string? link = null)
    {
        var settings = Settings;
        if (!settings.IsOn(kind)) return null;
        // The time is local, matching InQuietHours, which compares against local time of day.
        var item = new AlertItem { Time = DateTime.Now, Kind = kind, Title = title, Body = body, Link = link ?? Info[kind].Link };
        lock (Gate)
        {
            Items.Add(item);
            // Trims from the front because the list is newest last; with 301 entries one oldest
            // item is dropped, keeping exactly 300.
            if (Items.Count > 300) Items.RemoveRange(0, Items.Count - 300);
        }
        SaveItems();
        // Both events fire on the raising thread, after the item is saved.
        Added?.Invoke(item);
        Changed?.Invoke();
        // Quiet hours only suppress the OS notification; the item is still recorded and Added
        // still fires. Trades can opt out of muting via TradesIgnoreQuiet.
        bool muted = InQuietHours(DateTime.Now) && !(kind == AlertKind.Trade && settings.TradesIgnoreQuiet);
        // Sound off still shows the notification, just silently.
        if (!appInFront && !muted) OsNotify.Show(title, body, kind, item.Link, silent: !settings.Sound);
        return item;
    }

    // ------------------------------------------------------------------
    // Classification — turns the raw liveLog messages into alert items.
    // Returns null when the message isn't worth recording.
    // ------------------------------------------------------------------

    // A ticker-ish symbol somewhere in a message, for linking to the Symbol page.
    // Stocks and crypto both: ARKB, ANTA, BTC/USD.
    static readonly Regex Ticker = new(@"\b([A-Z]{1,5}(?:/USD)?)\b", RegexOptions.Compiled);
    /// <summary>
    /// Uppercase words the Ticker pattern would otherwise take for symbols; compared
    /// case-sensitively.
    /// </summary>
    static readonly HashSet<string> NotTickers = new()
        { "BUY", "SELL", "USD", "THE", "AND", "LIVE", "NEW", "DRY", "RUN", "AI", "ETF", "SEC", "CEO", "CFO", "TRADE", "HOLD", "A", "I" };

    // The bots' liveLog prefixes -> (kind, title). The text after the prefix
    // becomes the body.
    static readonly (string Prefix, AlertKind Kind, string Title)[] Prefixes =
    {
        ("🛒 RESTOCK:",     AlertKind.Restock,    "🛒 Back in stock!"),
        ("🏟 ARENA:",       AlertKind.Arena,      "🏟 AI Arena"),
        ("🧠 AUTOPILOT:",   AlertKind.Autopilot,  "🧠 Autopilot"),
        ("👤 TRADER:",      AlertKind.Trader,     "👤 Trader you follow"),
        ("🛡 HACK:",        AlertKind.Hack,       "🛡 Hack alert"),
        ("⏰ DROP SOON:",   AlertKind.Drop,       "⏰ Drop in 15 minutes"),
        ("🚀 DROP LIVE:",   AlertKind.Drop,       "🚀 Drop is LIVE"),
        ("💲 PRICE DROP:",  AlertKind.PriceDrop,  "💲 Price drop"),
        ("🔎 SETUP:",       AlertKind.Setup,      "🔎 New setup"),
        ("🔔 Price alert:", AlertKind.PriceAlert, "🔔 Price alert"),
        ("🃏 CARD:",        AlertKind.Card,       "🃏 Card price alert"),
        ("📰 Watchlist news:", AlertKind.News,    "📰 Watchlist news"),
    };

    public static (AlertKind Kind, string Title, string Body, string? Link)? Classify(string level, string msg, bool strongSignal)
    {
        // A filled order is a Trade.
        if (level == "TRADE")
        {
            // Order matters: a Kalshi message wins over dry run, and dry run over sell/buy, so a
            // dry-run sell is titled "Trade (dry run)". Anything not recognised as a sell is
            // reported as bought.
            string title = msg.Contains("Kalshi") ? "🎯 Bet placed"
                         : msg.StartsWith("[DRY RUN]") ? "Trade (dry run)"
                         : (msg.Contains(" SELL", StringComparison.OrdinalIgnoreCase) || msg.StartsWith("SELL")) ? "💰 Sold"
                         : "✅ Bought";
            return (AlertKind.Trade, title, msg, SymbolLink(msg));
        }

        // First matching prefix wins, compared ordinally so the emoji and casing must match
        // exactly; the two Drop prefixes map to one kind with different titles.
        foreach (var (prefix, kind, title) in Prefixes)
            if (msg.StartsWith(prefix, StringComparison.Ordinal))
            {
                var body = msg[prefix.Length..].Trim();
                // scanner setups and price alerts mention a ticker — link straight to it
                bool linkable = kind is AlertKind.Setup or AlertKind.PriceAlert;
                return (kind, title, body, linkable ? SymbolLink(body) : null);
            }

        // "New signal:" lines are only recorded when the caller flags them strong; weak signals
        // return null.
        if (strongSignal && msg.StartsWith("New signal:", StringComparison.Ordinal))
        {
            var body = msg["New signal:".Length..].Trim();
            return (AlertKind.Signal, "🔥 Strong signal", body, SymbolLink(body));
        }
        // Only ERROR lines mentioning "fail" in any case become Problems; other errors are not
        // recorded.
        if (level == "ERROR" && msg.Contains("fail", StringComparison.OrdinalIgnoreCase))
            return (AlertKind.Problem, "⚠ Problem", msg, null);

        return null;
    }

    static string? SymbolLink(string text)
    {
        // Returns the first match not in NotTickers, so common uppercase words ahead of the symbol
        // are skipped; with no usable match the item gets no symbol link and Raise falls back to
        // the kind's tab.
        foreach (Match m in Ticker.Matches(text))
            if (!NotTickers.Contains(m.Value))
                return $"throne://symbol/{Uri.EscapeDataString(m.Value)}";
        return null;
    }
}
