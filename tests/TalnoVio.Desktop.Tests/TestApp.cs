using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TalnoVio.Desktop.Tests.TestApp))]

namespace TalnoVio.Desktop.Tests;

/// <summary>The headless test application: the program's own App (App.axaml's brushes and styles), drawn with Skia so that
/// bitmaps the program renders itself (the Money studio's video slides) are real pictures.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
