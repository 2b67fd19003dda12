/*
 * Builds, in code, item templates for MainWindow: a log row with a time, a coloured level badge
 * and wrapping message text, and a horizontal panel of pill-shaped chips, each with a coloured dot
 * and a name. The templates bind by property name to whatever item becomes the data context, so
 * item types must expose Time, Level, LevelBg, LevelFg, Text, Dot and Name. Each property getter
 * returns a new template object on every read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The factory ignores its item and name-scope arguments, so the controls get their values only
    /// through bindings once the data context is set.
    /// </summary>
    private FuncDataTemplate<object> LogRowTemplate => new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var time = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 2, 10, 0),
            FontFamily = new FontFamily("Consolas,Menlo,monospace")
        };
        // Binding paths are plain strings resolved at runtime, so renaming a property on the item
        // type breaks the display without a compile error.
        time.Bind(TextBlock.TextProperty, new Binding("Time"));
        time.Classes.Add("muted");
        grid.Children.Add(time);

        var level = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(level, 1);
        // The badge colours come from each item, so the colour for each level is set by the item's
        // LevelBg and LevelFg values.
        level.Bind(Border.BackgroundProperty, new Binding("LevelBg"));
        var levelText = new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold };
        levelText.Bind(TextBlock.TextProperty, new Binding("Level"));
        levelText.Bind(TextBlock.ForegroundProperty, new Binding("LevelFg"));
        level.Child = levelText;
        grid.Children.Add(level);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        Grid.SetColumn(text, 2);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        grid.Children.Add(text);

        return grid;
    });

    /// <summary>
    /// Holds no instance state, so it is static; it lays the chips out side by side, 8 pixels
    /// apart.
    /// </summary>
    private static FuncTemplate<Panel?> ChipPanelTemplate =>
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 });

    private FuncDataTemplate<object> ChipTemplate => new((_, _) =>
    {
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#121821")),
            BorderBrush = this.FindResource("CardBorder") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 4, 10, 4)
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };

        var dot = new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(Shape.FillProperty, new Binding("Dot"));
        row.Children.Add(dot);

        var name = new TextBlock { FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        chip.Child = row;
        return chip;
    });
}
