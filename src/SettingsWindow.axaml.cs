/*
 * Fills the form from the config at the given path. On Save, it reads the file again, overwrites
 * only the fields the form shows and writes it back, so anything changed in the file meanwhile for
 * fields without a control is kept. All numeric fields are parsed before any other field is
 * copied, and the first invalid one aborts the save with its message. Mode moves between the Modes
 * array and the combo box by index.
 */
using System.Globalization;
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalnoVio.Desktop;

/// <summary>
/// Edits appsettings.json at the given path: Alpaca keys and mode, risk limits, signal sources, the SEC
/// contact, Kalshi's keys, mode and caps, the AI key, notifications and AutoStart. Save writes the file and closes with true; Cancel
/// closes with false and leaves the file as it was. Every other setting in the file is kept.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The order must match ModeBox's items: index 0 is Paper, 1 DryRun, 2 Live. The constructor's
    /// switch and Save both rely on it.
    /// </summary>
    private static readonly string[] Modes = ["Paper", "DryRun", "Live"];
    private readonly string _path;

    public SettingsWindow(string path)
    {
        InitializeComponent();
        _path = path;
        var c = BotConfig.Load(path);
        KeyIdBox.Text = c.Alpaca.KeyId;
        SecretBox.Text = c.Alpaca.SecretKey;
        // Case and surrounding spaces are ignored; any unrecognised value, such as "test", selects
        // Paper.
        ModeBox.SelectedIndex = c.Mode.Trim().ToLowerInvariant() switch { "dryrun" => 1, "live" => 2, _ => 0 };
        PhraseBox.Text = c.LiveConfirmation;
        // The watermark shows the required phrase as a hint while the box is empty.
        PhraseBox.Watermark = BotConfig.LiveConfirmationPhrase;
        var r = c.Risk;
        // Limits are formatted with the invariant culture so decimals use a dot, which matches how
        // Num parses them back; integer limits widen to decimal in this tuple.
        foreach (var (box, value) in new (TextBox, decimal)[]
        {
            (TradePctBox, r.TradeSizePctOfEquity), (MaxTradeBox, r.MaxTradeUsd), (MaxPositionsBox, r.MaxOpenPositions),
            (TradesPerDayBox, r.MaxNewTradesPerDay), (StopLossBox, r.StopLossPct), (TakeProfitBox, r.TakeProfitPct),
            (DailyLossBox, r.DailyLossLimitPct),
        })
            box.Text = value.ToString(CultureInfo.InvariantCulture);
        CongressBox.IsChecked = c.Congress.Enabled;
        InsidersBox.IsChecked = c.Insiders.Enabled;
        FundsBox.IsChecked = c.Funds.Enabled;
        CryptoBox.IsChecked = c.Crypto.Enabled;
        TradersBox.IsChecked = c.CopyTraders.Enabled;
        SecBox.Text = c.SecUserAgent;
        KalshiKeyIdBox.Text = c.Kalshi.KeyId;
        KalshiKeyPathBox.Text = c.Kalshi.PrivateKeyPath;
        KalshiLiveBox.IsChecked = c.Kalshi.Live;
        KalshiMaxBetBox.Text = c.Kalshi.MaxBetUsd.ToString(CultureInfo.InvariantCulture);
        KalshiMaxDailyBox.Text = c.Kalshi.MaxDailyUsd.ToString(CultureInfo.InvariantCulture);
        AiKeyBox.Text = c.Ai.AnthropicApiKey;
        NotifyBox.IsChecked = c.DesktopNotifications;
        AutoStartBox.IsChecked = c.AutoStart;
    }

    // The confirmation phrase only matters for Live.
    private void Mode_Changed(object? sender, SelectionChangedEventArgs e) => PhraseBox.IsEnabled = ModeBox.SelectedIndex == 2;

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // The file is loaded afresh instead of reusing the constructor's copy, so values that
        // other code wrote after the window opened survive for fields the form does not edit.
        var c = BotConfig.Load(_path);
        var r = c.Risk;
        // The first invalid number stops the save. Its message goes to Msg, the window stays open
        // and nothing is written; assignments before it only touched this in-memory copy.
        try
        {
            r.TradeSizePctOfEquity = Num<decimal>(TradePctBox, "Trade size");
            r.MaxTradeUsd = Num<decimal>(MaxTradeBox, "Largest trade");
            r.MaxOpenPositions = Num<int>(MaxPositionsBox, "Open positions");
            r.MaxNewTradesPerDay = Num<int>(TradesPerDayBox, "New trades a day");
            r.StopLossPct = Num<decimal>(StopLossBox, "Stop loss");
            r.TakeProfitPct = Num<decimal>(TakeProfitBox, "Take profit");
            r.DailyLossLimitPct = Num<decimal>(DailyLossBox, "Daily loss limit");
            c.Kalshi.MaxBetUsd = Num<decimal>(KalshiMaxBetBox, "Largest bet");
            c.Kalshi.MaxDailyUsd = Num<decimal>(KalshiMaxDailyBox, "Bets a day");
        }
        catch (FormatException ex) { Msg.Text = ex.Message; return; }
        c.Alpaca.KeyId = T(KeyIdBox);
        c.Alpaca.SecretKey = T(SecretBox);
        // With nothing selected the index is -1, and Math.Max turns that into 0, so Paper is
        // saved.
        c.Mode = Modes[Math.Max(0, ModeBox.SelectedIndex)];
        // The phrase is stored even when the mode is not Live.
        c.LiveConfirmation = T(PhraseBox);
        c.Congress.Enabled = CongressBox.IsChecked == true;
        c.Insiders.Enabled = InsidersBox.IsChecked == true;
        c.Funds.Enabled = FundsBox.IsChecked == true;
        c.Crypto.Enabled = CryptoBox.IsChecked == true;
        c.CopyTraders.Enabled = TradersBox.IsChecked == true;
        c.SecUserAgent = T(SecBox);
        c.Kalshi.KeyId = T(KalshiKeyIdBox);
        c.Kalshi.PrivateKeyPath = T(KalshiKeyPathBox);
        c.Kalshi.Live = KalshiLiveBox.IsChecked == true;
        c.Ai.AnthropicApiKey = T(AiKeyBox);
        c.DesktopNotifications = NotifyBox.IsChecked == true;
        c.AutoStart = AutoStartBox.IsChecked == true;
        // Writing before closing means a caller that sees true can read the new settings straight
        // away.
        c.Save(_path);
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// A null Text becomes "" and surrounding whitespace is dropped, for both plain text fields and
    /// the numbers Num parses.
    /// </summary>
    private static string T(TextBox box) => (box.Text ?? "").Trim();

    /// <summary>The box's number (0 or more); a FormatException naming the field otherwise.</summary>
    private static N Num<N>(TextBox box, string what) where N : INumber<N> =>
        N.TryParse(T(box), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v >= N.Zero
            ? v : throw new FormatException($"{what} must be a number of 0 or more.");
}
