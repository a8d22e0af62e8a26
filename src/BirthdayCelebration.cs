/*
 * Runs a once-a-day birthday effect when today's month and day match the stored birthday. It
 * records the date in settings and saves before playing a song and dropping animated confetti on
 * the given canvas. The song is copied once from an application resource into a cache file and
 * played through a static MediaPlayer that is closed when playback ends; any error during playback
 * is swallowed. The confetti pieces are removed by a one-shot timer after nine seconds.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FenvaTra;

internal static class BirthdayCelebration
{
    private static MediaPlayer? _player;

    public static void TryStart(Canvas canvas, LauncherSettings settings)
    {
        // Only an exact yyyy-MM-dd value counts, and the year is ignored. A 29 February birthday
        // matches only in leap years.
        if (!DateOnly.TryParseExact(settings.Birthday, "yyyy-MM-dd", out var birthday)) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        if (birthday.Month != today.Month || birthday.Day != today.Day || settings.LastBirthdayCelebrationDate == today.ToString("yyyy-MM-dd")) return;
        // The date is stored before the effects run, so a failed playback is not retried later
        // that day.
        settings.LastBirthdayCelebrationDate = today.ToString("yyyy-MM-dd");
        settings.Save();
        PlaySong();
        ThrowConfetti(canvas);
    }

    private static void PlaySong()
    {
        try
        {
            var cache = System.IO.Path.Combine(LauncherSettings.DataDirectory, "cache");
            Directory.CreateDirectory(cache);
            var song = System.IO.Path.Combine(cache, "Happy-Birfbday.mp3");
            // The resource is copied only when the file is missing; an existing file is reused as
            // it is.
            if (!File.Exists(song))
            {
                var resource = Application.GetResourceStream(new Uri("/Assets/Happy-Birfbday.mp3", UriKind.Relative));
                if (resource is null) return;
                using var output = File.Create(song);
                resource.Stream.CopyTo(output);
            }
            // The static field keeps the player referenced while it plays, and any earlier player
            // is closed first.
            _player?.Close();
            _player = new MediaPlayer { Volume = 0.75 };
            _player.MediaEnded += (_, _) =>
            {
                _player?.Close();
                _player = null;
            };
            _player.Open(new Uri(song, UriKind.Absolute));
            _player.Play();
        }
        catch
        {
        }
    }

    private static void ThrowConfetti(Canvas canvas)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        // Old content is cleared, and UpdateLayout makes ActualWidth and ActualHeight current
        // before they are read.
        canvas.Children.Clear();
        canvas.UpdateLayout();
        var random = new Random();
        var colors = new[] { "#FFC300", "#E43B24", "#5AAF6A", "#3B82A0", "#F5F5F5" }.Select(BrushFrom).ToArray();
        // The area is at least 800x600 even if the canvas is smaller or has not been measured yet.
        var width = Math.Max(800, canvas.ActualWidth);
        var height = Math.Max(600, canvas.ActualHeight);
        // Each of the 90 pieces starts 20 to 299 pixels above the top and falls to height + 40
        // over 3.5 to 6.5 seconds, after a delay of up to 1.6 seconds. Spinning starts at once,
        // and fading starts at 2.5 seconds.
        for (var index = 0; index < 90; index++)
        {
            var piece = new Rectangle { Width = random.Next(5, 11), Height = random.Next(9, 18), Fill = colors[random.Next(colors.Length)], RadiusX = 2, RadiusY = 2, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(random.Next(0, 360)) };
            Canvas.SetLeft(piece, random.NextDouble() * width);
            Canvas.SetTop(piece, -random.Next(20, 300));
            canvas.Children.Add(piece);
            var duration = TimeSpan.FromSeconds(3.5 + random.NextDouble() * 3.0);
            piece.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(height + 40, duration) { BeginTime = TimeSpan.FromMilliseconds(random.Next(0, 1600)), AccelerationRatio = .05 });
            ((RotateTransform)piece.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(random.Next(360, 1080), duration));
            piece.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, duration) { BeginTime = TimeSpan.FromSeconds(2.5) });
        }
        // The last fall ends by about 8.1 seconds (1.6 + 6.5), so clearing at 9 seconds removes
        // only pieces that have already landed.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            canvas.Children.Clear();
        };
        timer.Start();
    }

    private static SolidColorBrush BrushFrom(string value)
    {
        // The brush is frozen so all the pieces can share it.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze();
        return brush;
    }
}
