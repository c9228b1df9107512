/*
 * Checks that SettingsService writes defaults on first Load, raises SettingsChanged and saves when
 * NotifyChanged is called, and falls back to defaults for truncated JSON. Defaults are compared by
 * their serialized JSON text, so every serialized property must match.
 */
using System.Text.Json;

namespace CatCompanion.Desktop.Tests;

/// <summary>
/// SettingsService stores under ApplicationData, which on Linux is XDG_CONFIG_HOME; each test
/// points it at a new temporary folder.
/// </summary>
public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public SettingsServiceTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);

    private string SettingsPath => Path.Combine(_root, "Cat Companion", "settings.json");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void FirstLoadWritesDefaults()
    {
        var service = new SettingsService();
        service.Load();

        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath))!;
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(saved));
    }

    [Fact]
    public void ChangeIsAnnouncedAndPersists()
    {
        var service = new SettingsService();
        service.Load();
        var raised = 0;
        service.SettingsChanged += (_, _) => raised++;

        // Two property changes followed by one NotifyChanged must give a count of exactly one, so
        // setting properties alone must not raise the event.
        service.Settings.Speed = 7;
        service.Settings.CatFillColor = "#00FF00";
        service.NotifyChanged();

        Assert.Equal(1, raised);
        // A fresh instance reads from disk, so these values show that NotifyChanged saved the
        // file.
        var reloaded = new SettingsService();
        reloaded.Load();
        Assert.Equal(7, reloaded.Settings.Speed);
        Assert.Equal("#00FF00", reloaded.Settings.CatFillColor);
    }

    [Fact]
    public void BrokenFileLoadsDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Truncated JSON cannot be parsed; Load must still finish with defaults instead of
        // throwing.
        File.WriteAllText(SettingsPath, "{ \"Speed\": ");

        var service = new SettingsService();
        service.Load();

        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(service.Settings));
    }
}
