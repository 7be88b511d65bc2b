/*
 * Draws a list of paragraphs as centred lines that scroll upward without end. A second copy is
 * drawn one period below the first, so the loop has no gap. The scroll offset is the time since
 * _started times Speed, taken modulo the period, which is the block height plus Spacing. While the
 * control is loaded, it redraws on every rendering frame. Pressing freezes time at _pausedAt and
 * dragging adds a vertical offset; releasing moves _started so scrolling resumes from where the
 * text was dropped. Text is cut into sentences at 。！？ and, when a sentence is too wide, into lines
 * joined from clauses cut at ，：.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Yikou.Core;
using WpfFontFamily = System.Windows.Media.FontFamily;

namespace Yikou.Views;

public sealed class RisingLines : FrameworkElement
{
    /// <summary>
    /// Speed is in layout units per unit of BreathModel.Now, and Spacing separates rows as well as
    /// the end of one copy from the start of the next.
    /// </summary>
    private const double Spacing = 16, Speed = 10, Viewport = 156, FontSize = 13;
    private static readonly Typeface Face = new(
        new WpfFontFamily("Segoe UI Variable Text, Microsoft YaHei UI, Segoe UI"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    /// <summary>
    /// One full pass of the text; it stays zero until Layout runs, and Offset and Wrap then return
    /// 0.
    /// </summary>
    private double _blockHeight;
    /// <summary>
    /// Non-null while the mouse is held; the scroll is computed at this frozen time.
    /// </summary>
    private double? _pausedAt;
    private double _dragStart, _drag;
    private IReadOnlyList<string> _paragraphs = [];
    private List<FormattedText> _rows = [];
    /// <summary>
    /// -1 never matches a real width, so the next render runs Layout.
    /// </summary>
    private double _layoutWidth = -1;
    private double _started = BreathModel.Now;

    public RisingLines()
    {
        Height = Viewport;
        ClipToBounds = true;
        Cursor = System.Windows.Input.Cursors.Hand;
        // The per-frame handler is attached only while the control is in the tree.
        Loaded += (_, _) => CompositionTarget.Rendering += Tick;
        Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;
    }

    /// <summary>
    /// Resets the scroll to its start and drops any pause or drag. The new text is measured on the
    /// next render.
    /// </summary>
    public void Restart(IReadOnlyList<string> paragraphs)
    {
        _paragraphs = paragraphs;
        _layoutWidth = -1;
        _started = BreathModel.Now;
        _pausedAt = null;
        _drag = 0;
        InvalidateVisual();
    }

    /// <summary>
    /// Only marks the layout stale; the next per-frame redraw lays the text out again.
    /// </summary>
    public void Relayout() => _layoutWidth = -1;

    private void Tick(object? sender, EventArgs e)
    {
        if (IsVisible)
        {
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext graphics)
    {
        var width = ActualWidth;
        if (width <= 0)
        {
            return;
        }
        // Layout runs again only when the width changes by more than half a unit.
        if (Math.Abs(width - _layoutWidth) > 0.5)
        {
            Layout(width);
        }
        var period = _blockHeight + Spacing;
        var top = Shown(BreathModel.Now, period);

        // A transparent fill makes the whole area hit-testable, so a press in a gap between rows
        // still starts a drag.
        graphics.DrawRectangle(Brushes.Transparent, null,
            new Rect(0, 0, width, ActualHeight));
        graphics.PushOpacityMask(Fade());
        DrawColumn(graphics, top);
        DrawColumn(graphics, top + period);
        graphics.Pop();
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        CaptureMouse();
        // ??= keeps the first pause time if a pause is already in progress.
        _pausedAt ??= BreathModel.Now;
        _dragStart = e.GetPosition(this).Y;
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        if (!IsMouseCaptured)
        {
            return;
        }
        // Positive when dragging down, measured from the press point.
        _drag = e.GetPosition(this).Y - _dragStart;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // A press whose capture went early, for example on a switch of windows, still holds
        // _pausedAt; OnLostMouseCapture then ends it here.
        if (!IsMouseCaptured && _pausedAt is null)
        {
            return;
        }
        var period = _blockHeight + Spacing;
        var shown = Shown(BreathModel.Now, period);
        if (period > 1)
        {
            // Chooses _started so that Offset at this moment equals the shown position. With
            // period 200 and shown -50, phase is 50, _started becomes now minus 5, and Offset
            // gives -(5×10 % 200) = -50.
            var phase = -shown % period;
            if (phase < 0)
            {
                phase += period;
            }
            _started = BreathModel.Now - phase / Speed;
        }
        _pausedAt = null;
        _drag = 0;
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        if (_pausedAt is not null)
        {
            OnMouseLeftButtonUp(null!);
        }
    }

    private void DrawColumn(DrawingContext graphics, double top)
    {
        // Rows begin a fixed 62 units plus Spacing below top, and Layout counts the same amount in
        // _blockHeight, so the two copies stay exactly one period apart.
        var y = top + 62 + Spacing;
        foreach (var row in _rows)
        {
            // Drawing stops at the first row below the control; rows wholly above it are skipped.
            if (y > ActualHeight)
            {
                break;
            }
            if (y + row.Height >= 0)
            {
                graphics.DrawText(row, new Point(0, y));
            }
            y += row.Height + Spacing;
        }
    }

    private double Shown(double now, double period)
        => Wrap(Offset(_pausedAt ?? now, period) + _drag, period);

    private double Offset(double now, double period)
    {
        if (period <= 1)
        {
            return 0;
        }
        // Max(0, …) keeps the offset at 0 while now is earlier than _started.
        return -(Math.Max(0, now - _started) * Speed % period);
    }

    private static double Wrap(double value, double period)
    {
        if (period <= 1)
        {
            return 0;
        }
        // C#'s % keeps the sign of the dividend, so positive results are shifted down by one
        // period: with period 200, 30 becomes -170 and -250 becomes -50.
        var wrapped = value % period;
        if (wrapped > 0)
        {
            wrapped -= period;
        }
        return wrapped;
    }

    private static LinearGradientBrush Fade()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        brush.GradientStops.Add(new GradientStop(Colors.Black, 0));
        // The text is fully opaque down to 84% of the height and fades to transparent at the
        // bottom edge.
        brush.GradientStops.Add(new GradientStop(Colors.Black, 0.84));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        brush.Freeze();
        return brush;
    }

    private void Layout(double width)
    {
        _layoutWidth = width;
        // The split target is 70% of the width, but at least 120: a width of 300 gives 210.
        var limit = Math.Max(120, width * 0.7);
        _rows = (from paragraph in _paragraphs
                 from sentence in Sentences(paragraph)
                 from line in Split(sentence, limit)
                 select Format(line, width)).ToList();
        var height = _rows.Sum(row => row.Height) + Spacing * Math.Max(0, _rows.Count - 1);
        _blockHeight = 62 + Spacing + height;
    }

    private FormattedText Format(string text, double maxWidth)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
               Face, FontSize, TextElement.GetForeground(this) ?? Brushes.Gray,
               VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = maxWidth,
            TextAlignment = TextAlignment.Center,
            LineHeight = 21.55,
        };

    private double TextWidth(string text)
        => new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                             Face, FontSize, Brushes.Black,
                             VisualTreeHelper.GetDpi(this).PixelsPerDip).Width;

    /// <summary>
    /// Each sentence keeps its closing mark. Trailing text without a mark is still yielded, and
    /// pieces that are only whitespace are dropped.
    /// </summary>
    private static IEnumerable<string> Sentences(string paragraph)
    {
        var current = "";
        foreach (var character in paragraph)
        {
            current += character;
            if ("。！？".Contains(character))
            {
                var sentence = current.Trim();
                if (sentence.Length > 0)
                {
                    yield return sentence;
                }
                current = "";
            }
        }
        var rest = current.Trim();
        if (rest.Length > 0)
        {
            yield return rest;
        }
    }

    /// <summary>
    /// Clauses are joined greedily while the width stays within the limit. A clause that is wider
    /// on its own still becomes a line by itself.
    /// </summary>
    private IEnumerable<string> Split(string sentence, double limit)
    {
        if (TextWidth(sentence) <= limit)
        {
            return [sentence];
        }
        var clauses = Clauses(sentence);
        if (clauses.Count <= 1)
        {
            return [sentence];
        }
        var lines = new List<string>();
        var current = "";
        foreach (var clause in clauses)
        {
            var joined = current + clause;
            if (current.Length == 0 || TextWidth(joined) <= limit)
            {
                current = joined;
            }
            else
            {
                lines.Add(current);
                current = clause;
            }
        }
        if (current.Length > 0)
        {
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Cuts after ， or ： only when outside 「『（《 brackets, and depth never goes below 0 when a
    /// closer has no opener. For example, 他说（好，走），然后 splits into 他说（好，走）， and 然后.
    /// </summary>
    private static List<string> Clauses(string sentence)
    {
        var clauses = new List<string>();
        var current = "";
        var depth = 0;
        foreach (var character in sentence)
        {
            if ("「『（《".Contains(character))
            {
                depth++;
            }
            current += character;
            if ("」』）》".Contains(character))
            {
                depth = Math.Max(0, depth - 1);
            }
            if (depth == 0 && "，：".Contains(character))
            {
                clauses.Add(current);
                current = "";
            }
        }
        if (current.Length > 0)
        {
            clauses.Add(current);
        }
        return clauses;
    }
}
