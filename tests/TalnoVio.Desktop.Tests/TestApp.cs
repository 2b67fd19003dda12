using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TalnoVio.Desktop.Tests.TestApp))]

namespace TalnoVio.Desktop.Tests;

/// <summary>The headless test application: the program's own App (App.axaml's brushes and styles).</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
