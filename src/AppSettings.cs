/*
 * A settings model shared across the whole app, with a default value for every property.
 */
namespace CatCompanion.Desktop;

/// <summary>
/// 앱 전체에서 공유되는 설정 모델
/// </summary>
public sealed class AppSettings
{
    public bool CatEnabled { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public string Theme { get; set; } = "Dark"; // "Dark" 또는 "Light"
    public double CatSize { get; set; } = 36;
    public double Speed { get; set; } = 14;
    public double FollowDistance { get; set; } = 48;
    public double CatOpacity { get; set; } = 1.0;
    public double ShadowOpacity { get; set; } = 0.2;
    public bool RecolorCat { get; set; }
    public string CatFillColor { get; set; } = "#FFFFFF";
    public string OutlineColor { get; set; } = "#111111";
    public string AccentColor { get; set; } = "#FF5C78";
    public bool ClickThrough { get; set; } = true;
    public bool AlwaysOnTop { get; set; } = true;
    public bool SleepAnimation { get; set; } = true;

    /// <summary>
    /// The comparison ignores case, so "dark" or "DARK" also count as dark; "Light", a typo or any
    /// other value gives false.
    /// </summary>
    public bool IsDarkTheme => Theme.Equals("Dark", StringComparison.OrdinalIgnoreCase);
}
