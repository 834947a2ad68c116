using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>Contornos em planta para pisos, forros e telhados, já conferidos.</summary>
internal static class Geometry
{
    /// <summary>O mesmo ponto na cota <paramref name="z"/> (pés).</summary>
    public static XYZ AtZ(XYZ p, double z) => new(p.X, p.Y, z);

    /// <summary>
    /// Contorno fechado pelos pontos, na cota do nível: a borda i vai do ponto i ao i+1 e a última
    /// volta ao primeiro. Um ponto final repetido no início é ignorado.
    /// </summary>
    public static CurveLoop Loop(IReadOnlyList<XYZ> points, double z, double tolerance, string name)
    {
        var pts = points.Select(p => AtZ(p, z)).ToList();
        if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) <= tolerance) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 3) throw new ToolException($"'{name}' precisa de pelo menos 3 pontos.");
        var loop = new CurveLoop();
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            if (a.DistanceTo(b) <= tolerance)
                throw new ToolException($"'{name}': os pontos {i} e {(i + 1) % pts.Count} são iguais ou próximos demais.");
            loop.Append(Line.CreateBound(a, b));
        }
        return loop;
    }

    /// <summary>Recusa contornos sem área (pontos alinhados).</summary>
    public static void Validate(IEnumerable<CurveLoop> loops)
    {
        foreach (var loop in loops)
        {
            var pts = loop.Select(c => c.GetEndPoint(0)).ToList();
            if (Math.Abs(Approval.AreaM2(pts)) < 1e-6)
                throw new ToolException("O contorno não tem área: confira se os pontos não estão alinhados.");
        }
    }
}
