/*
 * Enforces a single running instance per session with a named mutex, then installs a global
 * handler that logs and shows unhandled UI-thread exceptions without ending the app. Finally it
 * opens the main window, passing an optional launch file.
 */
using System.IO;
using System.Windows;
using Harbor.Client.Core;

namespace Harbor.Client;

public partial class App : Application
{
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The mutex is requested as initially owned, so `first` is false when another instance
        // already holds this name.
        _singleInstance = new Mutex(true, "Local\\Harbor.Client.SingleInstance", out var first);
        if (!first)
        {
            MessageBox.Show("Harbor가 이미 실행 중입니다.", "Harbor", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            ClientLog.Write($"처리되지 않은 오류: {args.Exception}");
            MessageBox.Show(args.Exception.Message, "Harbor 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after it is reported.
            args.Handled = true;
        };

        base.OnStartup(e);
        // Only the first argument that ends in .json and exists on disk is used; otherwise null is
        // passed.
        var launchFile = e.Args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        var window = new MainWindow(launchFile);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
