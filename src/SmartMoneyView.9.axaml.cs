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
    /// <summary>
    /// Shows the CIK and quarter, for example "1067983 · Q3 2024" when Correlative is 3 and Year is
    /// 2024.
    /// </summary>
    public string Company => $"{_filing.Cik} · Q{_filing.Correlative} {_filing.Year}";
    /// <summary>
    /// Takes the first two characters of the ticker, or the whole ticker when it has two or fewer,
    /// so "AAPL" gives "AA" and "GE" stays "GE".
    /// </summary>
    public string Initials => _filing.Ticker.Length > 2 ? _filing.Ticker[..2] : _filing.Ticker;
    public string AvatarColor => AvatarColorFor(_filing.Ticker);
    public string Total => "";
    public string Who => $"{_filing.Company} · {_filing.Period:yyyy-MM-dd} · {_filing.SecClass}";
    public string Manager => _filing.Company;
    public string Filed => _filing.Period.ToString("yyyy-MM-dd");
    public bool Copying => false;
    /// <summary>
    /// A new brush is built from the hex string each time the binding reads this property.
    /// </summary>
    public IBrush AvatarBrush => new SolidColorBrush(Color.Parse(AvatarColor));

    /// <summary>
    /// Maps a ticker to one of eight fixed hex colours, so equal tickers share a colour within a
    /// run.
    /// </summary>
    private static string AvatarColorFor(string ticker)
    {
        string[] colors = ["#720e0e", "#b56815", "#2a8a4e", "#3b82f6", "#8a7a4a", "#c2725a", "#9a1d2a", "#1d2030"];
        int hash = ticker.GetHashCode();
        // The modulo below needs a non-negative value to give a valid index from 0 to 7.
        hash = hash < 0 ? -hash : hash;
        return colors[hash % colors.Length];
    }
}

public partial class SmartMoneyView : UserControl
{
    public SmartMoneyView()
    {
        InitializeComponent();
        Filings = [];
        // The view is its own binding source, so XAML bindings resolve against Filings and the
        // named controls here.
        DataContext = this;
    }

    /// <summary>All loaded 13F filings shared with the list.</summary>
    public ObservableCollection<SmartMoneyFilingView> Filings { get; }

    public Button EventsRefreshButton => this.FindControl<Button>("EventsRefreshButton")!;
    public ProgressBar EventsProgress => this.FindControl<ProgressBar>("EventsProgress")!;
    public ItemsControl EventsList => this.FindControl<ItemsControl>("EventsList")!;

    public event Action? RefreshRequested;

    /// <summary>Compact row: ticker, company and total, with the filer line below.</summary>
    internal static FuncDataTemplate<object> CompactRowTemplate { get; } = new((_, _) => BuildCompactRow());

    /// <summary>Manager row: avatar, name with copying badge, manager and filing date.</summary>
    internal static FuncDataTemplate<object> ManagerRowTemplate { get; } = new((_, _) => BuildManagerRow());

    private static Control BuildCompactRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 6, 0, 6)
        };

        var ticker = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        ticker.Bind(TextBlock.TextProperty, new Binding("Ticker"));
        grid.Children.Add(ticker);

        var company = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(company, 1);
        company.Bind(TextBlock.TextProperty, new Binding("Company"));
        grid.Children.Add(company);

        var total = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(total, 2);
        total.Bind(TextBlock.TextProperty, new Binding("Total"));
        // Follows the "Accent" resource, so the colour tracks theme changes.
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("Accent"));
        grid.Children.Add(total);

        var who = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        Grid.SetRow(who, 1);
        Grid.SetColumn(who, 1);
        Grid.SetColumnSpan(who, 2);
        who.Classes.Add("muted");
        who.Bind(TextBlock.TextProperty, new Binding("Who"));
        grid.Children.Add(who);

        return grid;
    }

    private static Control BuildManagerRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 8)
        };

        var initials = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

        var photo = new Image { Stretch = Stretch.UniformToFill };
        photo.Bind(Image.SourceProperty, new Binding("Photo"));

        var avatarContent = new Panel();
        avatarContent.Children.Add(initials);
        // Added after the initials, so the photo is drawn on top of them in the panel and covers
        // them wherever it renders.
        avatarContent.Children.Add(photo);

        var avatar = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            ClipToBounds = true,
            Child = avatarContent
        };
        // The circle's background is the ticker colour, and the photo sits on top of it when
        // shown.
        avatar.Bind(Border.BackgroundProperty, new Binding("AvatarBrush"));
        grid.Children.Add(avatar);

        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(details, 1);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var copyingBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF14321F)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "COPYING",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF22C55E))
            }
        };
        // The badge shows only when Copying is true.
        copyingBadge.Bind(Visual.IsVisibleProperty, new Binding("Copying"));
        header.Children.Add(copyingBadge);

        details.Children.Add(header);

        var manager = new TextBlock { FontSize = 11 };
        manager.Classes.Add("muted");
        manager.Bind(TextBlock.TextProperty, new Binding("Manager"));
        details.Children.Add(manager);

        grid.Children.Add(details);

        var filed = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(filed, 2);
        filed.Classes.Add("muted");
        filed.Bind(TextBlock.TextProperty, new Binding("Filed"));
        grid.Children.Add(filed);

        return grid;
    }

    public async Task LoadAsync()
    {
        var local = SmartMoneyService.LoadLocal();
        Filings.Clear();
        foreach (var f in local)
            Filings.Add(new SmartMoneyFilingView(f));
        // The list is bound to the same collection that RefreshAsync later clears and refills, so
        // a refresh updates the rows in place.
        EventsList.ItemsSource = Filings;
        // Stored filings win; the network fetch only runs when nothing is stored locally.
        if (local.Count > 0) return;
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var bridge = Program.Bridge;
        // Without a bridge there is no HTTP client, so the refresh ends quietly and the current
        // rows stay.
        if (bridge == null) return;
        // The service call runs on a worker thread, and after the await the collection is changed
        // back on the calling context. The progress value it returns is not used here.
        var (filings, progress) = await Task.Run(() => SmartMoneyService.RefreshAsync(bridge.HttpClient));
        // Existing rows are replaced wholesale rather than merged with the fetched ones.
        Filings.Clear();
        foreach (var f in filings)
            Filings.Add(new SmartMoneyFilingView(f));
    }

    private async void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second refresh from starting while one is running.
        EventsRefreshButton.IsEnabled = false;
        EventsProgress.IsIndeterminate = true;
        // The finally block re-enables the button and stops the progress bar even when the refresh
        // throws.
        try { await RefreshAsync(); }
        finally
        {
            EventsRefreshButton.IsEnabled = true;
            EventsProgress.IsIndeterminate = false;
        }
    }
}
