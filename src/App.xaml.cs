/*
 * Starts the app: it loads the settings, builds the cat overlay and the main window around one
 * shared settings service, and saves the settings when the app exits.
 */
using System.Windows;

namespace CatCompanion.Desktop;

public partial class App : Application
{
    public SettingsService SettingsService { get; private set; } = null!;
    public OverlayWindow? Overlay { get; private set; }
    public MainWindow? MainWindowInstance { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        SettingsService = new SettingsService();
        // Load runs before any window is built, because the overlay and the main window both take
        // the settings service in their constructors.
        SettingsService.Load();

        Overlay = new OverlayWindow(SettingsService);

        // The overlay is created even when the cat is disabled, so the main window always gets a
        // non-null overlay; it is only shown when CatEnabled is true.
        if (SettingsService.Settings.CatEnabled)
        {
            Overlay.Show();
        }

        MainWindowInstance = new MainWindow(SettingsService, Overlay);
        MainWindowInstance.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Release the tray icon before exiting; MainWindowInstance stays null if startup failed
        // before the main window was created.
        MainWindowInstance?.DisposeTray();
        SettingsService.Save();
        base.OnExit(e);
    }
}
