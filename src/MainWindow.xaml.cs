/*
 * Settings window and tray icon for the cat overlay. LoadControlsFromSettings copies the shared
 * settings object from SettingsService into the controls, and the change handlers copy control
 * values back and call NotifyChanged. The _loading flag keeps those handlers from writing while
 * the controls are being filled. The tray menu and the close handler use _exitRequested to tell a
 * real shutdown from a close that should only hide the window to the tray.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.IO;
using System.Windows.Forms;

namespace CatCompanion.Desktop;

public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly OverlayWindow _overlay;
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Starts true so that control events raised during InitializeComponent and the first load are
    /// ignored until LoadControlsFromSettings clears it.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// When set, Window_Closing lets the close go through; otherwise every close is cancelled and
    /// routed to the chooser dialog.
    /// </summary>
    private bool _exitRequested;

    public MainWindow(SettingsService settingsService, OverlayWindow overlay)
    {
        InitializeComponent();

        _settingsService = settingsService;
        _overlay = overlay;

        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "cat-companion.ico");
        // Any failure loading the file is swallowed, and the window keeps its default icon.
        try
        {
            if (File.Exists(iconPath))
            {
                Icon = BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
            }
        }
        catch
        {
        }

        // The tray falls back to the stock application icon when the file is missing or cannot be
        // read as an icon.
        var trayIconImage = System.Drawing.SystemIcons.Application;
        try
        {
            if (File.Exists(iconPath))
            {
                trayIconImage = new System.Drawing.Icon(iconPath);
            }
        }
        catch
        {
            trayIconImage = System.Drawing.SystemIcons.Application;
        }

        _trayIcon = new NotifyIcon
        {
            Text = "Cat Companion",
            Icon = trayIconImage,
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };

        _trayIcon.DoubleClick += (_, _) => ShowSettingsWindow();

        // Controls are filled before ShowPage so the first page opens with current values;
        // ShowPage("Cat") also animates to the 178 height.
        LoadControlsFromSettings();
        ShowPage("Cat");
    }

    public void DisposeTray()
    {
        // Hidden before disposal so the icon leaves the notification area.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Cat Companion", null, (_, _) => ShowSettingsWindow());
        menu.Items.Add("Toggle Cat", null, (_, _) => ToggleCat());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit Fully", null, (_, _) =>
        {
            // Set before Shutdown so the Closing event raised during shutdown is not cancelled.
            _exitRequested = true;
            System.Windows.Application.Current.Shutdown();
        });
        return menu;
    }

    private void ShowSettingsWindow()
    {
        // Show brings back a window hidden by the close handler, Normal undoes a minimize, and
        // Activate brings it to the front.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void LoadControlsFromSettings()
    {
        // Assigning slider, check box and text values raises their change events; without this
        // guard SaveSettingsFromControls would write back a mix of new and stale control values.
        _loading = true;
        var settings = _settingsService.Settings;

        // The button names the action that a click would take, so it reads "Disable Cat" while the
        // cat is enabled.
        ToggleCatButton.Content = settings.CatEnabled ? "Disable Cat" : "Enable Cat";
        ToggleCatButton.Background = new SolidColorBrush(settings.CatEnabled
            ? Color.FromRgb(32, 32, 32)
            : Color.FromRgb(30, 95, 60));
        StatusText.Text = settings.CatEnabled ? "RUNNING" : "OFF";
        StatusText.Foreground = new SolidColorBrush(settings.CatEnabled
            ? Color.FromRgb(230, 255, 238)
            : Color.FromRgb(255, 220, 220));
        StatusDot.Fill = new SolidColorBrush(settings.CatEnabled
            ? Color.FromRgb(30, 111, 69)
            : Color.FromRgb(239, 68, 68));
        StartWithWindowsCheck.IsChecked = settings.StartWithWindows;
        SizeSlider.Value = settings.CatSize;
        SpeedSlider.Value = settings.Speed;
        OpacitySlider.Value = settings.CatOpacity;
        // The "0" format rounds to a whole number, so a speed of 3.6 shows as "4".
        SpeedValueText.Text = $"{settings.Speed:0}";
        SizeValueText.Text = $"{settings.CatSize:0}";
        FillColorText.Text = settings.CatFillColor;
        OutlineColorText.Text = settings.OutlineColor;
        AccentColorText.Text = settings.AccentColor;
        ClickThroughCheck.IsChecked = settings.ClickThrough;
        AlwaysOnTopCheck.IsChecked = settings.AlwaysOnTop;
        SleepAnimationCheck.IsChecked = settings.SleepAnimation;
        RecolorCatCheck.IsChecked = settings.RecolorCat;
        RecolorToggleButton.Content = settings.RecolorCat ? "ON" : "OFF";
        RecolorToggleButton.Foreground = new SolidColorBrush(settings.RecolorCat
            ? Color.FromRgb(30, 111, 69)
            : Color.FromRgb(237, 237, 237));

        RefreshLabels();
        // Cleared last, so user edits from here on reach the save handlers.
        _loading = false;
    }

    private void RefreshLabels()
    {
        SizeLabel.Text = $"Size: {SizeSlider.Value:0}px";
        SpeedLabel.Text = $"Speed: {SpeedSlider.Value:0}";
        // Two decimals, so 0.85 shows as "Opacity: 0.85".
        OpacityLabel.Text = $"Opacity: {OpacitySlider.Value:0.00}";
    }

    private void ToggleCat_Click(object sender, RoutedEventArgs e) => ToggleCat();

    /// <summary>
    /// Called from both the window button and the tray menu. It flips the flag, starts or stops the
    /// overlay, notifies listeners, then reloads the controls so the button, status text and dot
    /// match.
    /// </summary>
    private void ToggleCat()
    {
        var settings = _settingsService.Settings;
        settings.CatEnabled = !settings.CatEnabled;
        if (settings.CatEnabled)
        {
            _overlay.EnableCat();
        }
        else
        {
            _overlay.DisableCat();
        }
        _settingsService.NotifyChanged();
        LoadControlsFromSettings();
    }

    /// <summary>
    /// Handled apart from SaveSettingsFromControls because it also changes the startup registration
    /// through StartupService, and SaveSettingsFromControls never touches StartWithWindows.
    /// </summary>
    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        var enabled = StartWithWindowsCheck.IsChecked == true;
        _settingsService.Settings.StartWithWindows = enabled;
        StartupService.SetStartWithWindows(enabled);
        _settingsService.NotifyChanged();
    }

    /// <summary>
    /// Two overloads share one name so the same handler can be attached to routed events and to
    /// TextChanged events.
    /// </summary>
    private void Setting_Changed(object sender, RoutedEventArgs e) => SaveSettingsFromControls();
    private void Setting_Changed(object sender, TextChangedEventArgs e) => SaveSettingsFromControls();

    /// <summary>
    /// Every tracked control is copied on each change, not only the one that fired. FollowDistance
    /// and ShadowOpacity are always reset to 48 and 0.20. Blank colour text falls back to the
    /// defaults, and other text is trimmed, so "  #00FF00 " is stored as "#00FF00".
    /// </summary>
    private void SaveSettingsFromControls()
    {
        if (_loading)
        {
            return;
        }

        var settings = _settingsService.Settings;
        settings.CatSize = SizeSlider.Value;
        settings.Speed = SpeedSlider.Value;
        settings.FollowDistance = 48;
        settings.CatOpacity = OpacitySlider.Value;
        settings.ShadowOpacity = 0.20;
        settings.CatFillColor = string.IsNullOrWhiteSpace(FillColorText.Text) ? "#FFFFFF" : FillColorText.Text.Trim();
        settings.OutlineColor = string.IsNullOrWhiteSpace(OutlineColorText.Text) ? "#111111" : OutlineColorText.Text.Trim();
        settings.AccentColor = string.IsNullOrWhiteSpace(AccentColorText.Text) ? "#FF5C78" : AccentColorText.Text.Trim();
        settings.ClickThrough = ClickThroughCheck.IsChecked == true;
        settings.AlwaysOnTop = AlwaysOnTopCheck.IsChecked == true;
        settings.SleepAnimation = SleepAnimationCheck.IsChecked == true;
        settings.RecolorCat = RecolorCatCheck.IsChecked == true;

        RefreshLabels();
        _settingsService.NotifyChanged();
    }

    /// <summary>
    /// Text that does not parse as a number under the current culture is ignored and leaves the
    /// slider as it was. A number outside the slider's range is clamped, so a value above Maximum
    /// becomes Maximum.
    /// </summary>
    private void SpeedText_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        if (double.TryParse(SpeedValueText.Text, out var value))
        {
            SpeedSlider.Value = Math.Clamp(value, SpeedSlider.Minimum, SpeedSlider.Maximum);
        }
    }

    /// <summary>
    /// Same parse-and-clamp rule as SpeedText_Changed, applied to the size slider.
    /// </summary>
    private void SizeText_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        if (double.TryParse(SizeValueText.Text, out var value))
        {
            SizeSlider.Value = Math.Clamp(value, SizeSlider.Minimum, SizeSlider.Maximum);
        }
    }

    /// <summary>
    /// This writes the setting directly rather than through the check box. The reload then updates
    /// both the check box and this button's ON/OFF text.
    /// </summary>
    private void RecolorToggle_Click(object sender, RoutedEventArgs e)
    {
        _settingsService.Settings.RecolorCat = !_settingsService.Settings.RecolorCat;
        _settingsService.NotifyChanged();
        LoadControlsFromSettings();
    }

    /// <summary>
    /// These are the same defaults that SaveSettingsFromControls uses for blank colour text, and
    /// recolouring is switched off with them.
    /// </summary>
    private void ResetColors_Click(object sender, RoutedEventArgs e)
    {
        var settings = _settingsService.Settings;
        settings.CatFillColor = "#FFFFFF";
        settings.OutlineColor = "#111111";
        settings.AccentColor = "#FF5C78";
        settings.RecolorCat = false;
        _settingsService.NotifyChanged();
        LoadControlsFromSettings();
    }

    /// <summary>
    /// Only the page whose name matches is shown and its tab highlighted; an unmatched name
    /// collapses all three pages and takes the 178 default height.
    /// </summary>
    private void ShowPage(string name)
    {
        CatPage.Visibility = name == "Cat" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = name == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = name == "About" ? Visibility.Visible : Visibility.Collapsed;

        var active = Color.FromRgb(30, 95, 60);
        var inactive = Color.FromRgb(23, 23, 23);
        var activeText = Color.FromRgb(240, 255, 245);
        var inactiveText = Color.FromRgb(215, 215, 215);
        CatTabButton.Background = new SolidColorBrush(name == "Cat" ? active : inactive);
        SettingsTabButton.Background = new SolidColorBrush(name == "Settings" ? active : inactive);
        AboutTabButton.Background = new SolidColorBrush(name == "About" ? active : inactive);
        CatTabButton.Foreground = new SolidColorBrush(name == "Cat" ? activeText : inactiveText);
        SettingsTabButton.Foreground = new SolidColorBrush(name == "Settings" ? activeText : inactiveText);
        AboutTabButton.Foreground = new SolidColorBrush(name == "About" ? activeText : inactiveText);
        var targetHeight = name switch
        {
            "Settings" => 390,
            "About" => 205,
            _ => 178
        };
        AnimateWindowHeight(targetHeight);
    }

    private void AnimateWindowHeight(double targetHeight)
    {
        // Caps the window just above 390, the tallest page height.
        MaxHeight = 430;
        var animation = new DoubleAnimation
        {
            From = Height,
            To = targetHeight,
            Duration = TimeSpan.FromMilliseconds(145),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // When the animation ends it is removed and the final height is set as a plain value.
        // Without this the finished animation would keep holding Height, and later height changes
        // would not take effect.
        animation.Completed += (_, _) =>
        {
            BeginAnimation(HeightProperty, null);
            Height = targetHeight;
        };
        BeginAnimation(HeightProperty, animation);
    }

    private void CatTab_Click(object sender, RoutedEventArgs e) => ShowPage("Cat");
    private void SettingsTab_Click(object sender, RoutedEventArgs e) => ShowPage("Settings");
    private void AboutTab_Click(object sender, RoutedEventArgs e) => ShowPage("About");

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is only called while the button is
        // pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the URL with the default handler; .NET Core defaults
        // it to false.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e) => OpenUrl("https://cat-companion.example/");

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_exitRequested)
        {
            return;
        }

        // The close is always cancelled first, and the modal chooser decides what happens.
        // Background hides the window while the tray icon stays. Exit sets the flag and shuts
        // down, so the Closing event that follows passes through. Any other choice leaves the
        // window open.
        e.Cancel = true;
        var chooser = new CloseChoiceWindow
        {
            Owner = this
        };
        chooser.ShowDialog();

        switch (chooser.Choice)
        {
            case CloseChoice.Background:
                Hide();
                break;
            case CloseChoice.Exit:
                _exitRequested = true;
                System.Windows.Application.Current.Shutdown();
                break;
        }
    }
}
