/*
 * Starts the desktop client either as a one-shot worker or with its main window. A recognized
 * switch in the first argument runs the matching worker, then shuts the app down with the worker's
 * result as exit code, without opening a window. Otherwise closing the main window ends the app,
 * and a repair resume may be queued before it is shown.
 */
using System.Windows;

namespace NetworkQualification.Client;

/// <summary>Interaction logic for App.xaml</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DesktopTheme.Initialize(Resources);
        if (e.Args.Length > 0 && string.Equals(e.Args[0], "--belvoto-mode", StringComparison.OrdinalIgnoreCase))
        {
            // OnExplicitShutdown keeps the process alive while the worker is awaited, since no
            // window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // This mode takes an optional second argument; the modes below require exactly two.
            Shutdown(await BelvotoModeCoordinator.RunAsync(e.Args.Length == 2 ? e.Args[1] : null));
            return;
        }
        if (e.Args.Length == 2 && string.Equals(e.Args[0], "--bitlocker-scan", StringComparison.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await BitLockerInspector.RunElevatedWorkerAsync(e.Args[1]));
            return;
        }
        if (e.Args.Length == 2 && string.Equals(e.Args[0], "--srw-cleanup", StringComparison.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await CleanupLaunchCoordinator.RunElevatedWorkerAsync(e.Args[1]));
            return;
        }
        if (e.Args.Length == 2 && string.Equals(e.Args[0], "--screenagent-install", StringComparison.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await ScreenAgentInstallCoordinator.RunElevatedWorkerAsync(e.Args[1]));
            return;
        }

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new MissionControlWindow();
        MainWindow = window;
        // A repair resume is queued on a plain launch or when the arguments request a repair;
        // RequestedRepair supplies the value in both cases.
        if (e.Args.Length == 0 || RepairRestart.RequestedRepair(e.Args) is not null)
            window.QueueRepairResume(RepairRestart.RequestedRepair(e.Args));
        window.Show();
    }
}
