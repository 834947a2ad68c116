/*
 * Builds a snapshot of the Revit session and active document. The Revit version and the titles of
 * open non-linked documents are always filled in. Without a UI document it returns early with
 * document set to null and a note. Otherwise it adds document flags, the length unit, the active
 * view, levels with elevations, phases, project information and instance counts for a fixed set of
 * categories.
 */
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

public sealed class GetProjectInfoTool : RevitTool
{
    public override string Name => "get_project_info";
    public override string DisplayName => "Ler informações do projeto";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    /// <summary>
    /// Returning false means Execute must cope with no open document, which it does by checking
    /// UiDoc before reading ctx.Doc.
    /// </summary>
    public override bool RequiresDocument => false;
    public override string Description => "Visão geral do documento ativo do Revit: título, caminho, versão do Revit, vista ativa, níveis, unidade de comprimento do projeto, fases e contagem de elementos por categoria principal. Use no início de uma tarefa para entender o modelo antes de criar ou alterar algo.";
    public override Dictionary<string, object> Schema => S.Obj();

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var app = ctx.UiApp.Application;
        var result = new Dictionary<string, object?>
        {
            ["revit_version"] = app.VersionName + " (" + app.VersionBuild + ")",
            ["open_documents"] = app.Documents.Cast<Document>().Where(d => !d.IsLinked).Select(d => d.Title).ToList(),
        };
        // The early return must stay before any use of ctx.Doc, because everything below assumes a
        // document exists.
        if (ctx.UiDoc == null)
        {
            result["document"] = null;
            result["note"] = "Nenhum documento aberto.";
            return result;
        }
        var doc = ctx.Doc;
        var view = doc.ActiveView;
        result["document"] = new Dictionary<string, object?>
        {
            ["title"] = doc.Title,
            ["path"] = string.IsNullOrEmpty(doc.PathName) ? "(não salvo)" : doc.PathName,
            ["is_family_document"] = doc.IsFamilyDocument,
            ["is_workshared"] = doc.IsWorkshared,
            ["is_modified"] = doc.IsModified,
            ["length_unit"] = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().TypeId,
        };
        // active_view is null when the document has no active view; level is null for views
        // without a generating level.
        result["active_view"] = view == null ? null : new Dictionary<string, object?>
        {
            ["id"] = view.Id.Value, ["name"] = view.Name,
            ["view_type"] = view.ViewType.ToString(), ["level"] = view.GenLevel?.Name,
        };
        result["levels"] = Lookup.Levels(doc)
            .Select(l => new { id = l.Id.Value, name = l.Name, elevation_m = Units.ToMeters(l.Elevation) })
            .ToList();
        result["phases"] = doc.Phases.Cast<Phase>().Select(p => p.Name).ToList();
        var info = doc.ProjectInformation;
        // The project_information key is left out entirely when the document has none.
        if (info != null)
            result["project_information"] = new Dictionary<string, object?>
            {
                ["name"] = info.Name, ["number"] = info.Number, ["client"] = info.ClientName,
                ["address"] = info.Address, ["status"] = info.Status,
            };

        var counts = new Dictionary<string, int>();
        // Fixed list of 14 alias/category pairs. WhereElementIsNotElementType makes each count
        // cover instances only, not types.
        foreach (var (alias, bic) in new[]
        {
            ("walls", BuiltInCategory.OST_Walls), ("floors", BuiltInCategory.OST_Floors),
            ("roofs", BuiltInCategory.OST_Roofs), ("ceilings", BuiltInCategory.OST_Ceilings),
            ("doors", BuiltInCategory.OST_Doors), ("windows", BuiltInCategory.OST_Windows),
            ("rooms", BuiltInCategory.OST_Rooms), ("columns", BuiltInCategory.OST_Columns),
            ("structural_columns", BuiltInCategory.OST_StructuralColumns),
            ("structural_framing", BuiltInCategory.OST_StructuralFraming),
            ("furniture", BuiltInCategory.OST_Furniture), ("stairs", BuiltInCategory.OST_Stairs),
            ("grids", BuiltInCategory.OST_Grids), ("sheets", BuiltInCategory.OST_Sheets),
        })
        {
            var count = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().GetElementCount();
            // Categories with zero instances are omitted, so a missing alias means a count of
            // zero.
            if (count > 0) counts[alias] = count;
        }
        result["element_counts"] = counts;
        return result;
    }
}
