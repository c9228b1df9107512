/*
 * Draws an animated cat on a transparent window that covers the whole virtual screen, and makes
 * the cat chase the mouse pointer. A 100 ms DispatcherTimer drives Tick. Tick measures the
 * distance to the cursor, then either runs the idle state machine in Idle or steps the cat toward
 * the pointer with a compass-direction sprite, and ends by placing the image through PositionCat.
 * Each settings change reruns ApplySettings, which reloads and optionally recolors the sprite
 * sheet, rebuilds the cache of 32-pixel frame tiles and redraws the current sprite.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CatCompanion.Desktop;

public partial class OverlayWindow : Window
{
    private readonly SettingsService _settingsService;
    private readonly DispatcherTimer _timer;
    private BitmapSource? _spriteSheet;
    private readonly Dictionary<string, BitmapSource[]> _frameCache = new();
    /// <summary>
    /// _catX and _catY hold the cat's center in screen units, not window-relative units;
    /// PositionCat converts them to canvas coordinates.
    /// </summary>
    private double _catX;
    private double _catY;
    /// <summary>
    /// _frameCount grows once per tick that gets past the disabled check, and it picks the walking
    /// frame, so a two-frame direction alternates on every tick.
    /// </summary>
    private int _frameCount;
    /// <summary>
    /// _idleTime counts idle ticks. It gates the random idle animations, and once the pointer moves
    /// away it sets how long the alert pose lasts.
    /// </summary>
    private int _idleTime;
    private string? _idleAnimation;
    private int _idleAnimationFrame;
    /// <summary>
    /// _currentSprite is remembered so ApplySettings can redraw the same sprite from the rebuilt
    /// cache.
    /// </summary>
    private string _currentSprite = "idle";

    /// <summary>
    /// Each name maps to (column, row) tile coordinates in the sprite sheet, one pair per animation
    /// frame. BuildFrameCache multiplies each pair by 32 to crop the tile, and the compass keys
    /// must match the strings Tick builds.
    /// </summary>
    private readonly Dictionary<string, (int X, int Y)[]> _sprites = new()
    {
        ["idle"] = [(3, 3)],
        ["alert"] = [(7, 3)],
        ["scratchSelf"] = [(5, 0), (6, 0), (7, 0)],
        ["scratchWallN"] = [(0, 0), (0, 1)],
        ["scratchWallS"] = [(7, 1), (6, 2)],
        ["scratchWallE"] = [(2, 2), (2, 3)],
        ["scratchWallW"] = [(4, 0), (4, 1)],
        ["tired"] = [(3, 2)],
        ["sleeping"] = [(2, 0), (2, 1)],
        ["N"] = [(1, 2), (1, 3)],
        ["NE"] = [(0, 2), (0, 3)],
        ["E"] = [(3, 0), (3, 1)],
        ["SE"] = [(5, 1), (5, 2)],
        ["S"] = [(6, 3), (7, 2)],
        ["SW"] = [(5, 3), (6, 1)],
        ["W"] = [(4, 2), (4, 3)],
        ["NW"] = [(1, 0), (1, 1)]
    };

    public OverlayWindow(SettingsService settingsService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        // Every later settings change reapplies size, opacity, shadow, click-through and
        // recoloring.
        _settingsService.SettingsChanged += (_, _) => ApplySettings();

        Loaded += (_, _) =>
        {
            // The starting center is read only after Loaded, because ActualWidth and ActualHeight
            // are zero before layout has run.
            ResetBounds();
            _catX = Left + (ActualWidth / 2);
            _catY = Top + (ActualHeight / 2);
            ApplySettings();
            NativeMethods.SetClickThrough(this, _settingsService.Settings.ClickThrough);
        };

        // The interval sets both the frame rate and the movement rate, since each moving tick
        // advances the cat by Speed units, or ten steps per second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public void EnableCat()
    {
        if (!IsVisible)
        {
            Show();
        }

        // EnableCat restarts the timer that DisableCat stopped.
        _timer.Start();
    }

    public void DisableCat()
    {
        _timer.Stop();
        Hide();
    }

    private void ResetBounds()
    {
        // The virtual-screen values span the bounding rectangle of all monitors, so the cat can
        // follow the pointer across screens. Tick calls this on every tick, so display changes are
        // picked up.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    private void ApplySettings()
    {
        var settings = _settingsService.Settings;
        Topmost = settings.AlwaysOnTop;
        CatImage.Width = settings.CatSize;
        CatImage.Height = settings.CatSize;
        CatImage.Opacity = settings.CatOpacity;
        CatImage.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = settings.ShadowOpacity <= 0 ? 0 : 2,
            ShadowDepth = settings.ShadowOpacity <= 0 ? 0 : 1,
            Direction = 315,
            Opacity = settings.ShadowOpacity,
            Color = Colors.Black
        };
        NativeMethods.SetClickThrough(this, settings.ClickThrough);
        // The sheet is reloaded on every change because recoloring is baked into its pixels. The
        // cache must be rebuilt after that, and SetSprite must run after the rebuild.
        _spriteSheet = LoadSpriteSheet(settings);
        BuildFrameCache();
        SetSprite(_currentSprite, _frameCount);
    }

    private BitmapSource? LoadSpriteSheet(AppSettings settings)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "oneko.gif");
        var decoder = new BitmapImage();
        decoder.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the file is not kept open afterwards.
        decoder.CacheOption = BitmapCacheOption.OnLoad;
        decoder.UriSource = new Uri(path, UriKind.Absolute);
        decoder.EndInit();
        decoder.Freeze();

        // Converting to Bgra32 gives a fixed 4-byte layout (blue, green, red, alpha) with a stride
        // of width*4, and both recolor passes index pixels by that layout.
        var converted = new FormatConvertedBitmap(decoder, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);

        if (settings.RecolorCat)
        {
            var fill = ParseColor(settings.CatFillColor, Colors.White);
            var outline = ParseColor(settings.OutlineColor, Colors.Black);
            var accent = ParseColor(settings.AccentColor, Colors.Red);

            // Transparent pixels are skipped and alpha is never changed. Example: a pixel with
            // luminance 133 blends with t = (133-90)/85 ≈ 0.51, about halfway from the outline
            // color to the fill color.
            for (var i = 0; i < pixels.Length; i += 4)
            {
                var a = pixels[i + 3];
                if (a == 0)
                {
                    continue;
                }

                var b = pixels[i];
                var g = pixels[i + 1];
                var r = pixels[i + 2];
                var luminance = (int)(0.299 * r + 0.587 * g + 0.114 * b);

                // The accent test comes before the luminance tests, so a reddish pixel such as
                // r=200, g=100, b=100 takes the accent color whatever its brightness.
                var isAccent = r > 170 && g < 180 && b < 200;
                Color pixelColor;
                if (isAccent)
                {
                    pixelColor = accent;
                }
                else if (luminance < 90)
                {
                    pixelColor = outline;
                }
                else if (luminance > 175)
                {
                    pixelColor = fill;
                }
                else
                {
                    pixelColor = Blend(outline, fill, Math.Clamp((luminance - 90) / 85.0, 0, 1));
                }

                pixels[i] = pixelColor.B;
                pixels[i + 1] = pixelColor.G;
                pixels[i + 2] = pixelColor.R;
            }
        }

        // This pass runs whether or not RecolorCat is set, and it comes after recoloring, so its
        // light-pixel test sees the recolored fill.
        RecolorAlertMarksRed(pixels, width, height);
        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Inside tile (7,3), the alert tile, an opaque dark pixel turns red if it lies in the marked
    /// band and no light cat pixel is within 3 pixels of it. Dark pixels that border light areas
    /// therefore stay unchanged.
    /// </summary>
    private static void RecolorAlertMarksRed(byte[] pixels, int width, int height)
    {
        const int alertColumn = 7;
        const int alertRow = 3;
        var originX = alertColumn * 32;
        var originY = alertRow * 32;

        int PixelIndex(int x, int y) =>
            ((y * width) + x) * 4;

        bool IsLightCatPixel(int x, int y)
        {
            // The bounds check lets the 7x7 neighborhood run past the sheet edges. Alpha below 80
            // counts as background.
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return false;
            }

            var index = PixelIndex(x, y);
            if (pixels[index + 3] < 80)
            {
                return false;
            }

            var b = pixels[index];
            var g = pixels[index + 1];
            var r = pixels[index + 2];
            return r > 165 && g > 165 && b > 165;
        }

        bool NearCatFill(int x, int y)
        {
            for (var dy = -3; dy <= 3; dy++)
            {
                for (var dx = -3; dx <= 3; dx++)
                {
                    if (IsLightCatPixel(x + dx, y + dy))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // The loops also stop at the sheet's width and height, so a sheet too small for the tile
        // is clipped rather than indexed past its end.
        for (var y = originY; y < originY + 32 && y < height; y++)
        {
            for (var x = originX; x < originX + 32 && x < width; x++)
            {
                var tileX = x - originX;
                var tileY = y - originY;
                var index = PixelIndex(x, y);
                if (pixels[index + 3] < 80)
                {
                    continue;
                }

                var b = pixels[index];
                var g = pixels[index + 1];
                var r = pixels[index + 2];
                var isDark = r < 95 && g < 95 && b < 95;
                // The band is the top 13 rows plus rows up to 23 in the left 9 or right 8 columns.
                // Example: tile pixel (3, 20) is in the band, while (15, 20) is not.
                var isAlertMark = tileY <= 12 || (tileY <= 23 && (tileX <= 8 || tileX >= 24));
                if (isDark && isAlertMark && !NearCatFill(x, y))
                {
                    // Blue and green are set to 55 and red to 255, and alpha is kept.
                    pixels[index + 0] = 55;
                    pixels[index + 1] = 55;
                    pixels[index + 2] = 255;
                }
            }
        }
    }

    private void BuildFrameCache()
    {
        // The cache is cleared first, so if there is no sheet it stays empty and SetSprite leaves
        // the image unchanged.
        _frameCache.Clear();
        if (_spriteSheet == null)
        {
            return;
        }

        foreach (var sprite in _sprites)
        {
            var frames = new List<BitmapSource>();
            foreach (var frame in sprite.Value)
            {
                var crop = new CroppedBitmap(_spriteSheet, new System.Windows.Int32Rect(frame.X * 32, frame.Y * 32, 32, 32));
                crop.Freeze();
                frames.Add(crop);
            }

            _frameCache[sprite.Key] = frames.ToArray();
        }
    }

    private static Color Blend(Color a, Color b, double t)
    {
        // The cast truncates the result. Example: x=0, y=255, t=0.5 gives 127.
        byte lerp(byte x, byte y) => (byte)(x + (y - x) * t);
        return Color.FromRgb(lerp(a.R, b.R), lerp(a.G, b.G), lerp(a.B, b.B));
    }

    private static Color ParseColor(string text, Color fallback)
    {
        try
        {
            // Any exception, whatever the input, yields the fallback color.
            return (Color)ColorConverter.ConvertFromString(text);
        }
        catch
        {
            return fallback;
        }
    }

    private void SetSprite(string name, int frame)
    {
        _currentSprite = name;
        // An unknown name or an empty frame list falls back to the idle frames, but _currentSprite
        // still records the requested name.
        if (!_frameCache.TryGetValue(name, out var frames) || frames.Length == 0)
        {
            frames = _frameCache.TryGetValue("idle", out var idle)
                ? idle
                : Array.Empty<BitmapSource>();
        }

        if (frames.Length == 0)
        {
            return;
        }

        // The frame number wraps modulo the frame count. Example: frame 5 on a two-frame sprite
        // shows index 1.
        CatImage.Source = frames[Math.Abs(frame) % frames.Length];
    }

    private void Tick()
    {
        // While the cat is disabled, ticks still fire but the position and sprite stay frozen.
        if (!_settingsService.Settings.CatEnabled)
        {
            return;
        }

        ResetBounds();
        NativeMethods.GetCursorPos(out var cursor);
        // GetCursorPos gives device pixels; the window's transform turns them into the
        // device-independent units that Left, Top and the cat position use under display scaling.
        var mouse = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.Transform(new Point(cursor.X, cursor.Y))
            ?? new Point(cursor.X, cursor.Y);

        _frameCount++;

        // A positive diffY means the cat sits below the pointer, so it must move up (north). A
        // positive diffX means it must move west.
        var diffX = _catX - mouse.X;
        var diffY = _catY - mouse.Y;
        var distance = Math.Sqrt((diffX * diffX) + (diffY * diffY));

        var settings = _settingsService.Settings;
        var speed = settings.Speed;
        // Within one step or within FollowDistance, the cat idles and does not move.
        if (distance < speed || distance < settings.FollowDistance)
        {
            Idle();
            PositionCat();
            return;
        }

        _idleAnimation = null;
        _idleAnimationFrame = 0;

        // The alert pose shows only after more than one idle tick. _idleTime is capped at 7 and
        // then counts down, so alert lasts at most 6 ticks before walking starts, and the count
        // stays at 1 while walking.
        if (_idleTime > 1)
        {
            SetSprite("alert", 0);
            _idleTime = Math.Min(_idleTime, 7);
            _idleTime--;
            PositionCat();
            return;
        }

        // A unit-vector component beyond ±0.5 adds its letter. Example: equal offsets give about
        // 0.707 on both axes, so "N" plus "W" makes "NW", matching a key in _sprites.
        var direction = "";
        direction += diffY / distance > 0.5 ? "N" : "";
        direction += diffY / distance < -0.5 ? "S" : "";
        direction += diffX / distance > 0.5 ? "W" : "";
        direction += diffX / distance < -0.5 ? "E" : "";
        if (string.IsNullOrWhiteSpace(direction))
        {
            direction = "S";
        }

        SetSprite(direction, _frameCount);
        // The cat steps Speed units along the unit vector toward the pointer.
        _catX -= (diffX / distance) * speed;
        _catY -= (diffY / distance) * speed;
        // Clamping the center by half the cat size keeps the whole image inside the window.
        _catX = Math.Clamp(_catX, Left + (settings.CatSize / 2.0), Left + Width - (settings.CatSize / 2.0));
        _catY = Math.Clamp(_catY, Top + (settings.CatSize / 2.0), Top + Height - (settings.CatSize / 2.0));
        PositionCat();
    }

    private void Idle()
    {
        _idleTime++;
        // After more than 10 idle ticks, each tick has a 1-in-200 chance to start an animation.
        // Sleeping is a 50/50 choice and is offered only when SleepAnimation is on.
        if (_idleTime > 10 && _idleAnimation is null && Random.Shared.Next(200) == 0)
        {
            _idleAnimation = _settingsService.Settings.SleepAnimation
                ? (Random.Shared.Next(2) == 0 ? "sleeping" : "scratchSelf")
                : "scratchSelf";
        }

        switch (_idleAnimation)
        {
            // Sleeping shows the tired pose for 8 ticks, then switches sleeping frames every 4
            // ticks, and ends once the counter passes 192 (about 19 seconds).
            case "sleeping" when _idleAnimationFrame < 8:
                SetSprite("tired", 0);
                break;
            case "sleeping":
                SetSprite("sleeping", _idleAnimationFrame / 4);
                if (_idleAnimationFrame > 4 * 48)
                {
                    ResetIdleAnimation();
                }
                break;
            case "scratchSelf":
                SetSprite("scratchSelf", _idleAnimationFrame);
                // Scratching steps one frame per tick through its 3 frames and ends after the
                // counter passes 9.
                if (_idleAnimationFrame > 9)
                {
                    ResetIdleAnimation();
                }
                break;
            default:
                SetSprite("idle", 0);
                // With no animation, the default case returns early, so the animation counter does
                // not advance.
                return;
        }

        _idleAnimationFrame++;
    }

    private void ResetIdleAnimation()
    {
        _idleAnimation = null;
        _idleAnimationFrame = 0;
    }

    private void PositionCat()
    {
        // The screen-space center becomes a window-relative top-left corner for the canvas.
        System.Windows.Controls.Canvas.SetLeft(CatImage, _catX - Left - (_settingsService.Settings.CatSize / 2.0));
        System.Windows.Controls.Canvas.SetTop(CatImage, _catY - Top - (_settingsService.Settings.CatSize / 2.0));
    }
}
