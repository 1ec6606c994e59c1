/*
 * Draws a coloured band inside the element's bounds as four mitred trapezoids, one per edge. Each
 * trapezoid is filled with a solid colour, with hues running along the edges, or with hue stripes
 * across the band. The look comes from BorderAppearance. SetAnimating hooks
 * CompositionTarget.Rendering so that each frame advances _phase and forces a redraw, and OnRender
 * shifts every hue by that phase. Setting an Appearance that is not a rainbow look stops the
 * animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Gates.Core;

namespace Gates.Desktop;

/// Paints the readable frame around the focused application. When animated, the colours run
/// around the window and complete a turn every two seconds. The band is drawn from the outer
/// edge inwards.
internal sealed class BorderFrame : FrameworkElement
{
    private const int StopsPerEdge = 12;
    private static readonly TimeSpan Turn = TimeSpan.FromSeconds(2);
    private const int Stripes = 6;

    /// <summary>
    /// Counts the turns elapsed since the animation began, for example 1.5 after three seconds;
    /// every hue is shifted back by this amount.
    /// </summary>
    private double _phase;
    private bool _animating;
    private DateTime _animationStarted;
    private BorderAppearance _appearance = BorderAppearance.Default;
    private double _thickness = 8;

    public BorderFrame()
    {
        // Mouse input passes through the frame to whatever lies beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public BorderAppearance Appearance
    {
        get => _appearance;
        set
        {
            if (_appearance == value) return;
            _appearance = value;
            if (!value.IsRainbow) SetAnimating(false);
            InvalidateVisual();
        }
    }

    public double Thickness
    {
        get => _thickness;
        set
        {
            if (_thickness.Equals(value)) return;
            _thickness = value;
            InvalidateVisual();
        }
    }

    public void SetAnimating(bool animating)
    {
        // A non-rainbow look never animates, whatever the caller asks for.
        animating &= _appearance.IsRainbow;
        if (_animating == animating) return;
        _animating = animating;
        if (animating) _animationStarted = DateTime.UtcNow;
        if (animating) CompositionTarget.Rendering += OnRendering;
        else
        {
            // This is the only place the per-frame handler is removed, so stopping also resets the
            // phase and redraws the colours at rest.
            CompositionTarget.Rendering -= OnRendering;
            _phase = 0;
            InvalidateVisual();
        }
    }

    private void OnRendering(object? sender, EventArgs arguments)
    {
        _phase = (DateTime.UtcNow - _animationStarted) / Turn;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // The band is capped at half the shorter side so that opposite edges cannot cross; a
        // thickness of 8 on a 10 by 100 frame draws a band of 5.
        var band = Math.Min(_thickness, Math.Min(width, height) / 2);
        if (band <= 0) return;
        // Each quarter joins two outer corners to the matching inner corners, so neighbouring
        // edges meet on the diagonal.
        var top = Quarter(new(0, 0), new(width, 0), new(width - band, band), new(band, band));
        var right = Quarter(new(width, 0), new(width, height), new(width - band, height - band), new(width - band, band));
        var bottom = Quarter(new(width, height), new(0, height), new(band, height - band), new(width - band, height - band));
        var left = Quarter(new(0, height), new(0, 0), new(band, band), new(band, height - band));
        // A non-null hex string marks a solid look; otherwise the look decides which gradient is
        // used.
        var solid = BorderAppearance.Hex(_appearance.Look);
        if (solid is not null)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(solid));
            brush.Freeze();
            foreach (var region in new Geometry[] { top, right, bottom, left })
                context.DrawGeometry(brush, null, region);
        }
        else if (_appearance.Look == BorderLook.RainbowAround)
        {
            // Each edge covers its share of one clockwise turn. For a 300 by 100 frame the
            // perimeter is 800, so the top spans 0 to 0.375, the right runs to 0.5, the bottom to
            // 0.875 and the left to 1.
            var perimeter = 2 * (width + height);
            context.DrawGeometry(Along(new(0, 0), new(width, 0), 0, width / perimeter), null, top);
            context.DrawGeometry(Along(new(width, 0), new(width, height), width / perimeter, (width + height) / perimeter), null, right);
            context.DrawGeometry(Along(new(width, height), new(0, height), (width + height) / perimeter, (2 * width + height) / perimeter), null, bottom);
            context.DrawGeometry(Along(new(0, height), new(0, 0), (2 * width + height) / perimeter, 1), null, left);
        }
        else
        {
            // Each gradient runs from the outer edge toward the inner edge of its band.
            context.DrawGeometry(Across(new(0, 0), new(0, band)), null, top);
            context.DrawGeometry(Across(new(width, 0), new(width - band, 0)), null, right);
            context.DrawGeometry(Across(new(0, height), new(0, height - band)), null, bottom);
            context.DrawGeometry(Across(new(0, 0), new(band, 0)), null, left);
        }
    }

    private static Geometry Quarter(Point a, Point b, Point c, Point d)
    {
        var geometry = new PathGeometry([new PathFigure(a, [new LineSegment(b, false), new LineSegment(c, false), new LineSegment(d, false)], true)]);
        geometry.Freeze();
        return geometry;
    }

    private Brush Along(Point start, Point end, double fromTurn, double toTurn)
    {
        var stops = new GradientStopCollection();
        for (var i = 0; i <= StopsPerEdge; i++)
        {
            var along = i / (double)StopsPerEdge;
            // Thirteen stops spread the edge's turn range evenly; for a top edge spanning 0 to
            // 0.375, the middle stop uses hue 0.1875 minus the phase.
            stops.Add(new GradientStop(HueColor(fromTurn + (toTurn - fromTurn) * along - _phase), along));
        }
        // Absolute mapping places start and end in the element's own coordinates, so the gradient
        // lines up with the edge's corner points.
        var brush = new LinearGradientBrush(stops, start, end) { MappingMode = BrushMappingMode.Absolute };
        return Frozen(brush);
    }

    /// All the hues are drawn side by side across the band as solid stripes.
    private Brush Across(Point outer, Point inner)
    {
        var stops = new GradientStopCollection();
        for (var stripe = 0; stripe < Stripes; stripe++)
        {
            var color = HueColor(stripe / (double)Stripes - _phase);
            stops.Add(new GradientStop(color, stripe / (double)Stripes));
            // Two stops of the same colour at each stripe's bounds give hard edges, and each of
            // the six stripes fills a sixth of the band.
            stops.Add(new GradientStop(color, (stripe + 1) / (double)Stripes));
        }
        var brush = new LinearGradientBrush(stops, outer, inner) { MappingMode = BrushMappingMode.Absolute };
        return Frozen(brush);
    }

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    private static Color HueColor(double turn)
    {
        var (red, green, blue) = BorderAppearance.Hue(turn);
        return Color.FromRgb(red, green, blue);
    }
}
