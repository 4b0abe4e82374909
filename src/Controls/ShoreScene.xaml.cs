/*
 * Animates a shore panorama with four drifting gulls and swaps the artwork when the clock moves
 * into another part of the day. A DispatcherTimer ticking every 50 ms sets gull positions from a
 * Stopwatch, and when more than 30 seconds of running time have passed it checks the phase again.
 * The timer and stopwatch run only while the control is loaded and visible and its window is
 * visible and not minimized; loading subscribes to that window's events and unloading removes
 * them. A phase change cross-fades the new artwork over three seconds, then restyles the gulls,
 * increments ArtworkVersion and raises ArtworkChanged. Artwork is built once per phase and cached
 * in a static dictionary shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using System.Windows.Threading;

namespace BeldeMex.Controls;

public partial class ShoreScene : UserControl
{
    /// <summary>
    /// Background priority lets input and layout work run ahead of the animation ticks.
    /// </summary>
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Counts only playing time, because it is stopped whenever playback pauses, so gulls resume
    /// where they were instead of jumping ahead.
    /// </summary>
    private readonly Stopwatch elapsed = new();
    /// <summary>
    /// Slide moves a gull, Flap squashes it vertically for the wing beat, and Shape is recolored on
    /// each phase change.
    /// </summary>
    private readonly List<(TranslateTransform Slide, ScaleTransform Flap, Path Shape)> gulls = [];
	    /// <summary>
	    /// The window whose events are subscribed, kept so the handlers can later be removed from
	    /// that same instance.
	    /// </summary>
	    private Window? owner;
    /// <summary>
    /// Stopwatch seconds at the last periodic phase check.
    /// </summary>
    private double lastPhaseCheck;
    /// <summary>
    /// Set during a cross-fade so later checks cannot start a second fade on top of it.
    /// </summary>
    private bool transitioning;

    public DayPhase Phase { get; private set; }

    /// <summary>
    /// Increments after each completed swap, so a listener can tell that the image has changed.
    /// </summary>
    public int ArtworkVersion { get; private set; }

    public event EventHandler? ArtworkChanged;

	    private static readonly Dictionary<DayPhase, DrawingImage> Artworks = [];

    public ShoreScene()
    {
        InitializeComponent();

        // The first phase is shown without a fade. StyleGulls reads Phase and needs AddGulls to
        // have created the shapes, so this order matters.
        Phase = CurrentPhase();
        Panorama.Source = Artwork(Phase);
        AddGulls();
        StyleGulls();

        // Bound to the control's Dispatcher so Tick runs on the UI thread. UpdatePlayback starts
        // it, not the constructor.
        timer = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += OnTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnVisibilityChanged;
    }

    /// <summary>
    /// Hours 5 to 9 give Morning, 10 to 16 Day, 17 to 20 Evening, and 21 to 4 Night. For example,
    /// 04:59 is Night and 05:00 is Morning.
    /// </summary>
    public static DayPhase PhaseAt(DateTime time) => time.Hour switch
    {
        >= 5 and < 10 => DayPhase.Morning,
        >= 10 and < 17 => DayPhase.Day,
        >= 17 and < 21 => DayPhase.Evening,
        _ => DayPhase.Night
    };

    private static DayPhase CurrentPhase() => PhaseAt(DateTime.Now);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // The control can load again under a different window, so the subscriptions move only when
        // the window has changed.
        if (!ReferenceEquals(owner, window))
        {
            DetachOwner();
            owner = window;
            if (owner is not null)
            {
                owner.StateChanged += OnWindowStateChanged;
                owner.IsVisibleChanged += OnVisibilityChanged;
            }
        }
        UpdatePlayback();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        timer.Stop();
        elapsed.Stop();
        // Drops the window subscriptions so that window no longer calls back into an unloaded
        // control.
        DetachOwner();
    }

    private void DetachOwner()
    {
        if (owner is null)
        {
            return;
        }

        owner.StateChanged -= OnWindowStateChanged;
        owner.IsVisibleChanged -= OnVisibilityChanged;
        owner = null;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e) => UpdatePlayback();

    private void OnVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e) => UpdatePlayback();

    private void UpdatePlayback()
    {
        // All four conditions must hold. A null owner counts as not visible. CheckPhase runs
        // before the timer restarts so that a phase change that happened while paused starts
        // fading at once.
        if (IsLoaded && IsVisible && owner?.IsVisible == true && owner.WindowState != WindowState.Minimized)
        {
            CheckPhase();
            elapsed.Start();
            timer.Start();
        }
        else
        {
            timer.Stop();
            elapsed.Stop();
        }
    }

	    public static DrawingImage Artwork(DayPhase phase)
		{
            // On the first request the image is built and stored. Later requests return the same
            // frozen instance.
            if (!Artworks.TryGetValue(phase, out DrawingImage? artwork)) {
                artwork = Artworks[phase] = CreatePanorama(phase);
            }
			return artwork;
		}

	    public static DrawingImage CreatePanorama(DayPhase phase = DayPhase.Evening)
	    {
	        var panorama = new BitmapImage(new Uri("pack://application:,,,/BeldeMex;component/Resources/shore-panorama.png"));
	        // Freezing makes the image unmodifiable, so it can be shared through the static cache.
	        panorama.Freeze();
	
	        var drawing = new ImageDrawing(panorama, new Rect(0, 0, 1600, 900));
	        drawing.Freeze();
	
        var scene = new DrawingImage(drawing);
        scene.Freeze();
        return scene;
	    }

    /// <summary>
    /// Compares the clock with Phase and, if they differ, fades the new artwork in on PanoramaNext.
    /// </summary>
    private void CheckPhase()
    {
        var phase = CurrentPhase();
        if (phase == Phase || transitioning)
        {
            return;
        }

        transitioning = true;
        PanoramaNext.Source = Artwork(phase);
        // Animates opacity from 0 to 1 over 3 s with a sine ease.
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(3)) { EasingFunction = new SineEase() };
        fade.Completed += (_, _) =>
        {
            Panorama.Source = PanoramaNext.Source;
            // Removing the animation first is required: otherwise the held end value of 1 would
            // override the Opacity of 0 set next.
            PanoramaNext.BeginAnimation(OpacityProperty, null);
            PanoramaNext.Opacity = 0;
            PanoramaNext.Source = null;
            // Phase changes only after the fade ends, so StyleGulls and ArtworkChanged listeners
            // see the new phase together with the final image.
            Phase = phase;
            StyleGulls();
            transitioning = false;
            ArtworkVersion++;
            ArtworkChanged?.Invoke(this, EventArgs.Empty);
        };
        PanoramaNext.BeginAnimation(OpacityProperty, fade);
    }

    // Four gulls cross the scene, slow and out of step.
    private void AddGulls()
    {
        // A shallow W, 24 units wide and centered on the origin, so scaling keeps each gull
        // centered on its position.
        var glide = Geometry.Parse("M -12,-3 L -8,-5 L -4,-4 L 0,0 L 4,-4 L 8,-5 L 12,-3");
        glide.Freeze();
        for (int bird = 0; bird < 4; bird++)
        {
            // Sizes are 0.55, 0.67, 0.79 and 0.91 for gulls 0 to 3.
            var scale = new ScaleTransform(0.55 + bird * 0.12, 0.55 + bird * 0.12);
            // These starting points equal OnTick's formula at zero seconds, because 780 - 40 =
            // 740.
            var slide = new TranslateTransform(740 + bird * 95, 270 + (bird % 3) * 30);
            var shape = new Path { Data = glide, StrokeThickness = 2.5, RenderTransform = new TransformGroup { Children = { scale, slide } } };
            Birds.Children.Add(shape);
            gulls.Add((slide, scale, shape));
        }
    }

    private void StyleGulls()
    {
        // At Night the opacity is 0, which hides the gulls. Other phases share one ink and differ
        // only slightly in opacity.
        var (ink, opacity) = Phase switch
        {
            DayPhase.Morning => ("#5E97AA", 0.75),
            DayPhase.Day => ("#5E97AA", 0.80),
            DayPhase.Night => ("#C8D4E0", 0.00),
            _ => ("#5E97AA", 0.72)
        };
        foreach (var (_, _, shape) in gulls)
        {
            shape.Stroke = Brush(ink);
            shape.Opacity = opacity;
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var seconds = elapsed.Elapsed.TotalSeconds;
        if (seconds - lastPhaseCheck > 30)
        {
            lastPhaseCheck = seconds;
            CheckPhase();
        }

        for (int bird = 0; bird < gulls.Count; bird++)
        {
            var (slide, flap, _) = gulls[bird];
            // Each gull moves 5.5 + 0.45 × bird units per second and wraps every 1800, so X runs
            // from -40 to 1760. For example, gull 1 at 10 s: (875 + 59.5) % 1800 - 40 = 894.5.
            slide.X = (780 + bird * 95 + seconds * (5.5 + bird * 0.45)) % 1800 - 40;
            // Rows are 270, 300, 330 and 270 (from bird % 3), with a bob of ±9.
            slide.Y = 270 + (bird % 3) * 30 + Math.Sin(seconds * 0.28 + bird) * 9;
            // Wing squash varies between 0.4 and 1.0 of the base scale. A 1.8 rad offset per gull
            // keeps the wing beats out of step.
            flap.ScaleY = (0.55 + bird * 0.12) * (0.7 + 0.3 * Math.Sin(seconds * 1.5 + bird * 1.8));
        }
    }

    /// <summary>
    /// Takes WPF color strings such as #RRGGBB or #AARRGGBB.
    /// </summary>
    private static Color Parse(string color) => (Color)ColorConverter.ConvertFromString(color);

    private static SolidColorBrush Brush(string color) => Brush(Parse(color));

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush Gradient(params string[] colors)
    {
        // A vertical gradient, from top to bottom.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        for (int i = 0; i < colors.Length; i++)
        {
            // Stops are evenly spaced. With four colors, the offsets are 0, 1/3, 2/3 and 1.
            brush.GradientStops.Add(new GradientStop(Parse(colors[i]), i / (double)(colors.Length - 1)));
        }
        brush.Freeze();
        return brush;
    }

    private static RadialGradientBrush Glow(string color)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(Parse(color), 0));
        // Starts at full color in the center and fades to transparent at the rim.
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        brush.Freeze();
        return brush;
    }

    private sealed record Look(
        string[] Sky, string[] Lake, double MulR, double MulG, double MulB, string Tint, double TintAmount,
        string CloudTint, double CloudMix, Point Sun, double SunSize, string SunColor, string SunGlow,
        Size GlowRadius, bool HorizonBands, bool Moon, string GlintNear, string GlintFar, double GlintWidth,
        int ExtraStars, double LitWindows, bool Lamps, bool Mist);

    /// <summary>
    /// Evening and any phase not listed fall to the last branch, whose multipliers are 1.00 and
    /// whose tint amounts are 0.
    /// </summary>
    private static Look LookFor(DayPhase phase) => phase switch
    {
        DayPhase.Morning => new(["#46647D", "#93A6B0", "#E3B9A4", "#F6D5B1"], ["#C9B3A0", "#8C9E98", "#4F7478", "#2B5058"],
            0.97, 0.97, 1.02, "#F2D7C8", 0.10, "#F8DCCB", 0.35,
            new Point(1118, 380), 0.9, "#FFF4DA", "#60FFE0C0", new Size(430, 300), HorizonBands: true, false,
            "#90FFDCC0", "#45F5C8A8", 1.0, 0, 0.05, Lamps: false, Mist: true),
        DayPhase.Day => new(["#3F7CB0", "#6FA6CF", "#A9CDE0", "#D6E7E6"], ["#9DB8B4", "#6F9AA0", "#3F7480", "#24525E"],
            1.00, 1.04, 1.06, "#D8E6E0", 0.14, "#F4F8F8", 0.60,
            new Point(1250, 120), 0.6, "#FFFBEC", "#55FFF6DC", new Size(300, 220), false, false,
            "#70FFFFFF", "#35FFFFFF", 0.55, 0, 0.0, false, false),
        DayPhase.Night => new(["#050B18", "#0B1A30", "#16293F", "#22384C"], ["#2A3A44", "#1B2C36", "#11222C", "#0A1820"],
            0.30, 0.36, 0.52, "#0A1726", 0.30, "#1A2A3E", 0.50,
            new Point(1190, 150), 0.7, "#EFEBDA", "#40B8C8E8", new Size(260, 200), false, true,
            "#60E6ECF5", "#25C8D4E8", 0.6, 150, 0.55, Lamps: true, Mist: false),
        _ => new(["#233E49", "#64766F", "#C49C7D", "#F0C18A"], ["#BBA47B", "#778F7E", "#3D6968", "#23484F"],
            1.00, 1.00, 1.00, "#000000", 0.00, "#000000", 0.00,
            new Point(1118, 363), 1.00, "#FFF0BF", "#70FFD292", new Size(460, 330), HorizonBands: true, false,
            "#A6FBE0A0", "#50EFC78A", 1.0, 0, 0.18, false, false)
    };
}
