using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MochaStartupArguments arguments;
        try
        {
            arguments = MochaStartupArguments.Parse(e.Args);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "Mocha Messenger", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        var options = MochaClientOptionsStore.Load();
        if (options.UseRenderSafeUiMode)
        {
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        }

        // The tray keeps the program alive while the main window is hidden.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var mainWindow = new MainWindow(arguments, options);
        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
