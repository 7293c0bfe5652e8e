using Avalonia;
using Avalonia.Headless;
using Spectra_Viewer;

[assembly: AvaloniaTestApplication(typeof(Spectra_Viewer.Tests.TestApp))]

namespace Spectra_Viewer.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
