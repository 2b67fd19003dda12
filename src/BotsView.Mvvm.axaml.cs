/*
 * Avalonia view that, once loaded, asks its MainViewModel data context to ensure bots data exists.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TalnoVio.Desktop;

public partial class BotsView : UserControl
{
    public BotsView() => InitializeComponent();

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // A null or other type of data context is skipped.
        if (DataContext is MainViewModel vm)
            vm.EnsureBotsData();
    }
}
