using Autodesk.Revit.DB;

namespace BradaRa.Tools;

public sealed partial class QueryElementsTool
{
    /// <summary>Elementos associados ao nível (o nível de base, para paredes e pilares).</summary>
    private static ElementFilter LevelFilter(ElementId levelId) => new ElementLevelFilter(levelId);
}
