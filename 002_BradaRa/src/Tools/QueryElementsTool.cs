/*
 * Queries instances of a category, optionally limited to elements visible in the active view and
 * to one level through LevelFilter. Without a name filter, the total and the page come straight
 * from the collector. With one, a single pass counts every element whose name or type label
 * matches and keeps those after offset up to limit. Each element on the page is summarized by
 * Describe.Summary. When requested, it also gets the named parameter values, looked up on the
 * instance first and then on its type.
 */
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

public sealed partial class QueryElementsTool : RevitTool
{
    public override string Name => "query_elements";
    public override string DisplayName => "Consultar elementos";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description => "Busca elementos do modelo por categoria, com filtros opcionais de nível, vista ativa e nome/tipo. Retorna id, tipo, nível, localização (metros) e dados principais (ex.: comprimento e altura de paredes, área de ambientes). Use 'parameters' para incluir valores de parâmetros específicos. Em projetos grandes, use filtros ou peça a página seguinte com offset.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("category", S.Str("Categoria (ex.: walls, doors, rooms) ou BuiltInCategory.")),
        S.Opt("level", S.Str("Filtra pelo nível (nome ou id).")),
        S.Opt("in_active_view", S.Bool("Somente elementos visíveis na vista ativa.")),
        S.Opt("name_contains", S.Str("Filtra pelo texto contido no nome do elemento ou do tipo.")),
        S.Opt("parameters", S.Arr(S.Str("Nome do parâmetro"), "Nomes de parâmetros cujos valores devem ser incluídos.")),
        S.Opt("limit", S.Int("Máximo de elementos por página (padrão 50, máximo 200).")),
        S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")));

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var bic = Lookup.Category(doc, args.String("category"));
        var limit = Math.Clamp(args.Int("limit", 50), 1, 200);
        var offset = Math.Clamp(args.Int("offset", 0), 0, 10_000_000);
        var activeOnly = args.Bool("in_active_view", false);
        var levelName = args.OptString("level");
        // The level is resolved only when a level argument was given; a null level leaves the
        // collector unfiltered by level.
        var level = levelName != null ? Lookup.Level(doc, levelName) : null;

        // A fresh collector is built on each call, so the count and the page below run as separate
        // collections with the same filters.
        FilteredElementCollector Collector()
        {
            // The view-scoped constructor restricts the query to elements visible in the active
            // view.
            var c = activeOnly ? new FilteredElementCollector(doc, doc.ActiveView.Id) : new FilteredElementCollector(doc);
            c.OfCategory(bic).WhereElementIsNotElementType();
            if (level != null) c.WherePasses(LevelFilter(level.Id));
            return c;
        }
        var nameContains = args.OptString("name_contains");
        int total;
        List<Element> page;
        if (nameContains == null)
        {
            total = Collector().GetElementCount();
            // Paging relies on the collector returning elements in the same order on both calls.
            page = Collector().Skip(offset).Take(limit).ToList();
        }
        else
        {
            total = 0;
            page = new List<Element>();
            foreach (var el in Collector())
            {
                var type = doc.GetElement(el.GetTypeId()) as ElementType;
                // The match is a case-insensitive substring test on the element name or its
                // "Family: Type" label.
                var match = el.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0
                    || (type != null && Lookup.TypeLabel(type).IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!match) continue;
                total++;
                // total keeps counting after the page is full so it reflects all matches. Example:
                // offset 50 and limit 50 keep matches 51 to 100.
                if (total > offset && page.Count < limit) page.Add(el);
            }
        }

        var paramNames = args.Strings("parameters");
        var elements = page.Select(e =>
        {
            var dict = Describe.Summary(e);
            if (paramNames.Count > 0)
            {
                var values = new Dictionary<string, object?>();
                foreach (var name in paramNames)
                {
                    // Instance parameters take priority over type parameters; a name found on
                    // neither is reported as "(não existe)".
                    var p = e.LookupParameter(name) ?? (doc.GetElement(e.GetTypeId()) is { } t ? t.LookupParameter(name) : null);
                    values[name] = p == null ? "(não existe)" : Describe.Value(p);
                }
                dict["parameters"] = values;
            }
            return dict;
        }).ToList();
        var result = new Dictionary<string, object?> { ["category"] = bic.ToString(), ["total"] = total, ["offset"] = offset, ["returned"] = elements.Count, ["elements"] = elements };
        // next_offset is set only when matches remain beyond this page, using the same rule as
        // list_types.
        if (offset + elements.Count < total) result["next_offset"] = offset + elements.Count;
        return result;
    }
}
