/*
 * Loads the application's XAML and, under a classic desktop lifetime, creates MainWindow as the
 * main window and installs a UI-thread exception handler before the framework setup finishes.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Spectra_Viewer.Views;

namespace Spectra_Viewer;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // Errors that the readers throw reach the user in a message box.
            Dispatcher.UIThread.UnhandledException += (sender, e) =>
            {
                MessageBox.Show(e.Exception.Message);
                // Marking the exception handled keeps it from ending the application, so the
                // window stays open after the message.
                e.Handled = true;
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
