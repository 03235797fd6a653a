/*
 * Shows a borderless update-progress window built entirely in code. Callers on any thread set the
 * status text, report download percent with a total size, and switch to an applying state; each
 * update is queued to the UI thread through Dispatcher.InvokeAsync. Download speed is derived from
 * percent and total bytes, sampled at most every half second and smoothed, then shown with a
 * remaining-time estimate. After the native window handle exists, DWM attributes request dark mode
 * and a Mica backdrop.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace AnimateLauncher;

/// <summary>
/// Minimal Windows 11-styled update progress window with live speed and ETA.
/// </summary>
internal class UpdateProgressWindow : Window
{
    private readonly TextBlock _title;
    private readonly TextBlock _status;
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _details;
    /// <summary>
    /// Started on the first progress report, so speed timing starts with the download rather than
    /// when the window is created.
    /// </summary>
    private readonly Stopwatch _sw = new();
    /// <summary>
    /// These sampling fields are read and written only inside dispatcher callbacks, so they stay on
    /// the UI thread.
    /// </summary>
    private long _lastBytes;
    private double _lastSpeedTime;
    private double _smoothSpeed;

    public UpdateProgressWindow()
    {
        Title = "Animates";
        Width = 420;
        Height = 200;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Transparent;

        // A glass frame of -1 extends into the whole client area, and with the transparent
        // background this lets the DWM backdrop show through; CaptionHeight 0 leaves no caption
        // drag area.
        var chrome = new WindowChrome
        {
            GlassFrameThickness = new Thickness(-1),
            CaptionHeight = 0,
            CornerRadius = new CornerRadius(8),
            UseAeroCaptionButtons = false
        };
        WindowChrome.SetWindowChrome(this, chrome);

        var grid = new Grid { Margin = new Thickness(32, 24, 32, 24) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _title = new TextBlock
        {
            Text = "Updating Animates",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(235, 235, 245)),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(_title, 0);
        grid.Children.Add(_title);

        _status = new TextBlock
        {
            Text = "Checking for updates...",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromArgb(180, 235, 235, 245)),
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(_status, 1);
        grid.Children.Add(_status);

        _progressBar = new ProgressBar
        {
            Height = 4,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Foreground = new SolidColorBrush(Color.FromRgb(99, 102, 241)),
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(_progressBar, 2);
        grid.Children.Add(_progressBar);

        _details = new TextBlock
        {
            Text = "",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(120, 235, 235, 245))
        };
        Grid.SetRow(_details, 3);
        grid.Children.Add(_details);

        Content = grid;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyMica();
    }

    public void SetStatus(string text) => Dispatcher.InvokeAsync(() => _status.Text = text);

    public void ReportDownloadProgress(int percent, long totalBytes)
    {
        if (!_sw.IsRunning) _sw.Start();

        Dispatcher.InvokeAsync(() =>
        {
            _progressBar.Value = percent;
            _status.Text = $"Downloading update... {percent}%";

            double now = _sw.Elapsed.TotalSeconds;
            double dt = now - _lastSpeedTime;
            // Throttles sampling to half-second windows; the first report usually lands near zero
            // elapsed time, so it is skipped and only moves the bar.
            if (dt >= 0.5 && totalBytes > 0)
            {
                // Bytes are estimated from percent, e.g. 200,000,000 total at 50% gives
                // 100,000,000.
                long transferred = totalBytes * percent / 100;
                double speed = (transferred - _lastBytes) / dt;
                // Exponential smoothing keeps 70% of the old speed: old 1,000,000 B/s and new
                // 2,000,000 B/s give 1,300,000 B/s. A non-positive previous value is replaced
                // outright.
                _smoothSpeed = _smoothSpeed <= 0 ? speed : _smoothSpeed * 0.7 + speed * 0.3;
                _lastBytes = transferred;
                _lastSpeedTime = now;

                long remaining = totalBytes - transferred;
                string speedStr = FormatBytes((long)_smoothSpeed) + "/s";
                // ETA is remaining bytes over smoothed speed, e.g. 50,000,000 at 1,000,000 B/s
                // gives 50 s, shown as "50s".
                string eta = _smoothSpeed > 0
                    ? FormatTime(TimeSpan.FromSeconds(remaining / _smoothSpeed))
                    : "calculating...";

                _details.Text = speedStr + "  ·  " + eta + " remaining";
            }
        });
    }

    public void SetApplying()
    {
        Dispatcher.InvokeAsync(() =>
        {
            // In indeterminate mode the bar animates continuously and no longer reflects Value.
            _progressBar.IsIndeterminate = true;
            _status.Text = "Applying update...";
            _details.Text = "";
        });
    }

    #region Mica (Windows 11 backdrop)

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int value, int size);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

    private void ApplyMica()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle is zero until the HWND is created, which is why this runs from
        // OnSourceInitialized.
        if (hwnd == IntPtr.Zero) return;

        int dark = 1;
        // The size argument is 4 because each value is a 4-byte int.
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
        int mica = 2;
        // In DWM's system backdrop types, 2 selects the main-window Mica material.
        DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref mica, 4);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Binary thresholds: 1,572,864 bytes gives "1.5 MB", and KB values are shown without decimals.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F0} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):F1} MB";
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
    }

    /// <summary>
    /// 125 s gives "2m 5s", and 3,720 s gives "1h 2m"; anything under 5 s is reported loosely.
    /// </summary>
    private static string FormatTime(TimeSpan t)
    {
        if (t.TotalSeconds < 5) return "a few seconds";
        if (t.TotalSeconds < 60) return $"{(int)t.TotalSeconds}s";
        if (t.TotalSeconds < 3600) return $"{(int)t.TotalMinutes}m {t.Seconds}s";
        return $"{(int)t.TotalHours}h {t.Minutes}m";
    }

    #endregion
}
