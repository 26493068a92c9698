using System.Windows;
using QuadeRix;

namespace BelsaNo;

/// <summary>
/// One instance per user: a second start asks the first to show its window and exits. The elevated
/// restart (--elevated) waits for the instance that started it to let go.
/// </summary>
public partial class App : System.Windows.Application
{
    private SingleInstanceCoordinator? _instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instance = new SingleInstanceCoordinator();
        if (!_instance.TryAcquire(e.Args.Contains("--elevated")))
        {
            _instance.SignalPrimary();
            Shutdown();
            return;
        }
        var window = new MainWindow();
        MainWindow = window;
        _instance.StartListening(Dispatcher, () =>
        {
            if (!window.IsLoaded) return;
            if (!window.IsVisible) window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        });
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }
}
