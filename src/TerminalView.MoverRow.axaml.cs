/*
 * Builds the layout for one quote row, a two-line grid whose text, colours, badge visibility and
 * tooltip all come from Avalonia bindings to the row's DataContext rather than from values set
 * here. The top line holds symbol, price, change and relative volume in four columns; the bottom
 * line spans all columns with a conditional badge followed by the name. No state is kept, so each
 * call yields an independent control tree.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>Live terminal view — quote rows (symbol, price, change, relative volume).</summary>
public partial class TerminalView : UserControl
{
    /// <summary>
    /// Returns a fresh control on every call, so trees are never shared. The bound property names
    /// (Symbol, Price, Change, ChangeFg, RelVol, RelVolFg, Smart, SmartTip, Name) must exist on the
    /// DataContext, since the bindings are looked up by name.
    /// </summary>
    private static Control BuildMoverRow()
    {
        // Only the second column is star-sized, so it takes whatever width the three fixed columns
        // leave. At a 300 px row, price gets 300 - 64 - 70 - 58 = 108 px. Both rows are Auto, so
        // the row height follows its content.
        return new Grid
                {
                    Margin = new Avalonia.Thickness(0, 4, 0, 4),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(64, GridUnitType.Pixel),
                        new ColumnDefinition(1, GridUnitType.Star),
                        new ColumnDefinition(70, GridUnitType.Pixel),
                        new ColumnDefinition(58, GridUnitType.Pixel),
                    },
                    RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
                    Children =
                    {
                        new TextBlock
                        {
                            // The indexer with ! attaches a binding instead of a fixed value. With
                            // no Grid.Column or Grid.Row set, this block falls in column 0 of row
                            // 0 by default.
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Symbol"),
                            FontWeight = Avalonia.Media.FontWeight.Bold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        },
                        new TextBlock { [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Price"),
                            FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        },
                        new TextBlock { [Grid.ColumnProperty] = 2,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Change"),
                            [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("ChangeFg"),
                            FontWeight = Avalonia.Media.FontWeight.Bold, FontSize = 12.0,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        },
                        new TextBlock { [Grid.ColumnProperty] = 3,
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("RelVol"),
                            [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("RelVolFg"),
                            FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        },
                        new StackPanel
                        {
                            [Grid.RowProperty] = 1, [Grid.ColumnSpanProperty] = 4,
                            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6,
                            Margin = new Avalonia.Thickness(0, 1, 0, 0),
                            Children =
                            {
                                new Avalonia.Controls.Border
                                {
                                    // When Smart is false, the badge is invisible and takes no
                                    // space in the horizontal StackPanel, so the name moves to the
                                    // start of the line. The name after it is cut with an ellipsis
                                    // at 260 px.
                                    [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("Smart"),
                                    Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromRgb(0x33, 0x28, 0x0F)),
                                    CornerRadius = new Avalonia.CornerRadius(4),
                                    Padding = new Avalonia.Thickness(4, 0, 4, 0),
                                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                    [!ToolTip.TipProperty] = new Avalonia.Data.Binding("SmartTip"),
                                    Child = new TextBlock
                                    {
                                        Text = "🔥 SMART MONEY",
                                        FontSize = 9, FontWeight = Avalonia.Media.FontWeight.Bold,
                                        Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromRgb(0xF5, 0xB8, 0x3D)),
                                    },
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name"),
                                    Classes = { "muted" }, FontSize = 11,
                                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                                    MaxWidth = 260,
                                },
                            },
                        },
                    },
                };
    }
}
