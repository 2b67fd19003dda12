/*
 * Shows SEC 13F filings in an Avalonia list. SmartMoneyFilingView turns each filing record into
 * display strings and an avatar colour, and SmartMoneyView keeps one observable collection of
 * those wrappers as the list's source. LoadAsync fills it from SmartMoneyService.LoadLocal and
 * fetches over the network only when that returns nothing. RefreshAsync fetches through the
 * bridge's HTTP client and replaces the contents, and the refresh button wraps that call in a
 * disabled button and a spinning progress bar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalnoVio;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

/// <summary>Viewmodel wrapper for a single Edgar 13F filing, displayed in the list.</summary>
public class SmartMoneyFilingView(SmartMoneyFiling filing) : ViewModelBase
{
    private readonly SmartMoneyFiling _filing = filing;

    public string Photo => "avares://Throne/Desktop/Assets/jaltenia_profile.jpg";
    public string Ticker => _filing.Ticker;
    public string Name => _filing.Name;
    public string Company => $"{_filing.Cik} · Q{_filing.Correlative} {_filing.Year}";
    /// <summary>
    /// Tickers of up to two characters are used whole and longer ones are cut, so "MSFT" gives
    /// "MS".
    /// </summary>
    public string Initials => _filing.Ticker.Length > 2 ? _filing.Ticker[..2] : _filing.Ticker;
    public string AvatarColor => AvatarColorFor(_filing.Ticker);
    public string Total => "";
    public string Who => $"{_filing.Company} · {_filing.Period:yyyy-MM-dd} · {_filing.SecClass}";
    public string Manager => _filing.Company;
    public string Filed => _filing.Period.ToString("yyyy-MM-dd");
    public bool Copying => false;
    public IBrush AvatarBrush => new SolidColorBrush(Color.Parse(AvatarColor));

    private static string AvatarColorFor(string ticker)
    {
        string[] colors = ["#720e0e", "#b56815", "#2a8a4e", "#3b82f6", "#8a7a4a", "#c2725a", "#9a1d2a", "#1d2030"];
        int hash = ticker.GetHashCode();
        // Negative hashes are flipped so that the modulo below yields an index from 0 to 7.
        hash = hash < 0 ? -hash : hash;
        return colors[hash % colors.Length];
    }
}

public partial class SmartMoneyView : UserControl
{
    public SmartMoneyView()
    {
        InitializeComponent();
        // The collection exists before DataContext is set, so bindings never see a null Filings.
        Filings = [];
        DataContext = this;
    }

    /// <summary>All loaded 13F filings shared with the list.</summary>
    public ObservableCollection<SmartMoneyFilingView> Filings { get; }

    public Button EventsRefreshButton => this.FindControl<Button>("EventsRefreshButton")!;
    public ProgressBar EventsProgress => this.FindControl<ProgressBar>("EventsProgress")!;
    public ItemsControl EventsList => this.FindControl<ItemsControl>("EventsList")!;

    public event Action? RefreshRequested;

    public async Task LoadAsync()
    {
        var local = SmartMoneyService.LoadLocal();
        Filings.Clear();
        foreach (var f in local)
            Filings.Add(new SmartMoneyFilingView(f));
        EventsList.ItemsSource = Filings;
        // A non-empty local result ends loading here, so the network fetch runs only when nothing
        // is stored locally.
        if (local.Count > 0) return;
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var bridge = Program.Bridge;
        // Without a bridge the refresh does nothing and the list keeps its current items.
        if (bridge == null) return;
        // Task.Run keeps the fetch off the UI thread, and the collection updates after the await
        // run back on the caller's context.
        var (filings, progress) = await Task.Run(() => SmartMoneyService.RefreshAsync(bridge.HttpClient));
        Filings.Clear();
        foreach (var f in filings)
            Filings.Add(new SmartMoneyFilingView(f));
    }

    private async void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        EventsRefreshButton.IsEnabled = false;
        EventsProgress.IsIndeterminate = true;
        // The finally block re-enables the button and stops the spinner even when the refresh
        // throws.
        try { await RefreshAsync(); }
        finally
        {
            EventsRefreshButton.IsEnabled = true;
            EventsProgress.IsIndeterminate = false;
        }
    }
}
