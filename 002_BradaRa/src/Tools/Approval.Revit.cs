using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>Pontos e elementos do Revit na pergunta de aprovação.</summary>
public static partial class Approval
{
    /// <summary>Ponto interno (pés) em metros, ex.: "(1,5; 2; 0)".</summary>
    public static string P(XYZ p) => $"({N(Units.ToMeters(p.X))}; {N(Units.ToMeters(p.Y))}; {N(Units.ToMeters(p.Z))})";

    /// <summary>Categoria, nome e id de um elemento, ex.: "Paredes \"Genérica 20cm\" (id 123)".</summary>
    public static string Element(Document doc, ElementId id)
    {
        var e = doc.GetElement(id);
        return e == null ? $"id {id.Value} (não existe)" : $"{e.Category?.Name ?? "Elemento"} \"{e.Name}\" (id {id.Value})";
    }

    /// <summary>Quantos elementos por categoria, ex.: "3 Paredes, 2 Pisos".</summary>
    public static string ByCategory(Document doc, IEnumerable<ElementId> ids) => string.Join(", ", ids
        .Select(id => doc.GetElement(id)?.Category?.Name ?? "Outros")
        .GroupBy(c => c).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"));

    /// <summary>Área do polígono em planta (pontos em pés), em m², sempre positiva.</summary>
    public static double AreaM2(IReadOnlyList<XYZ> points) => Units.SquareFeetToSquareMeters(Math.Abs(
        points.Select((p, i) => p.X * points[(i + 1) % points.Count].Y - points[(i + 1) % points.Count].X * p.Y).Sum() / 2));
}
