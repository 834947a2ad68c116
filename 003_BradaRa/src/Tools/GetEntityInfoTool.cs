/*
 * Reads full details of up to 20 entities named by handle inside one read transaction. It returns
 * their descriptions, any handles that could not be resolved, and the handles beyond the first 20
 * so the caller can request them in a follow-up call.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace BradaRa.Tools;

public sealed class GetEntityInfoTool : CadTool
{
    public override string Name => "get_entity_info";
    public override string DisplayName => "Ler objetos";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description =>
        "Detalhes completos de objetos pelos handles: todos os vértices (com bulges) de polilinhas, " +
        "texto completo, atributos e propriedades de blocos dinâmicos, pontos de cotas, limites " +
        "(bounding box) etc. Até 20 objetos por chamada; os demais voltam em nao_lidos.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("handles", CadSchema.Handles("Objetos (até 20; os demais voltam em nao_lidos).")));

    public override object Execute(CadContext ctx, ToolArgs args) => ctx.Read(tr =>
    {
        var missing = new List<string>();
        var all = args.Handles("handles").ToList();
        // Only the first 20 handles are resolved; Cad.EntityIds puts the ones it cannot resolve
        // into missing, which becomes not_found.
        var batch = Cad.EntityIds(ctx.Db, tr, all.Take(20), missing);
        // Each resolved id is cast straight to Entity and described with true, where
        // GetSelectionTool passes false for its per-item summary.
        var entities = batch.Select(id => Describe.Entity((Entity)tr.GetObject(id, OpenMode.ForRead), tr, true)).ToList();

        var result = new Dictionary<string, object> { ["entities"] = entities };
        if (missing.Count > 0) result["not_found"] = missing;
        // With 25 handles, handles 21 to 25 come back in nao_lidos, along with a warning telling
        // the caller to ask for them in another call.
        if (all.Count > 20)
        {
            result["nao_lidos"] = all.Skip(20).ToList();
            result["aviso"] = "Só 20 objetos são lidos por chamada; peça os handles de nao_lidos em outra chamada.";
        }
        return result;
    });
}
