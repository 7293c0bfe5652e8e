/*
 * Checks that a headless MainWindow shows and holds its Plot image and Info text box.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Spectra_Viewer.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void MainWindowOpens()
    {
        MainWindow window = new MainWindow();
        window.Show();
        Assert.True(window.IsVisible);
        Assert.NotNull(window.FindControl<Image>("Plot"));
        Assert.NotNull(window.FindControl<TextBox>("Info"));
    }
}
