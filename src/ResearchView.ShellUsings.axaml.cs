using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class ResearchView : UserControl
{
}
