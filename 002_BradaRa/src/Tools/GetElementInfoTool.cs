/*
 * Reads a capped batch of requested element ids and returns, for each, the Describe.Summary
 * dictionary extended with its bounding box and parameters, plus the type's parameters when asked.
 * Ids past the cap are not read. They come back as raw values in nao_lidos with an aviso message,
 * so the caller can fetch them in a later call. An id that resolves to no element gives an error
 * entry instead of failing the whole batch.
 */
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

public sealed class GetElementInfoTool : RevitTool
{
    public override string Name => "get_element_info";
    public override string DisplayName => "Ler detalhes de elementos";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description => "Detalhes completos de elementos pelo id: categoria, tipo, nível, localização, caixa envolvente e todos os parâmetros (comprimentos em m, áreas em m², ângulos em graus). Opcionalmente inclui os parâmetros do tipo. Devolve { elements, nao_lidos? }.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("element_ids", S.Ids("Ids dos elementos (máximo 15; com include_type_parameters, 8). Os demais voltam em nao_lidos.")),
        S.Opt("include_type_parameters", S.Bool("Inclui também os parâmetros do tipo do elemento.")),
        S.Opt("include_empty", S.Bool("Inclui parâmetros sem valor.")));

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var includeType = args.Bool("include_type_parameters", false);
        var includeEmpty = args.Bool("include_empty", false);
        var ids = args.Ids("element_ids").ToList();
        // Example: 20 ids with include_type_parameters gives limit 8, so the first 8 are described
        // and the other 12 are listed in nao_lidos.
        var limit = includeType ? 8 : 15;   // o lote vai ao modelo via ferramenta; mantém-se enxuto

        var elements = ids.Take(limit).Select(id =>
        {
            var el = doc.GetElement(id);
            // Both branches cast to object so the lambda has a single return type; a missing
            // element keeps its place in the list as { id, error }.
            if (el == null) return (object)new { id = id.Value, error = "não encontrado" };
            var dict = Describe.Summary(el);
            dict["bounding_box"] = Describe.BoundingBox(el);
            dict["parameters"] = Describe.Parameters(el, includeEmpty);
            // Type parameters are added only when the type id resolves to an ElementType;
            // otherwise the key is simply absent.
            if (includeType && doc.GetElement(el.GetTypeId()) is ElementType type)
                dict["type_parameters"] = Describe.Parameters(type, includeEmpty);
            return (object)dict;
        }).ToList();

        var result = new Dictionary<string, object?> { ["elements"] = elements };
        // nao_lidos and aviso appear only when the cap cut the list, so their absence means every
        // requested id was handled.
        if (ids.Count > limit)
        {
            result["nao_lidos"] = ids.Skip(limit).Select(i => i.Value).ToList();
            result["aviso"] = $"Só {limit} elementos são lidos por chamada; peça os ids de nao_lidos em outra chamada.";
        }
        return result;
    }
}
