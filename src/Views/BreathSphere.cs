/*
 * Draws a glowing sphere that grows and shrinks with breathing progress. On each render frame it
 * reads BreathModel.Now and turns the current phase's start, length and direction into a 0–1 fill.
 * With that fill it paints a radial glow, 320 drifting particles and an optional outlined word,
 * all inside a 228-unit design square scaled to fit the control. Timing comes in through Started,
 * Duration and Inhaling, unless Autonomous is set, in which case the sphere loops its own 4+6
 * cycle. Redraws run while the element is loaded, because Tick is hooked to the composition render
 * event.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Yikou.Core;

namespace Yikou.Views;

/// <summary>吸呼球：一层光晕 + 320 个光粒子（220 远/里层，100 近/表层）+ 白字回波 ×8 + 白主字。Tick 挂上渲染合成。</summary>
public sealed class BreathSphere : FrameworkElement
{
    /// <summary>
    /// Built once, from a fixed seed, and shared by every instance, so all spheres lay out their
    /// particles the same way.
    /// </summary>
    private static readonly Particle[] Particles = MakeParticles();

    // 球字体：Segoe UI Variable Display，微软雅黑兜底
    private static readonly Typeface WordFace = new(
        new FontFamily("Segoe UI Variable Display, Microsoft YaHei UI, Segoe UI"),
        FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);

    /// <summary>
    /// Side of the design square. All drawing coordinates assume this size, and its centre is (114,
    /// 114).
    /// </summary>
    private const double Design = 228;
    public BreathSkin Skin { get; set; }
    public double Started { get; set; }
    public double Duration { get; set; } = 4;
    public bool Inhaling { get; set; } = true;
    public string Word { get; set; } = "";
    /// <summary>资料页点按的小球自己往复，不跟会话时间轴走。</summary>
    public bool Autonomous { get; set; }

    public BreathSphere()
    {
        // Unloaded detaches Tick so the static Rendering event doesn't keep a removed element
        // alive and repainting.
        Loaded += (_, _) => CompositionTarget.Rendering += Tick;
        Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;
    }

    private void Tick(object? sender, EventArgs e)
    {
        if (IsVisible) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext graphics)
    {
        // The largest square that fits is centred and scaled. For example, 300×228 gives size 228,
        // zoom 1 and a 36-unit horizontal offset.
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var now = BreathModel.Now;
        var sample = Autonomous ? SelfSample(now) : Sample(now, Started, Duration, Inhaling);
        var zoom = size / Design;
        graphics.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        graphics.PushTransform(new ScaleTransform(zoom, zoom));
        Draw(graphics, sample, now);
        if (!string.IsNullOrEmpty(Word)) DrawWord(graphics, sample);
        graphics.Pop();
        graphics.Pop();
    }

    /// <summary>
    /// Cosine ease from 0 to 1 with clamped input. Ease(0.5) = 0.5 - 0.5·cos(π/2) = 0.5.
    /// </summary>
    private static double Ease(double t) => 0.5 - 0.5 * Math.Cos(Math.Clamp(t, 0, 1) * Math.PI);

    private static Moment Sample(double now, double started, double duration, bool inhaling)
    {
        var elapsed = Math.Max(0, now - started);
        // The 0.01 floor keeps a zero or negative duration from dividing by zero.
        var span = Math.Max(duration, 0.01);
        var eased = Ease(Math.Min(1, elapsed / span));
        // Example: duration 4 and elapsed 2 give eased 0.5, so the fill is 0.5 in either
        // direction. Exhaling reverses the ease, so the fill runs from 1 down to 0.
        return new(elapsed, span, inhaling ? eased : 1 - eased, inhaling);
    }

    /// <summary>资料页小球：4s 吸 + 6s 呼气，10s 一轮。</summary>
    private static Moment SelfSample(double now)
    {
        // Example: now = 17 gives phase 7, which is exhaling with elapsed 3 of 6. now = 13.5 gives
        // phase 3.5, which is inhaling with elapsed 3.5 of 4.
        var phase = now % (BreathModel.InhaleSeconds + BreathModel.ExhaleSeconds);
        var inhaling = phase < BreathModel.InhaleSeconds;
        var elapsed = inhaling ? phase : phase - BreathModel.InhaleSeconds;
        return Sample(now, now - elapsed, inhaling ? BreathModel.InhaleSeconds : BreathModel.ExhaleSeconds, inhaling);
    }

    /// <summary>单个粒子的径向进度 0–1；lag 让粒子慢半拍，最后 0.55s 内归位到终点。</summary>
    private static double Fill(Moment sample, double lag)
    {
        // A particle's lag delays its own start, so it trails the shared fill by up to 0.62.
        var eased = Ease(Math.Min(1, Math.Max(0, sample.Elapsed - lag) / sample.Span));
        var fill = sample.Inhaling ? eased : 1 - eased;
        var remaining = sample.Span - sample.Elapsed;
        if (remaining >= 0.55) return fill;
        var settle = sample.Inhaling ? 1.0 : 0.0;
        // In the last 0.55 the particle blends toward the phase's end value. With 0.275 left,
        // Ease(0.5) = 0.5, so it sits halfway between its lagged fill and the endpoint.
        return fill + (settle - fill) * Ease((0.55 - remaining) / 0.55);
    }

    private void Draw(DrawingContext graphics, Moment sample, double clock)
    {
        var center = new Point(114, 114);
        var glow = Skins.Glow(Skin);
        var deep = Skins.Deep(Skin);
        var bright = Skins.Light(Skin);

        // The glow radius runs from 72 at fill 0 to 116 at fill 1.
        var auraRadius = Lerp(72, 116, sample.Fill);
        // The first stop is expressed as a fraction of the radius so the solid core stays about 4
        // units wide at every radius.
        var auraRatio = 4 / auraRadius;
        var aura = new RadialGradientBrush
        {
            Center = center, GradientOrigin = center,
            RadiusX = auraRadius, RadiusY = auraRadius,
            MappingMode = BrushMappingMode.Absolute,
        };
        aura.GradientStops.Add(new GradientStop(Skins.WithAlpha(glow, 0.16 + 0.34 * sample.Fill), auraRatio));
        aura.GradientStops.Add(new GradientStop(Skins.WithAlpha(glow, 0), 1));
        aura.Freeze();
        graphics.DrawEllipse(aura, null, center, auraRadius, auraRadius);

        foreach (var p in Particles)
        {
            var radial = Fill(sample, p.Lag);
            // Seed lies in [0, 24), so speed lies in [0.28, 0.9). Each particle drifts at its own
            // rate.
            var speed = 0.28 + p.Seed / 24 * 0.62;
            var size = Lerp(0.46, 1, radial);
            var breathe = 1 + 0.055 * Math.Sin(clock * speed + p.Seed * 0.37);
            // Base times 104 sets the resting radius. At fill 0, size 0.46 pulls every particle in
            // to 46% of that radius.
            var distance = p.Base * 104 * size * breathe;
            var angle = p.Angle + Math.Sin(clock * speed * 0.55 + p.Seed) * 0.22;
            var wander = Math.Sin(clock * speed + p.Seed) * 6.5;
            var twist = Math.Cos(clock * speed * 0.83 + p.Seed * 1.15) * 6.5;
            var point = new Point(center.X + Math.Cos(angle) * distance + wander, center.Y + Math.Sin(angle) * distance + twist);

            var distFromSettled = Math.Abs(p.Base - sample.Fill);
            // Gaussian weight: particles whose Base is near the current fill are brightest. A gap
            // of 0.316 gives a factor of about e⁻¹.
            var sphere = Math.Exp(-(distFromSettled * distFromSettled) / 0.10);
            // Particles within 36 units of the centre fade, which keeps the word area clearer.
            var air = Smooth(distance / 36);
            var floatPulse = 0.78 + 0.22 * Math.Sin(clock * speed * 1.15 + p.Seed * 0.8);
            var alpha = p.Alpha * (0.36 + 0.64 * sphere) * (0.42 + 0.58 * air) * floatPulse;
            var lightBreath = 0.94 + 0.06 * Math.Sin(clock * speed * 1.3 + p.Seed);
            var particleSize = p.Size * Lerp(0.78, 1.28, radial) * lightBreath / 2;

            var dot = new SolidColorBrush(Skins.Mix(deep, bright, p.Tone, alpha));
            dot.Freeze();
            graphics.DrawEllipse(dot, null, point, particleSize, particleSize);
        }
    }

    private void DrawWord(DrawingContext graphics, Moment sample)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var glow = Skins.Glow(Skin);
        // The echo offset grows from 1 to 3.5 units with fill, so the outline thickens as the
        // sphere swells.
        var stroke = 1 + 2.5 * sample.Fill;
        var echo = Skins.WithAlpha(glow, (0.45 + 0.45 * sample.Fill) * 0.35);
        var back = Text(echo, dpi);
        var origin = new Point((Design - back.Width) / 2, (Design - back.Height) / 2);
        // Eight copies, 45° apart, offset around the white word, fake a glow outline around it.
        for (var direction = 0; direction < 8; direction++)
        {
            var angle = direction * Math.PI / 4;
            graphics.DrawText(back, new Point(origin.X + Math.Cos(angle) * stroke, origin.Y + Math.Sin(angle) * stroke));
        }
        graphics.DrawText(Text(Colors.White, dpi), origin);
    }

    private FormattedText Text(Color color, double dpi)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return new FormattedText(Word, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, WordFace, 18, brush, dpi);
    }

    /// <summary>固定种子的线性同余序列，每台机器排布都一样。</summary>
    private static Particle[] MakeParticles()
    {
        // A fixed start state means the sequence, and so the layout, is identical on every run.
        ulong state = 0xA17E3C2DC0FFul;
        double Unit()
        {
            state = state * 6364136223846793005ul + 1ul;
            // The top 31 bits divided by 2³¹ give a value in [0, 1).
            return (state >> 33) / 2147483648.0;
        }
        var items = new Particle[320];
        for (var i = 0; i < items.Length; i++)
        {
            // Indices 0–219 are the far, inner layer and 220–319 are the near, surface layer.
            var near = i >= 220;
            var ring = (int)(Unit() * 5);
            // Far particles cluster in 5 sectors spaced 1.31 rad apart, each jittered by ±0.725
            // rad. Near particles are spread over the full circle.
            var angle = near ? Unit() * 2 * Math.PI : ring * 1.31 + 0.4 + (Unit() - 0.5) * 1.45;
            // The square root spreads near particles evenly over the disc's area instead of
            // crowding the centre.
            var baseDist = near ? Math.Sqrt(Unit()) : Math.Min(1, Math.Max(0.05, 0.18 + Unit() * 0.78));
            var size = near ? 0.7 + Unit() * 1.2 : 1.5 + Unit() * Unit() * 4.6;
            var lag = Unit() * 0.62;
            var tone = 0.28 + Unit() * 0.72;
            var alpha = near ? 0.4 + Unit() * 0.45 : 0.32 + Unit() * 0.58;
            var seed = Unit() * 24;
            items[i] = new Particle(angle, baseDist, size, lag, tone, alpha, seed);
        }
        return items;
    }

    private static double Lerp(double from, double to, double t) => from + (to - from) * t;

    /// <summary>smoothstep 曲线，输入先 clamp 到 0–1。</summary>
    private static double Smooth(double t)
    {
        var x = Math.Clamp(t, 0, 1);
        return x * x * (3 - 2 * x);
    }

    private readonly record struct Moment(double Elapsed, double Span, double Fill, bool Inhaling);

    private readonly record struct Particle(double Angle, double Base, double Size, double Lag, double Tone, double Alpha, double Seed);
}
