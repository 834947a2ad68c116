using Clipper2Lib;

namespace BradaRa.Normativo.Geometria;

/// <summary>Ponto em planta, em metros.</summary>
public readonly record struct Point2(double X, double Y);

/// <summary>Polígono em planta: contorno externo e furos.</summary>
public sealed class Polygon2
{
    public List<Point2> Outer { get; set; } = [];
    public List<List<Point2>> Holes { get; set; } = [];
}

/// <summary>Áreas, uniões, recortes e distâncias em planta (Clipper2, precisão de micrômetros).</summary>
public static class Geo
{
    private const int Precision = 6;

    private static PathD Path(IEnumerable<Point2> ring) => new(ring.Select(p => new PointD(p.X, p.Y)));

    /// <summary>Região de um polígono: contorno menos furos, com orientação normalizada.</summary>
    private static PathsD Region(Polygon2 polygon)
    {
        var outer = new PathsD { Path(polygon.Outer) };
        if (polygon.Holes.Count == 0)
            return Clipper.Union(outer, new PathsD(), FillRule.NonZero, Precision);
        return Clipper.Difference(outer, new PathsD(polygon.Holes.Select(Path)), FillRule.NonZero, Precision);
    }

    public static PathsD Union(IEnumerable<Polygon2> polygons)
    {
        var all = new PathsD();
        foreach (var polygon in polygons.Where(p => p.Outer.Count >= 3))
            all = Clipper.Union(all, Region(polygon), FillRule.NonZero, Precision);
        return all;
    }

    public static PathsD Difference(PathsD subject, PathsD clip) => Clipper.Difference(subject, clip, FillRule.NonZero, Precision);

    public static PathsD Intersect(PathsD subject, PathsD clip) => Clipper.Intersect(subject, clip, FillRule.NonZero, Precision);

    /// <summary>Área líquida de uma região (contornos positivos, furos negativos).</summary>
    public static double Area(PathsD region) => Math.Abs(Clipper.Area(region));

    /// <summary>Soma simples das áreas dos polígonos, sem união: sobreposições contam duas vezes.</summary>
    public static double SumOfAreas(IEnumerable<Polygon2> polygons)
        => polygons.Sum(p => Math.Abs(SignedArea(p.Outer)) - p.Holes.Sum(h => Math.Abs(SignedArea(h))));

    /// <summary>Área com sinal (fórmula do laço): positiva no sentido anti-horário.</summary>
    public static double SignedArea(IReadOnlyList<Point2> ring)
    {
        double sum = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    /// <summary>Ponto dentro do anel (regra par-ímpar).</summary>
    public static bool Contains(IReadOnlyList<Point2> ring, Point2 p)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var (a, b) = (ring[i], ring[j]);
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Menor distância entre uma região e uma linha; zero quando se tocam ou a linha entra na região.</summary>
    public static double MinDistance(PathsD region, IReadOnlyList<Point2> line)
    {
        // Dentro de um número ímpar de caminhos (contorno sem o furo) = dentro da região.
        if (line.Any(p => region.Count(path => Clipper.PointInPolygon(new PointD(p.X, p.Y), path) != PointInPolygonResult.IsOutside) % 2 == 1))
            return 0;
        double best = double.PositiveInfinity;
        foreach (var path in region)
            for (int i = 0; i < path.Count; i++)
            {
                var a = new Point2(path[i].x, path[i].y);
                var b = new Point2(path[(i + 1) % path.Count].x, path[(i + 1) % path.Count].y);
                for (int k = 0; k + 1 < line.Count; k++)
                    best = Math.Min(best, SegmentDistance(a, b, line[k], line[k + 1]));
            }
        return best;
    }

    private static double SegmentDistance(Point2 a, Point2 b, Point2 c, Point2 d)
    {
        double Cross(Point2 o, Point2 p, Point2 q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            return 0;
        return Math.Min(Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)), Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)));
    }

    private static double PointSegment(Point2 p, Point2 a, Point2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
        double t = len == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len, 0, 1);
        return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2));
    }
}
