/*
 * Draws an animated winter scene: two swaying images, drifting mist and 100 snowflakes. Every
 * position is computed in OnRender from the stopwatch's elapsed time, not from stored per-frame
 * state. While motion runs, a 40 ms timer forces a redraw about 25 times a second. SetMotion(true)
 * must be called to start the animation; unloading the element stops it, and restarting resumes
 * from the paused time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DallaVio.Launcher;

public sealed class WinterWeather : FrameworkElement
{
    /// <summary>
    /// Each flake holds X and Y as fractions of the size in [0,1), a depth that scales speed, size
    /// and opacity, and a phase that offsets its side-to-side sway.
    /// </summary>
    private readonly (double X, double Y, double Depth, double Phase)[] snow;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly Stopwatch clock = new();
    private readonly BitmapImage pine = ReadImage("pine.png");
    private readonly BitmapImage ridge = ReadImage("ridge.png");
    private readonly RadialGradientBrush mist = new(Color.FromArgb(32, 198, 213, 250), Colors.Transparent);
    /// <summary>
    /// Six opacity levels, with alpha values from 80 up to 225 in steps of 29; deeper flakes use
    /// the more opaque ones.
    /// </summary>
    private readonly SolidColorBrush[] snowBrushes = Enumerable.Range(0, 6)
        .Select(index => new SolidColorBrush(Color.FromArgb((byte)(80 + index * 29), 237, 247, 255)))
        .ToArray();

    public WinterWeather()
    {
        // A fixed seed gives each instance the same flake layout.
        var random = new Random(2027);
        // Squaring the random value skews depth toward its 0.16 minimum, so there are more small,
        // slow flakes than near ones.
        snow = Enumerable.Range(0, 100)
            .Select(_ => (random.NextDouble(), random.NextDouble(), 0.16 + 0.84 * Math.Pow(random.NextDouble(), 2), random.NextDouble() * Math.PI * 2))
            .ToArray();
        mist.Freeze();
        foreach (var brush in snowBrushes)
        {
            brush.Freeze();
        }

        // The timer only invalidates the element; the actual drawing happens in OnRender.
        timer.Tick += (_, _) => InvalidateVisual();
        Unloaded += (_, _) => SetMotion(false);
    }

    private static BitmapImage ReadImage(string file)
    {
        var image = new BitmapImage(new Uri("pack://application:,,,/Assets/Winter/" + file));
        image.Freeze();
        return image;
    }

    public void SetMotion(bool running)
    {
        if (running)
        {
            clock.Start();
            timer.Start();
        }
        else
        {
            timer.Stop();
            clock.Stop();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Snapshot of the elapsed time; every motion term below derives from this one value.
        var t = clock.Elapsed.TotalSeconds;
        if (width == 0 || height == 0) return;
        // The sum of two sines gives an irregular gust of up to about ±0.77 degrees, shared by the
        // images and the snow.
        var gust = Math.Sin(t * 0.57) * 0.52 + Math.Sin(t * 0.94) * 0.25;
        void Sway(BitmapImage image, Rect bounds, double phase)
        {
            // The rotation pivots on the bottom centre of the image, so the base stays fixed while
            // the top sways; the angle is in degrees.
            dc.PushTransform(new RotateTransform(gust + 0.45 * Math.Sin(t * 1.4 + phase), bounds.Left + bounds.Width / 2, bounds.Bottom));
            dc.DrawImage(image, bounds);
            dc.Pop();
        }
        // Image bounds are fractions of the current size, so the scene scales with the element.
        Sway(pine, new(0, height * .52977, width * .11325, height * .43013), 0);
        Sway(ridge, new(width * .38367, height * .47023, width * .08511, height * .17011), 1);
        for (var index = 0; index < 3; index++)
        {
            // Three mist patches stacked lower on the element, each drifting horizontally on its
            // own phase.
            dc.DrawEllipse(mist, null, new(width * (.09 + index * .1 + .04 * Math.Sin(t * .22 + index)), height * (.52 + index * .065)), width * .14, height * .033);
        }
        foreach (var (x, y, depth, phase) in snow)
        {
            // Horizontal drift grows with time at a speed set by depth, plus a per-flake wobble
            // and the shared gust.
            var fall = t * (7 + depth * 22) + Math.Sin(t * .55 + phase) * 9 + gust * depth * 14;
            // The modulo wraps the flake across a band from -3 to width+3; adding width keeps the
            // dividend positive against small negative sway terms. For example, with width 800, x
            // .5 and fall 10: (400+10+800) % 806 - 3 = 401.
            var offset = (x * width + fall + width) % (width + 6) - 3;
            // The same wrap sends flakes that fall past the bottom back to the top.
            var descend = (y * height + t * (7 + depth * 25)) % (height + 6) - 3;
            // Depth picks the brush and the size; depth .5 uses brush 2 with radii .88 by 1.125.
            dc.DrawEllipse(snowBrushes[(int)(depth * 5)], null, new(offset, descend), .38 + depth, .5 + 1.25 * depth);
        }
    }
}
