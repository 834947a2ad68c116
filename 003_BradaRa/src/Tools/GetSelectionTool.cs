/*
 * Lists the user's current pickfirst selection in pages. It tallies every selected entity by DXF
 * type but describes only the slice from offset to offset+limit. SelectImplied runs before the
 * transaction; all object reads happen inside ctx.Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace BradaRa.Tools;

public sealed class GetSelectionTool : CadTool
{
    public override string Name => "get_selection";
    public override string DisplayName => "Ler seleção";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description =>
        "Objetos selecionados agora pelo usuário no AutoCAD (seleção com grips, antes de um comando), com o " +
        "resumo de cada um. Use quando o usuário disser \"estes\", \"os selecionados\" etc. Em projetos " +
        "grandes, use filtros ou peça a página seguinte com offset.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Opt("limit", S.Int("Máximo de objetos descritos por página (padrão 100, máximo 500).")),
        S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")));

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        var psr = ctx.Ed.SelectImplied();
        // A non-OK status or a null value is treated as an empty selection. That leads to the
        // early "nothing selected" message instead of a page.
        var ids = psr.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && psr.Value != null
            ? psr.Value.GetObjectIds()
            : Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

        if (ids.Length == 0)
            return new { count = 0, message = "Nada selecionado. Peça ao usuário para selecionar os objetos no AutoCAD (sem comando ativo) e repetir." };

        // Out-of-range paging values are clamped rather than rejected: limit 0 becomes 1, limit
        // 1000 becomes 500, and a negative offset becomes 0.
        int limit = Math.Clamp(args.Int("limit", 100), 1, 500);
        int offset = Math.Clamp(args.Int("offset", 0), 0, 10_000_000);

        return ctx.Read(tr =>
        {
            var byType = new Dictionary<string, int>();
            var page = new List<Dictionary<string, object?>>();
            int position = 0;
            foreach (var id in ids)
            {
                // Non-entity objects are skipped before position advances, so they neither count
                // in by_type nor take a paging slot.
                if (tr.GetObject(id, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Entity entity) continue;
                var type = Describe.DxfName(entity);
                byType[type] = byType.TryGetValue(type, out var c) ? c + 1 : 1;
                // The loop keeps running after the page is full so by_type covers the whole
                // selection. For example, offset 100 and limit 100 over 250 entities describes
                // positions 100 to 199 while tallying all 250.
                if (position++ < offset || page.Count >= limit) continue;
                page.Add(Describe.Entity(entity, tr, false));
            }

            var result = new Dictionary<string, object?>
            {
                ["total"] = ids.Length,
                ["count"] = ids.Length,
                ["offset"] = offset,
                ["returned"] = page.Count,
                ["by_type"] = byType,
                ["entities"] = page,
            };
            // next_offset is offered while offset plus returned is below ids.Length: with 250 ids,
            // offset 100 and 100 returned, it is 200.
            if (offset + page.Count < ids.Length) result["next_offset"] = offset + page.Count;
            return result;
        });
    }
}
