using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: AvaloniaTestApplication(typeof(Spectra_Viewer.Tests.TestApp))]

namespace Spectra_Viewer.Tests;

/// <summary>
/// The program's theme with a desktop lifetime, so that the message boxes open as windows
/// where a test can read them.
/// </summary>
public class TestApp : Application
{
    static readonly List<Window> Boxes = new();

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void RegisterServices()
    {
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, e) => Boxes.Add((Window)sender!));
        base.RegisterServices();
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The texts of the message boxes that are open, which it closes.
    /// </summary>
    public static string Messages()
    {
        Dispatcher.UIThread.RunJobs();
        string text = "";
        foreach (Window box in Boxes.Where(w => w is not MainWindow).ToList())
        {
            text += string.Join("\n", box.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text)) + "\n";
            box.Close();
            Boxes.Remove(box);
        }
        return text;
    }
}
