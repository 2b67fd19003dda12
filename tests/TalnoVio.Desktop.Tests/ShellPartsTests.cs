using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The main window's parts: command palette, ticker tape, settings, licence
/// window, About and the install offer where there is no install (Linux).</summary>
public class ShellPartsTests
{
    static T N<T>(Control c, string name) where T : Control => c.FindControl<T>(name)!;
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button ButtonOf(Control c, string content) => c.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
    static void Key(Control c, Key key) => c.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
    static List<string> Titles(CommandPalette p) => N<ListBox>(p, "Results").Items.Cast<PaletteItem>().Select(i => i.Title).ToList();

    /// <summary>A palette wired the way MainWindow wires it: commands, per-symbol commands and the mnemonics.</summary>
    static (CommandPalette Palette, List<string> Ran) Palette()
    {
        var ran = new List<string>();
        PaletteItem Cmd(string title, string sub, string keys = "") => new("•", title, sub, "", () => { ran.Add(title); return Task.CompletedTask; }, keys);
        var p = new CommandPalette
        {
            Commands = () => [Cmd("Terminal", "Markets section", "news movers screener"), Cmd("Markets", "Markets section", "candles chart"), Cmd("Settings", "Keys, risk, sources, AI", "options")],
            SymbolCommands = (sym, sub) => [Cmd($"Chart {sym}", sub), Cmd($"Research {sym}", "")],
            Mnemonic = (fn, sym) => fn is "FV" or "DCF" ? Cmd($"DCF · Fair value of {sym}", "Discounted cash flow") : null,
        };
        new Window { Width = 1200, Height = 800, Content = p }.Show();
        return (p, ran);
    }

    [AvaloniaFact]
    public async Task Palette_FiltersAsYouType_OffersTickerAndMnemonicRows_RunsThePickOnEnter()
    {
        var (p, ran) = Palette();
        Assert.False(p.IsVisible);
        p.Open();
        Assert.True(p.IsVisible);
        Assert.Equal(["Terminal", "Markets", "Settings"], Titles(p));

        var box = N<TextBox>(p, "QueryBox");
        box.Text = "chart";                                   // a keyword
        await TestEnv.Until(() => Titles(p).SequenceEqual(["Markets"]), 5, () => string.Join("|", Titles(p)));
        box.Text = "nvda";                                    // a ticker: its symbol commands
        await TestEnv.Until(() => Titles(p).SequenceEqual(["Chart NVDA", "Research NVDA"]), 5, () => string.Join("|", Titles(p)));
        box.Text = "btc-usd";
        await TestEnv.Until(() => Titles(p).FirstOrDefault() == "Chart BTC/USD", 5, () => string.Join("|", Titles(p)));
        box.Text = "zz qq";
        await TestEnv.Until(() => N<TextBlock>(p, "EmptyText").IsVisible, 5);
        Assert.Equal("Nothing matches “zz qq”.", N<TextBlock>(p, "EmptyText").Text);
        box.Text = "NVDA DCF";                                // "SYM FN" gives the function's row
        await TestEnv.Until(() => Titles(p).SequenceEqual(["DCF · Fair value of NVDA"]), 5, () => string.Join("|", Titles(p)));
        box.Text = "dcf nvda";                                // and "FN SYM"
        await TestEnv.Until(() => Titles(p).FirstOrDefault() == "DCF · Fair value of NVDA", 5);

        box.Text = "";
        await TestEnv.Until(() => Titles(p).Count == 3, 5);
        Key(box, Avalonia.Input.Key.Down);
        Key(box, Avalonia.Input.Key.Down);
        Key(box, Avalonia.Input.Key.Down);                    // stops on the last row
        Key(box, Avalonia.Input.Key.Up);
        Key(box, Avalonia.Input.Key.Enter);
        await TestEnv.Until(() => ran.Count == 1, 5);
        Assert.Equal(["Markets"], ran);
        Assert.False(p.IsVisible);

        p.Open();
        Key(N<TextBox>(p, "QueryBox"), Avalonia.Input.Key.Escape);
        Assert.False(p.IsVisible);
        Assert.Single(ran);
    }

    [AvaloniaFact]
    public async Task Tape_ScrollsTheWatchlistQuotes_AndASymbolClickOpensItsChart()
    {
        string? opened = null;
        var tape = new TickerTape { Watchlist = () => ["SPY", "BTC/USD", "ZZZZ"], OpenChart = s => { opened = s; return Task.CompletedTask; } };
        new Window { Width = 1200, Height = 200, Content = tape }.Show();
        List<Button> Items() => tape.GetVisualDescendants().OfType<Button>().ToList();
        await TestEnv.Until(() => Items().Count == 2, 30);     // the unknown symbol has no quote and no place
        var texts = Items().Select(b => string.Join(" ", b.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text))).ToList();
        Assert.Matches(@"^SPY \$[\d,]+\.\d\d [▲▼] [+-]?\d+\.\d\d%$", texts[0]);
        Assert.StartsWith("BTC/USD $", texts[1]);

        var strip = (Control)Items()[0].Parent!;
        double x0 = Canvas.GetLeft(strip) is var l && double.IsNaN(l) ? 0 : l;
        await TestEnv.Until(() => Canvas.GetLeft(strip) < x0, 5);  // it scrolls

