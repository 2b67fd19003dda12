/*
 * Avalonia user control whose constructor builds its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TalnoVio.Desktop;

public partial class ArenaView : UserControl
{
    /// <summary>
    /// Child controls from the markup exist only after InitializeComponent runs.
    /// </summary>
    public ArenaView() { InitializeComponent(); }
}
