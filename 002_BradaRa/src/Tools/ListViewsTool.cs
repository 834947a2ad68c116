/*
 * Lists the document's views, sheets and schedules, leaving out templates and internal or browser
 * view types. The list can be narrowed by view type and by a case-insensitive substring of the
 * name. Matches are sorted by view type name and then by view name, so offset paging gives the
 * same pages while the model is unchanged. Each row on a page carries the id, name, type, level,
 * sheet number and whether it is the active view.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BradaRa.Agent;

namespace BradaRa.Tools
{
    public sealed class ListViewsTool : RevitTool
    {
        public override string Name => "list_views";
        public override string DisplayName => "Listar vistas";
        public override ToolRisk Risk => ToolRisk.ReadOnly;
        public override string Description =>
            "Lista vistas, pranchas e tabelas do projeto (id, nome, tipo, nível, número da prancha). " +
            "Modelos de vista são omitidos. Em projetos grandes, use filtros ou peça a página seguinte com offset.";

        public override Dictionary<string, object> Schema => S.Obj(
            S.Opt("view_type", S.Str("Filtra pelo tipo de vista.",
                new[] { "FloorPlan", "CeilingPlan", "EngineeringPlan", "ThreeD", "Section",
                        "Elevation", "DrawingSheet", "Schedule", "DraftingView", "Legend", "AreaPlan" })),
            S.Opt("name_contains", S.Str("Filtra pelo texto contido no nome.")),
            S.Opt("limit", S.Int("Máximo de vistas por página (padrão 100, máximo 300).")),
            S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")));

        public override object? Execute(ToolContext ctx, ToolArgs args)
        {
            Document doc = ctx.Doc;
            string? type = args.OptString("view_type");
            string? filter = args.OptString("name_contains");
            var allNamed = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType is not ViewType.Internal and not ViewType.ProjectBrowser and not ViewType.SystemBrowser)
                .Where(v => type == null || v.ViewType.ToString().Equals(type, System.StringComparison.OrdinalIgnoreCase))
                .Where(v => filter == null || v.Name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name)
                .ToList();
            int limit = System.Math.Clamp(args.Int("limit", 100), 1, 300);
            int offset = System.Math.Clamp(args.Int("offset", 0), 0, 10_000_000);
            var returned = allNamed.Skip(offset).Take(limit)
                .Select(v => new Dictionary<string, object?>
                {
                    ["id"] = v.Id.Value,
                    ["name"] = v.Name,
                    ["view_type"] = v.ViewType.ToString(),
                    ["level"] = v.GenLevel?.Name,
                    ["sheet_number"] = (v as ViewSheet)?.SheetNumber,
                    ["is_active"] = doc.ActiveView?.Id == v.Id
                }).ToList();
            var result = new Dictionary<string, object?> { ["total"] = allNamed.Count, ["offset"] = offset, ["returned"] = returned.Count, ["views"] = returned };
            // The next page starts after the rows actually returned. With 120 matches, offset 100
            // and limit 50, 20 rows come back, and 120 is not below 120, so there is no
            // next_offset.
            if (offset + returned.Count < allNamed.Count) result["next_offset"] = offset + returned.Count;
            return result;
        }
    }
}
