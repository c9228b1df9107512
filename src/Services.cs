/*
 * Stores AppSettings as indented JSON in a "Cat Companion" folder under the user's application
 * data, and adds or removes the app in the current user's Windows Run registry key.
 * SettingsService keeps one Settings object that callers change and then announce through
 * NotifyChanged. NotifyChanged saves to disk before raising SettingsChanged. Until Load runs,
 * Settings holds defaults.
 */
using System.Text.Json;

namespace CatCompanion.Desktop;

public sealed class SettingsService
{
    private readonly string _settingsPath;

    public event EventHandler? SettingsChanged;

    public AppSettings Settings { get; private set; } = new();

    public SettingsService()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cat Companion");
        Directory.CreateDirectory(directory);
        _settingsPath = Path.Combine(directory, "settings.json");
    }

    public void Load()
    {
        if (!File.Exists(_settingsPath))
        {
            // On first run the defaults are written so the file exists afterwards.
            Settings = new AppSettings();
            Save();
            return;
        }

        try
        {
            var json = File.ReadAllText(_settingsPath);
            // A file containing only JSON null deserializes to null and falls back to defaults.
            Settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // The next save writes the defaults over the file, so a file that no longer parses is
            // first kept beside it as settings.json.bak.
            File.Copy(_settingsPath, _settingsPath + ".bak", overwrite: true);
            Settings = new AppSettings();
        }
        catch
        {
            // Any other failure, such as an unreadable file, also resets to defaults, with no
            // backup kept.
            Settings = new AppSettings();
        }
    }

    public void Save()
    {
        var json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_settingsPath, json);
    }

    public void NotifyChanged()
    {
        // Saving comes first, so the file holds the change before any listener runs.
        Save();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}

public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "Cat Companion";

    public static void SetStartWithWindows(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // A missing Run key makes this a silent no-op.
        if (key == null)
        {
            return;
        }

        if (enabled)
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                // The path is quoted so an install location containing spaces still launches.
                key.SetValue(AppName, $"\"{exePath}\"");
            }
        }
        else
        {
            // Removing a value that is not present is not an error.
            key.DeleteValue(AppName, throwOnMissingValue: false);
        }
    }
}
