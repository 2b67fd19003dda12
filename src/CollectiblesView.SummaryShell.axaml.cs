using Avalonia.Controls;

namespace TalnoVio.Desktop;

/// <summary>
/// Turns the dashboard into a collector toolkit:
/// • Restock + price-drop MONITOR — paste a product page, it checks politely in the background and
///   notifies you the moment the item goes in stock or drops under your price.
/// • Sneaker drops — release news, hyped pairs and release calendars.
/// • Card market values — Pokémon and Magic with marketplace links and per-card price alerts.
/// </summary>
public partial class CollectiblesView : UserControl
{
}