        Click(Items()[1]);
        Assert.Equal("BTC/USD", opened);
    }

    [AvaloniaFact]
    public async Task Settings_SaveWritesAppsettings_AndReturnsTrue_CancelLeavesTheFile()
    {
        var path = BotEngineTests.Config(_ => { });
        var owner = new Window();
        owner.Show();

        var win = new SettingsWindow(path);
        var result = win.ShowDialog<bool>(owner);
        Assert.Equal("500", N<TextBox>(win, "MaxTradeBox").Text);
        N<TextBox>(win, "KeyIdBox").Text = "PKTEST";
        N<ComboBox>(win, "ModeBox").SelectedIndex = 1;
        N<CheckBox>(win, "CongressBox").IsChecked = true;
        N<TextBox>(win, "SecBox").Text = "THRONE owner@throne.test";
        N<TextBox>(win, "AiKeyBox").Text = "sk-ant-test";
        N<CheckBox>(win, "AutoStartBox").IsChecked = true;
        N<TextBox>(win, "MaxTradeBox").Text = "lots";
        Click(N<Button>(win, "SaveButton"));                 // a bad number keeps the dialog open
        Assert.Equal("Largest trade must be a number of 0 or more.", N<TextBlock>(win, "Msg").Text);
        Assert.False(result.IsCompleted);
        Assert.Equal("", BotConfig.Load(path).Alpaca.KeyId);

        N<TextBox>(win, "MaxTradeBox").Text = "750";
        Click(N<Button>(win, "SaveButton"));
        Assert.True(await result);
        var c = BotConfig.Load(path);
        Assert.Equal(("PKTEST", "DryRun", 750m, true), (c.Alpaca.KeyId, c.Mode, c.Risk.MaxTradeUsd, c.Congress.Enabled));
        Assert.Equal(("THRONE owner@throne.test", "sk-ant-test", true), (c.SecUserAgent, c.Ai.AnthropicApiKey, c.AutoStart));
        Assert.False(c.Scanner.AutoScan);                    // what the window doesn't show is kept
        Assert.Equal("DRY RUN", BotHost.Create(path, false, true).ModeLabel);

        var before = File.ReadAllText(path);
        win = new SettingsWindow(path);
        result = win.ShowDialog<bool>(owner);
        N<TextBox>(win, "KeyIdBox").Text = "OTHER";
        Click(N<Button>(win, "CancelButton"));
        Assert.False(await result);
        Assert.Equal(before, File.ReadAllText(path));
    }

    [AvaloniaFact]
    public void License_ABadKeyIsRefused_AndRemovingKeepsFree()
    {
        var view = new LicenseView();
        new Window { Width = 1000, Height = 800, Content = view }.Show();
        view.ShowLocked("Research");
        Assert.Equal("Research is a PRO feature. Enter a license key to unlock it.", N<TextBlock>(view, "SubText").Text);

        N<TextBox>(view, "KeyBox").Text = "THR1.eyJ0aWVyIjoiZ29kIiwib3duZXIiOiJtZSJ9.AAAA";
        Click(ButtonOf(view, "Activate"));
        Assert.StartsWith("Invalid key", N<TextBlock>(view, "Msg").Text);
        Assert.False(Licensing.IsPro);
        Assert.Equal("FREE version", N<TextBlock>(view, "TierText").Text);
        Assert.False(File.Exists(Path.Combine(BotHost.UserDataDir, "license.key")));

        Click(N<Button>(view, "DeactivateButton"));            // deactivating on a fresh user folder
        Assert.Equal("License removed from this PC.", N<TextBlock>(view, "Msg").Text);
        Assert.Equal(LicenseTier.Free, Licensing.Current.Effective);
        Assert.False(N<Button>(view, "DeactivateButton").IsVisible);
    }

    [AvaloniaFact]
    public async Task About_ShowsVersionLicenceModeAndData_AndOpensTheGuide()
    {
        var about = new AboutWindow("SIMULATED");
        about.Show();
        Assert.Equal("v" + AppInfo.Version, N<TextBlock>(about, "VersionText").Text);
        Assert.Equal("FREE", N<TextBlock>(about, "LicenseText").Text);
        Assert.Equal("SIMULATED", N<TextBlock>(about, "ModeText").Text);
        Assert.Equal("Runs from " + AppContext.BaseDirectory, N<TextBlock>(about, "InstallText").Text);
        Assert.Equal(BotHost.UserDataDir, N<TextBlock>(about, "DataText").Text);
        Assert.False(N<Button>(about, "InstallButton").IsVisible || N<Button>(about, "UninstallButton").IsVisible);
        Click(ButtonOf(about, "📖 Guide"));
        await TestEnv.Launched("https://docs.example/guide");
    }

    [AvaloniaFact]
    public async Task InstallOffer_OnLinux_InstallsNothing_AndNotNowRecordsNothing()
    {
        var owner = new Window();
        owner.Show();
        var win = new InstallWindow();
        var result = win.ShowDialog<bool>(owner);
        Click(N<Button>(win, "InstallButton"));
        Assert.False(result.IsCompleted);
        Click(ButtonOf(win, "Not now"));
        Assert.False(await result);
        Assert.False(Installer.IsInstalled || Installer.Declined || Directory.Exists(Installer.Dir));
    }
}
