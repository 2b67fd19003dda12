using Avalonia.Controls;
using Avalonia.Layout;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl {}
