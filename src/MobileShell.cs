using Avalonia.Controls;

namespace TalnoVio.Desktop;

/// <summary>The single-view shell App shows when it runs under a single-view lifetime (Program.cs);
/// Program.Main starts the classic desktop lifetime, so this stays a plain view.</summary>
public sealed class MobileShell : UserControl
{
}
