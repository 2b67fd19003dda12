using Avalonia.Controls;

namespace TalnoVio.Desktop;

public partial class ResearchView : UserControl
{
}
