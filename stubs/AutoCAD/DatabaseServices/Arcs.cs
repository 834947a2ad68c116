// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Plane geometry of polyline segments: a segment from one vertex to the next is straight (bulge 0) or a
// circular arc whose bulge is tan(sweep / 4), positive counter-clockwise.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

internal static class Arcs
{
    public static double NormalizeAngle(double angle)
    {
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    /// <summary>Sweep from start to end, counter-clockwise, in (0, 2π].</summary>
    public static double Sweep(double start, double end)
    {
        var sweep = NormalizeAngle(end - start);
        return sweep <= 1e-15 ? 2 * Math.PI : sweep;
    }

    public static double SegmentLength(Point2d a, Point2d b, double bulge)
    {
        var chord = a.GetDistanceTo(b);
        if (Math.Abs(bulge) < 1e-12 || chord < 1e-15)
        {
            return chord;
        }

        var theta = 4 * Math.Atan(Math.Abs(bulge));
        var radius = chord / (2 * Math.Sin(theta / 2));
        return radius * theta;
    }

    /// <summary>Signed area between the chord and the arc (positive bulge adds to a counter-clockwise outline).</summary>
    public static double SegmentArea(Point2d a, Point2d b, double bulge)
    {
        var chord = a.GetDistanceTo(b);
        if (Math.Abs(bulge) < 1e-12 || chord < 1e-15)
        {
            return 0;
        }

        var theta = 4 * Math.Atan(Math.Abs(bulge));
        var radius = chord / (2 * Math.Sin(theta / 2));
        return Math.Sign(bulge) * radius * radius / 2 * (theta - Math.Sin(theta));
    }

    /// <summary>Area enclosed by the outline (closed from the last vertex back to the first).</summary>
    public static double Area(IReadOnlyList<Point2d> points, IReadOnlyList<double> bulges)
    {
        var n = points.Count;
        if (n < 2)
        {
            return 0;
        }

        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % n];
            sum += (a.X * b.Y - b.X * a.Y) / 2;
            sum += SegmentArea(a, b, bulges[i]);
        }

        return Math.Abs(sum);
    }

    public static (Point2d Center, double Radius, double Start, double Sweep) ArcOf(Point2d a, Point2d b, double bulge)
    {
        var theta = 4 * Math.Atan(bulge);
        var chord = a.GetDistanceTo(b);
        var radius = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
        var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        var dir = (b - a).GetNormal();
        var left = new Vector2d(-dir.Y, dir.X);
        var apothem = Math.Sqrt(Math.Max(0, radius * radius - chord * chord / 4));
        // Counter-clockwise arcs under a half turn have the centre on the left of the chord.
        var side = (bulge > 0) == (Math.Abs(theta) < Math.PI) ? 1 : -1;
        var center = mid + left * (side * apothem);
        var start = Math.Atan2(a.Y - center.Y, a.X - center.X);
        return (center, radius, start, theta);
    }

    /// <summary>Points along the segment: its ends plus, for an arc, points every few degrees.</summary>
    public static IEnumerable<Point2d> Tessellate(Point2d a, Point2d b, double bulge, bool includeEnd)
    {
        yield return a;
        if (Math.Abs(bulge) > 1e-12 && a.GetDistanceTo(b) > 1e-15)
        {
            var (center, radius, start, sweep) = ArcOf(a, b, bulge);
            var steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
            for (int i = 1; i < steps; i++)
            {
                var angle = start + sweep * i / steps;
                yield return new Point2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            }
        }

        if (includeEnd)
        {
            yield return b;
        }
    }

    /// <summary>The segment's ends and the arc's extreme points along X and Y (exact bounds).</summary>
    public static IEnumerable<Point2d> Extremes(Point2d a, Point2d b, double bulge)
    {
        yield return a;
        yield return b;
        if (Math.Abs(bulge) > 1e-12 && a.GetDistanceTo(b) > 1e-15)
        {
            var (center, radius, start, sweep) = ArcOf(a, b, bulge);
            foreach (var p in ArcExtremes(center, radius, sweep >= 0 ? start : start + sweep, Math.Abs(sweep)))
            {
                yield return p;
            }
        }
    }

    /// <summary>The quadrant points that lie on the counter-clockwise arc from start through sweep.</summary>
    public static IEnumerable<Point2d> ArcExtremes(Point2d center, double radius, double start, double sweep)
    {
        for (int k = 0; k < 4; k++)
        {
            var angle = k * Math.PI / 2;
            if (NormalizeAngle(angle - start) <= sweep + 1e-12)
            {
                yield return new Point2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            }
        }
    }
}
