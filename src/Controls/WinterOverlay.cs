/*
 * Draws animated winter decorations over a window: one garland of bulbs hanging from a swaying
 * quadratic curve, plus 65 snowflakes drawn from bitmap sprites that are rendered once and reused.
 * Visual-tree attach and detach, window activation and state, and the static DecorChanged event
 * all lead to Sync, which starts or stops a DispatcherTimer. Each tick advances the shared clock
 * _t, moves bulbs and flakes, and invalidates the control. Render only reads that state, so
 * garland and snow stay in step with the clock. The scene is built lazily on the first start and
 * rebuilt whenever the control's width changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TorvaRo.Controls;

/// <summary>
/// Seasonal winter decorations for the app background (December–January only).
///
/// A garland of softly lit bulbs swaying on a sagging wire across the top, and
/// six-armed flat snowflakes drifting over the window content, drawn from cached sprites.
/// Animates only while the window is visible, active and not minimized.
/// Hit-testing is off so the UI stays fully interactive.
/// </summary>
public sealed class WinterOverlay : Control
{
    private static readonly Color[] BulbColors =
    {
        Color.FromRgb(0xFF, 0x5A, 0x4E),
        Color.FromRgb(0xFF, 0xD2, 0x57),
        Color.FromRgb(0x63, 0xD6, 0x8C),
        Color.FromRgb(0x6A, 0xA9, 0xFF),
        Color.FromRgb(0xFF, 0x9D, 0x5C)
    };

    private static readonly IBrush Wire = new SolidColorBrush(Color.FromRgb(0x2C, 0x36, 0x34));
    private static readonly IBrush Socket = new SolidColorBrush(Color.FromRgb(0x3A, 0x45, 0x42));
    private static readonly IBrush GlassCore = new SolidColorBrush(Color.Parse("#4dFFF8D9"));
    private static readonly IBrush Filament = new SolidColorBrush(Color.Parse("#d9FFF8D9"));
    private static readonly IBrush GlassHi = new SolidColorBrush(Color.Parse("#80FFFFFF"));
    private static readonly IBrush Stem = new SolidColorBrush(Color.FromRgb(0x2C, 0x36, 0x34));

    /// <summary>
    /// Shared by every instance and filled lazily, one brush per BulbColors index, so frames reuse
    /// the same brush objects instead of allocating new ones.
    /// </summary>
    private static readonly Dictionary<int, IBrush> _glassCache = new();
    private static readonly Dictionary<int, IBrush> _glowCache = new();
    /// <summary>
    /// Three sprite variants per layer, indexed by Flake.Spr (0–2); they stay null until the first
    /// Render calls EnsureSprites.
    /// </summary>
    private IImage[] _backSprites;
    private IImage[] _frontSprites;
    private Color _spriteColor;
    /// <summary>
    /// Width used by the last BuildScene; Render compares it with the current Bounds.Width to
    /// detect a resize.
    /// </summary>
    private double _sceneWidth;

    private sealed class Bulb
    {
        /// <summary>
        /// T is the 0–1 position along the wire curve, Px the last computed x used to get the
        /// bulb's velocity, and Tilt the current swing in degrees. Resp, Wf and Pp are the per-bulb
        /// smoothing rate, wobble frequency in Hz and wobble phase.
        /// </summary>
        public double T, Px, Tilt, Resp, Wf, Pp;
        /// <summary>
        /// False until the first UpdateGarlands pass, so the first velocity is taken as zero
        /// instead of being measured against Px = 0.
        /// </summary>
        public bool Init;
        public int ColorIdx;
    }
    private sealed class Strand
    {
        /// <summary>
        /// Control points of a quadratic Bézier (X0,Y0)–(Cx,Cy)–(X2,Y2), a bulb scale Sc, a sway
        /// amplitude A in pixels, and three random phases for the sway sines.
        /// </summary>
        public double X0, Cx, X2, Y0, Cy, Y2, Sc, A, P1, P2, P3;
        public Bulb[] Bulbs = Array.Empty<Bulb>();
    }

    /// <summary>
    /// A struct, so UpdateSnow has to copy each element, change it and write it back into the list.
    /// </summary>
    private struct Flake
    {
        /// <summary>
        /// Y falls at Vy px/s; Rot, in radians, is advanced by Rs per second;
        /// Ph, Ph2 and Ph3 are phases that drive sway, side wobble and fall-speed variation.
        /// </summary>
        public double X, Y, Vy, Size, Alpha, Rot, Rs, Ph, Ph2, Ph3;
        public double SwayA, SwayF, Drift, A2, F2, Vf, Gust, Depth;
        public int Spr;
        public bool Front;
    }

    private readonly List<Flake> _flakes = new();
    private readonly List<Strand> _strands = new();
    private readonly Random _rnd = new();
    /// <summary>
    /// Animation clock in seconds. It advances only inside Tick, so it freezes while the timer is
    /// stopped.
    /// </summary>
    private double _t;
    private DispatcherTimer _timer;
    private Window _window;
    private DateTimeOffset _last;

    private const double Tau = Math.PI * 2.0;

    public WinterOverlay()
    {
        // Hit-testing is off so clicks and pointer input pass through to the content underneath.
        IsHitTestVisible = false;
        AttachedToVisualTree += (_, _) =>
        {
            // DecorChanged is static, so the detach handler must unsubscribe; otherwise the event
            // would keep this control reachable after it leaves the tree.
            DecorChanged += Sync;
            // When the top level is not a Window, _window stays null and Sync never starts the
            // timer.
            _window = TopLevel.GetTopLevel(this) as Window;
            if (_window is not null)
            {
                _window.Activated += OnWindowActivityChanged;
                _window.Deactivated += OnWindowActivityChanged;
                _window.PropertyChanged += OnWindowPropertyChanged;
            }
            Sync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            DecorChanged -= Sync;
            if (_window is not null)
            {
                _window.Activated -= OnWindowActivityChanged;
                _window.Deactivated -= OnWindowActivityChanged;
                _window.PropertyChanged -= OnWindowPropertyChanged;
                _window = null;
            }
            // With _window now null, this Sync always stops the timer.
            Sync();
        };
    }

    /// <summary>Dec 1 – Jan 31: the only window the decorations work in.</summary>
    public static bool InSeason()
    {
        // Uses local time; months 12 and 1 inclusive.
        int m = DateTime.Now.Month;
        return m == 12 || m == 1;
    }

    public static bool Enabled { get; private set; } = true;
    public static event Action DecorChanged;

    /// <summary>Settings toggle.</summary>
    public static void SetEnabled(bool on)
    {
        // Raises DecorChanged only on a real change, so repeated calls with the same value don't
        // re-sync every overlay.
        if (Enabled == on) return;
        Enabled = on;
        DecorChanged?.Invoke();
    }

    /// <summary>Appearance options changed (StudioOptions.Reduced) — re-evaluate animation.</summary>
    internal static void RefreshMotion()
    {
        DecorChanged?.Invoke();
    }

    /// <summary>True when the layer should currently animate.</summary>
    public static bool IsActive() => Enabled && InSeason();

    private void OnWindowActivityChanged(object sender, EventArgs e)
    {
        Sync();
    }

    private void OnWindowPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only window state (for example minimizing) and visibility matter here; other property
        // changes are ignored to avoid needless Syncs.
        if (e.Property == Window.WindowStateProperty || e.Property == IsVisibleProperty)
            Sync();
    }

    /// <summary>Start or stop the runtime clock; IsActive() gates it.</summary>
    private void Sync()
    {
        // Every condition must hold to animate. Otherwise the timer is dropped, and Render still
        // shows a frozen frame while IsActive() holds and StudioOptions.Reduced is false.
        if (!StudioOptions.Reduced && IsActive()
            && _window is { IsVisible: true, IsActive: true,
                            WindowState: not WindowState.Minimized })
        {
            Start();
        }
        else
        {
            _timer?.Stop();
            // Setting the field to null is what lets Start create a new timer on the next Sync.
            _timer = null;
        }
        InvalidateVisual();
    }

    private void Start()
    {
        // Already running — nothing to rebuild (preserves wire sag and snow phases).
        if (_timer is not null) return;

        // The scene is built only once; later restarts keep existing flake and bulb positions.
        if (_flakes.Count == 0) BuildScene();
        // Resets the frame clock so the first tick after a pause doesn't measure the whole paused
        // interval.
        _last = DateTimeOffset.Now;
        // A 33 ms interval gives about 30 ticks per second, at Background priority so input and
        // layout work run first.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33),
            DispatcherPriority.Background, (_, _) => Tick());
        _timer.Start();
    }

    private void Tick()
    {
        var now = DateTimeOffset.Now;
        double dt = (now - _last).TotalSeconds;
        _last = now;
        // Gaps over 0.1 s or non-positive gaps fall back to 0.016 s. For example, a 2 s stall
        // becomes 0.016 s, so nothing jumps across the screen.
        if (dt <= 0 || dt > 0.1) dt = 0.016;
        _t += dt;

        UpdateGarlands(dt, _t);
        UpdateSnow(dt);
        InvalidateVisual();
    }

    private void BuildScene()
    {
        double w = Math.Max(Bounds.Width, 1.0);
        // A height of at least 300 lets flakes be seeded over a useful range even before layout
        // has sized the control.
        double h = Math.Max(Bounds.Height, 300.0);
        _sceneWidth = w;
        _flakes.Clear();

        int backCount = 58;
        int frontCount = 7;
        for (int i = 0; i < backCount; i++) _flakes.Add(MakeFlake(w, h, false));
        for (int i = 0; i < frontCount; i++) _flakes.Add(MakeFlake(w, h, true));

        _strands.Clear();
        // Wire from x = -4 to w + 4 with the control point 27 px down. Bulb count is max(5, w/76):
        // a 1000 px width gives 13 bulbs, and 200 px still gives 5.
        _strands.Add(MakeStrand(w, -4, w / 2.0, w + 4, 0, 27, 0, Math.Max(5, (int)(w / 76.0)), 0.78));
    }

    private Strand MakeStrand(double w, double x0, double cx, double x2, double y0, double cy, double y2,
        int n, double sc)
    {
        var bulbs = new Bulb[n];
        for (int i = 0; i < n; i++)
        {
            bulbs[i] = new Bulb
            {
                T = 0.06 + 0.88 * i / (n - 1),
                Resp = R(0.7, 1.5),
                Wf = R(0.4, 1.1),
                Pp = R(0, Tau),
                ColorIdx = _rnd.Next(BulbColors.Length)
            };
        }
        return new Strand
        {
            X0 = x0, Cx = cx, X2 = x2, Y0 = y0, Cy = cy, Y2 = y2,
            Sc = sc,
            A = w * 0.032 * R(0.8, 1.15),
            P1 = R(0, Tau), P2 = R(0, Tau), P3 = R(0, Tau),
            Bulbs = bulbs
        };
    }

    private Flake MakeFlake(double w, double h, bool front)
    {
        var p = new Flake
        {
            X = R(-40, w + 40), Y = R(-30, h),
            Rot = R(0, Tau), Ph = R(0, Tau), Ph2 = R(0, Tau), Ph3 = R(0, Tau)
        };

        if (front)
        {
            p.Vy = R(48, 88);
            p.Size = R(16, 23);
            p.Spr = _rnd.Next(3);
            p.Alpha = R(0.58, 0.83);
            p.Rs = R(-0.5, 0.5);
            // Depth scales how strongly wind pushes a flake: front flakes 1.25, back flakes 0.7,
            // which gives a parallax effect.
            p.Depth = 1.25;
            p.Front = true;
        }
        else
        {
            p.Vy = R(14, 38);
            p.Size = R(11, 16);
            p.Spr = _rnd.Next(3);
            p.Alpha = R(0.5, 0.86);
            p.Rs = R(-0.9, 0.9);
            p.Depth = 0.7;
            p.Front = false;
        }

        p.SwayA = R(8, 30);
        p.SwayF = R(0.2, 0.55);
        p.Drift = R(-7, 7);
        p.A2 = R(4, 14);
        p.F2 = R(0.6, 1.8);
        p.Vf = R(0.25, 0.8);
        p.Gust = R(0.5, 1.6);
        return p;
    }

    /// <summary>
    /// Uniform random double in [a, b).
    /// </summary>
    private double R(double a, double b) => a + _rnd.NextDouble() * (b - a);

    /// <summary>
    /// Wind for the snow: two slow sines plus a product of two more for slow gusts.
    /// </summary>
    private static double Wind(double t)
    {
        // The amplitudes add up to 47 at most, but the sines rarely peak together. The periods run
        // from about 20 s up to minutes, so the wind changes slowly.
        return 16.0 * Math.Sin(t * 0.11 + 1.3)
               + 9.0 * Math.Sin(t * 0.31 + 4.0)
               + 22.0 * Math.Sin(t * 0.043) * Math.Sin(t * 0.097);
    }

    private double StrandSway(Strand strand, double t)
    {
        // The weights 0.62 + 0.26 + 0.12 add up to 1, so the result never exceeds ±A.
        return strand.A * (
            0.62 * Math.Sin(0.98175 * t + strand.P1)
            + 0.26 * Math.Sin(2.32711 * t + strand.P2)
            + 0.12 * Math.Sin(0.54636 * t + strand.P3));
    }

    private static double QuadraticBezier(double t, double a, double c, double b)
    {
        // Quadratic Bézier in one axis. With a = 0, c = 27, b = 0 and t = 0.5 it gives 0.5·27 =
        // 13.5, the sag at the middle of the wire.
        double m = 1 - t;
        return m * m * a + 2 * m * t * c + t * t * b;
    }

    private void UpdateGarlands(double dt, double t)
    {
        foreach (var strand in _strands)
        {
            // Must use the same 2.2 factor as Render so the bulb positions used for velocity match
            // the drawn wire.
            double sway = StrandSway(strand, t) * 2.2;

            foreach (var bulb in strand.Bulbs)
            {
                double px = QuadraticBezier(bulb.T, strand.X0, strand.Cx + sway, strand.X2);

                double v = 0.0;
                // Velocity is measured in px/s from horizontal motion only; the vertical drop that
                // Render adds doesn't affect tilt.
                if (bulb.Init && dt > 0) v = (px - bulb.Px) / dt;
                bulb.Px = px; bulb.Init = true;

                // A bulb leans against its motion, capped at ±11°. For example, v = 20 px/s gives
                // -7.6°, plus a wobble of up to ±1.1°.
                double target = Math.Max(-11.0, Math.Min(11.0, -v * 0.38))
                                + 1.1 * Math.Sin(t * bulb.Wf * Tau + bulb.Pp);
                // Exponential approach toward the target. With dt = 0.033 and Resp = 1, each tick
                // closes about 10% of the gap.
                bulb.Tilt += (target - bulb.Tilt) * Math.Min(1.0, dt * bulb.Resp * 3.0);
            }
        }
    }

    private void UpdateSnow(double dt)
    {
        double w = Bounds.Width;
        double h = Bounds.Height;
        // Skips updates while the control is too narrow, matching Render's 50 px guard.
        if (w < 50) return;

        for (int i = 0; i < _flakes.Count; i++)
        {
            var p = _flakes[i];
            p.Ph += dt;
            p.Ph2 += dt * p.F2 * Tau;
            p.Ph3 += dt * p.Vf * Tau;

            double wind = Wind(_t);
            p.X += (wind * p.Depth * p.Gust * 0.5 + p.Drift + Math.Sin(p.Ph2) * p.A2 * 0.55) * dt;
            p.Y += p.Vy * (1 + 0.3 * Math.Sin(p.Ph3)) * dt;
            p.Rot += p.Rs * dt;

            // A flake falling past the bottom respawns just above the top at a new random X, so
            // the column pattern doesn't repeat.
            if (p.Y > h + 26) { p.Y = -26; p.X = R(-30, w + 30); }
            // Horizontal wrap across a span of w + 90: a flake at w + 46 moves to -44, just off
            // the left edge.
            if (p.X > w + 45) p.X -= (w + 90);
            if (p.X < -45) p.X += (w + 90);
            _flakes[i] = p;
        }
    }

    /// <summary>
    /// Adapts the decoration to the theme: the snow is blue-grey in the light theme,
    /// white in the dark one.
    /// </summary>
    private static bool IsLightTheme()
    {
        // Without an application or a solid BgSolidBrush resource, the theme counts as dark.
        var app = Application.Current;
        if (app is not null &&
            app.TryFindResource("BgSolidBrush", out var v) && v is ISolidColorBrush b)
            return (0.299 * b.Color.R + 0.587 * b.Color.G + 0.114 * b.Color.B) / 255.0 > 0.5;
        return false;
    }

    public override void Render(DrawingContext dc)
    {
        if (StudioOptions.Reduced || !IsActive() || _flakes.Count == 0) return;
        double w = Bounds.Width;
        double h = Bounds.Height;
        if (w < 50 || h < 50) return;
        // Rebuilding re-seeds every flake and the garland, so a resize restarts the scene rather
        // than stretching it.
        if (Math.Abs(w - _sceneWidth) >= 1) BuildScene();   // window was resized

        var snowColor = IsLightTheme() ? Color.Parse("#8FA8C4") : Colors.White;
        // Must run before the flake loop, which indexes the sprite arrays.
        EnsureSprites(snowColor);

        // Wire: a sagging quadratic curve with the bulbs hanging from it.
        foreach (var strand in _strands)
        {
            double sway = StrandSway(strand, _t) * 2.2;
            // A slow vertical bob of ±3 px applied only here, not in UpdateGarlands.
            double drop = 3.0 * Math.Sin(0.75701 * _t + strand.P2);

            var geom = new StreamGeometry();
            using (var gc = geom.Open())
            {
                gc.BeginFigure(new Point(strand.X0, strand.Y0), false);
                gc.QuadraticBezierTo(new Point(strand.Cx + sway, strand.Cy + drop), new Point(strand.X2, strand.Y2));
                gc.EndFigure(false);
            }
            dc.DrawGeometry(null, new Pen(Wire, 1.6), geom);

            foreach (var bulb in strand.Bulbs)
            {
                double px = QuadraticBezier(bulb.T, strand.X0, strand.Cx + sway, strand.X2);
                double py = QuadraticBezier(bulb.T, strand.Y0, strand.Cy + drop, strand.Y2);
                double scale = strand.Sc;
                double tiltRad = bulb.Tilt * Math.PI / 180.0;

                // Bulb parts below are drawn in local coordinates with the hanging point at the
                // origin: stem 0–3.4, socket 3–10.4 and glass 10–25.2 px down.
                var m = Matrix.CreateScale(scale, scale)
                        * Matrix.CreateRotation(tiltRad)
                        * Matrix.CreateTranslation(px, py);

                using var t = dc.PushTransform(m);

                // A glow of radius 21 centred at y = 17, the widest point of the glass outline.
                dc.DrawEllipse(Glow(bulb.ColorIdx), null, new Point(0, 17), 21, 21);
                dc.DrawRectangle(Socket, null, new Rect(-3.6, 3.0, 7.2, 7.4), 2, 2);
                dc.DrawLine(new Pen(Stem, 1.8), new Point(0, 0), new Point(0, 3.4));
                dc.DrawLine(new Pen(Socket, 0.8), new Point(-3.6, 4.8), new Point(3.6, 4.8));
                dc.DrawLine(new Pen(Socket, 0.8), new Point(-3.6, 6.6), new Point(3.6, 6.6));

                // A new glass geometry and outline pen are built for every bulb on every frame;
                // only the fill brushes are cached.
                dc.DrawGeometry(Glass(bulb.ColorIdx), new Pen(new SolidColorBrush(Color.Parse("#4d000000"), 1.0), 0.7), GlassGeom());
                dc.DrawEllipse(GlassCore, null, new Point(0, 17.4), 3.4, 5.0);
                dc.DrawLine(new Pen(Filament, 0.9), new Point(-1.8, 14.5), new Point(0, 19));
                dc.DrawLine(new Pen(Filament, 0.9), new Point(0, 19), new Point(1.8, 14.5));
                dc.DrawEllipse(GlassHi, null, new Point(-3, 13.6), 1.7, 2.6);
            }
        }

        // Flakes: drawn from cached sprites, kept across frames.
        foreach (var p in _flakes)
        {
            // The side-to-side sway is added only at draw time, so stored X drifts only with wind
            // and drift. Ph counts seconds, so SwayF is in Hz.
            double x = p.X + Math.Sin(p.Ph * p.SwayF * Tau) * p.SwayA + Math.Sin(p.Ph2 * 0.6 + 1.3) * p.A2;
            double y = p.Y;
            double size = p.Size;
            var sprite = p.Front ? _frontSprites[p.Spr] : _backSprites[p.Spr];

            var m = Matrix.CreateTranslation(x - size / 2, y - size / 2)
                    * Matrix.CreateTranslation(-x, -y)
                    * Matrix.CreateRotation(p.Rot)
                    * Matrix.CreateTranslation(x, y);

            using var t = dc.PushTransform(m);
            // Flake alpha is scaled again, so the strongest flake (0.86) shows at about 0.5
            // opacity.
            using var op = dc.PushOpacity(p.Alpha * 0.58);
            dc.DrawImage(sprite, new Rect(0, 0, size, size));
        }
    }

    /// <summary>
    /// Rebuilds the six flake sprites only when the snow color changes.
    /// </summary>
    private void EnsureSprites(Color snow)
    {
        // Sprites are rebuilt only on first use or when the theme switches the snow color.
        if (_backSprites is not null && _spriteColor == snow) return;
        _spriteColor = snow;
        // The old bitmaps of the other theme are released before new ones replace them.
        foreach (var old in (_backSprites ?? []).Concat(_frontSprites ?? [])) (old as IDisposable)?.Dispose();
        _backSprites = new IImage[3];
        _frontSprites = new IImage[3];
        double[] backSizes = { 7, 6, 5 };
        double[] frontSizes = { 30, 26, 22 };
        for (int v = 0; v < 3; v++)
        {
            _backSprites[v] = RenderFlake(backSizes[v], v, snow, false);
            _frontSprites[v] = RenderFlake(frontSizes[v], v, snow, true);
        }
    }

    /// <summary>
    /// Renders one six-armed flake of the given size (px) into a bitmap;
    /// soft adds a faint, wider halo stroke along the main strokes.
    /// </summary>
    private static IImage RenderFlake(double px, int variant, Color color, bool soft)
    {
        const int grow = 8;                 // blur allowance around a flake
        // For example, px = 7 gives half = 15 and a 30×30 bitmap; px = 30 gives 76×76.
        int half = (int)Math.Ceiling(px) + grow;   // half of the image size
        var bmp = new RenderTargetBitmap(new PixelSize(half * 2, half * 2));
        using (var dc = bmp.CreateDrawingContext())
        {
            double r = px / 2.0;            // arm length to outer tip, on screen
            var core = new Pen(new SolidColorBrush(Color.FromArgb(0xf2, color.R, color.G, color.B)),
                Math.Max(0.7, px * 0.05));
            var softPen = new Pen(new SolidColorBrush(Color.FromArgb(0x46, color.R, color.G, color.B)),
                Math.Max(1.4, px * 0.14));
            void Arm()
            {
                if (variant == 0)       // scissors: tip · fork · splits
                {
                    if (soft) dc.DrawLine(softPen, new Point(0, 0), new Point(0, -r));
                    dc.DrawLine(core, new Point(0, 0), new Point(0, -r));
                    // Each row gives a branch start as a fraction of r down the arm and a branch
                    // length as a fraction of r. Branches get shorter toward the tip: 0.42r,
                    // 0.30r, 0.18r.
                    double[,] pts = { { 0.42, 0.42 }, { 0.60, 0.30 }, { 0.78, 0.18 } };
                    for (int i = 0; i < pts.GetLength(0); i++)
                    {
                        var f = -r * pts[i, 0];
                        var end = r * pts[i, 1];
                        if (soft)
                        {
                            // The direction (±0.5, -0.87) points each branch 30° off the arm axis,
                            // toward the tip.
                            dc.DrawLine(softPen, new Point(0, f), new Point(end * 0.5, f - end * 0.87));
                            dc.DrawLine(softPen, new Point(0, f), new Point(-end * 0.5, f - end * 0.87));
                        }
                        dc.DrawLine(core, new Point(0, f), new Point(end * 0.5, f - end * 0.87));
                        dc.DrawLine(core, new Point(0, f), new Point(-end * 0.5, f - end * 0.87));
                    }
                    dc.DrawLine(core, new Point(0, -r * 0.90), new Point(r * 0.12, -r * 0.78));
                    dc.DrawLine(core, new Point(0, -r * 0.90), new Point(-r * 0.12, -r * 0.78));
                }
                else if (variant == 1)  // hex: three rings (r, 0.62r, 0.30r) on a 6-gon each
                {
                    foreach (double k in new[] { 1.0, 0.62, 0.30 })
                        for (int side = 0; side < 6; side++)
                        {
                            double a = side * Math.PI / 3, b = (side + 1) * Math.PI / 3;
                            dc.DrawLine(core,
                                new Point(Math.Cos(a) * r * k, Math.Sin(a) * r * k),
                                new Point(Math.Cos(b) * r * k, Math.Sin(b) * r * k));
                        }
                    if (soft) dc.DrawLine(softPen, new Point(0, 0), new Point(0, -r));
                    dc.DrawLine(core, new Point(0, 0), new Point(0, -r));
                }
                else                    // plain line with V-forks
                {
                    dc.DrawLine(core, new Point(0, 0), new Point(0, -r));
                    foreach (double k in new[] { 0.50, 0.72 })
                    {
                        // For k = 0.5 this gives 0.306r; for k = 0.72 it gives about 0.441r, so
                        // the outer fork is longer.
                        double f = -r * k, end = r * 0.34 * (k / 0.5) * 0.9;
                        dc.DrawLine(core, new Point(0, f), new Point(end, f - end * 0.6));
                        dc.DrawLine(core, new Point(0, f), new Point(-end, f - end * 0.6));
                    }
                }
            }
            for (int arm = 0; arm < 6; arm++)
            {
                // The single Arm routine is drawn six times, rotated by 60° each time about the
                // bitmap's centre, to give sixfold symmetry.
                var m = Matrix.CreateRotation(arm * (360.0 / 6) * Math.PI / 180.0)
                        * Matrix.CreateTranslation(half, half);
                using var st = dc.PushTransform(m);
                Arm();
            }
        }
        return bmp;
    }

    private static IBrush Glass(int idx)
    {
        if (!_glassCache.TryGetValue(idx, out var b))
        {
            // Fully opaque fill in the bulb's base color; the glow brush supplies the soft light
            // around it.
            b = new SolidColorBrush(BulbColors[idx], 1.0);
            _glassCache[idx] = b;
        }
        return b;
    }

    private static IBrush Glow(int idx)
    {
        if (!_glowCache.TryGetValue(idx, out var b))
        {
            var c = BulbColors[idx];
            var g = new RadialGradientBrush();
            // Fades from alpha 0xD9 at the center, through 0x52 at 45% of the radius, to fully
            // transparent at the edge.
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0xD9, c.R, c.G, c.B), 0.0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x52, c.R, c.G, c.B), 0.45));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1.0));
            b = g;
            _glowCache[idx] = b;
        }
        return b;
    }

    private static Geometry GlassGeom()
    {
        var geom = new StreamGeometry();
        using (var gc = geom.Open())
        {
            // A closed four-segment outline from the top (0, 10) to the bottom (0, 25.2), widest
            // at ±7.8 px at y = 17.
            gc.BeginFigure(new Point(0, 10), true);
            gc.CubicBezierTo(new Point(4.8, 10), new Point(7.8, 13), new Point(7.8, 17));
            gc.CubicBezierTo(new Point(7.8, 22.2), new Point(4.4, 25.2), new Point(0, 25.2));
            gc.CubicBezierTo(new Point(-4.4, 25.2), new Point(-7.8, 22.2), new Point(-7.8, 17));
            gc.CubicBezierTo(new Point(-7.8, 13), new Point(-4.8, 10), new Point(0, 10));
            gc.EndFigure(true);
        }
        return geom;
    }
}
