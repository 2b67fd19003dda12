using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>Smart Money tab — follow elite / whale traders as an idea stream.</summary>
public partial class SmartMoneyView : UserControl
{
    /// <summary>
    /// Builds the view from its XAML markup, so controls declared there exist once the constructor
    /// returns.
    /// </summary>
    public SmartMoneyView() => InitializeComponent();

    /// <summary>
    /// Loads the markup onto this instance at runtime.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
