using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalnoVio.Core;

namespace TalnoVio.Desktop;

public partial class DirtyMoneyView : UserControl
{
}
