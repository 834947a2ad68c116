/*
 * Reads the element ids the user currently has selected in Revit, pages through them using clamped
 * limit and offset arguments, and returns a summary of each element found along with paging
 * counts. A next_offset key appears only while selected ids remain beyond the current page.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BradaRa.Agent;

namespace BradaRa.Tools
{
    public sealed class GetSelectionTool : RevitTool
    {
        public override string Name => "get_selection";
        public override string DisplayName => "Ler a seleção atual";
        public override ToolRisk Risk => ToolRisk.ReadOnly;
        public override string Description =>
            "Retorna os elementos atualmente selecionados pelo usuário no Revit (resumo de cada um). " +
            "Em projetos grandes, use filtros ou peça a página seguinte com offset.";

        public override Dictionary<string, object> Schema => S.Obj(
            S.Opt("limit", S.Int("Máximo de elementos por página (padrão 100, máximo 200).")),
            S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")));

        public override object? Execute(ToolContext ctx, ToolArgs args)
        {
            Document doc = ctx.Doc;
            // Paging indexes into this list, so if the selection changes between calls, each
            // offset points at different elements.
            List<ElementId> ids = ctx.RequireUiDoc.Selection.GetElementIds().ToList();
            int limit = System.Math.Clamp(args.Int("limit", 100), 1, 200);
            int offset = System.Math.Clamp(args.Int("offset", 0), 0, 10_000_000);
            var elements = ids.Skip(offset).Take(limit)
                              .Select(id => doc.GetElement(id))
                              .Where(e => e != null)
                              .Select(e => Describe.Summary(e!))
                              .ToList();
            var result = new Dictionary<string, object?> { ["total"] = ids.Count, ["count"] = ids.Count, ["offset"] = offset, ["returned"] = elements.Count, ["elements"] = elements };
            // Example: with 250 ids, offset 200 and limit 100, the sum is 300, which is not below
            // 250, so next_offset is omitted.
            if (offset + limit < ids.Count) result["next_offset"] = offset + limit;
            return result;
        }
    }
}
