/*
 * Lists the loaded types of one category resolved by Lookup.Category, filtered by a
 * case-insensitive substring of the "Family: Type" label from Lookup.TypeLabel, and returns one
 * page chosen by offset and limit. Each entry has id, family and name, plus a default flag when it
 * matches the category's default type. Size data is added by class: width and kind for wall types,
 * thickness for floor and roof types, and width/height read by AddSize for family symbols. total
 * counts the whole filtered list, and next_offset appears only while more entries remain.
 */
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

public sealed class ListTypesTool : RevitTool
{
    public override string Name => "list_types";
    public override string DisplayName => "Listar tipos disponíveis";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description => "Lista os tipos disponíveis (carregados no projeto) de uma categoria: id, família, nome e, para paredes/pisos/telhados/forros, a espessura. Use antes de criar elementos para escolher um tipo existente. Exemplos de categoria: walls, floors, roofs, ceilings, doors, windows, columns, structural_columns, structural_framing, furniture, plumbing_fixtures, lighting_fixtures, generic_models, title_blocks. Em projetos grandes, use filtros ou peça a página seguinte com offset.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("category", S.Str("Categoria (ex.: walls, doors, windows) ou BuiltInCategory (ex.: OST_Casework).")),
        S.Opt("name_contains", S.Str("Filtra pelo texto contido em \"Família: Tipo\".")),
        S.Opt("limit", S.Int("Máximo de tipos por página (padrão 100, máximo 300).")),
        S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")));

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var bic = Lookup.Category(doc, args.String("category"));
        var filter = args.OptString("name_contains");
        // The default type id is looked up once and then compared against each entry.
        var defaultId = Lookup.DefaultTypeId(doc, bic);
        var all = Lookup.Types(doc, bic)
            .Where(t => filter == null || Lookup.TypeLabel(t).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList();
        // Example: limit 0 becomes 1 and 1000 becomes 300; a negative offset becomes 0.
        var limit = Math.Clamp(args.Int("limit", 100), 1, 300);
        var offset = Math.Clamp(args.Int("offset", 0), 0, 10_000_000);

        var types = all.Skip(offset).Take(limit).Select(t =>
        {
            var entry = new Dictionary<string, object?>
            {
                ["id"] = t.Id.Value,
                ["family"] = t.FamilyName,
                ["name"] = t.Name,
            };
            if (t.Id == defaultId) entry["default"] = true;
            // The first matching case wins; types of any other class get only id, family and name.
            switch (t)
            {
                case WallType wt:
                    entry["width_m"] = Units.ToMeters(wt.Width);     // Width = total da camada = espessura
                    entry["kind"] = wt.Kind.ToString();
                    break;
                case FloorType ft:
                    // If the thickness parameter is missing, 0 is reported, so thickness_m 0 can
                    // also mean the value was not found.
                    entry["thickness_m"] = Units.ToMeters(ft.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM)?.AsDouble() ?? 0);
                    break;
                case RoofType rt:
                    entry["thickness_m"] = Units.ToMeters(rt.get_Parameter(BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM)?.AsDouble() ?? 0);
                    break;
                case FamilySymbol fs:
                    AddSize(fs, entry);
                    break;
            }
            return entry;
        }).ToList();
        var result = new Dictionary<string, object?>
        {
            ["category"] = bic.ToString(), ["total"] = all.Count, ["offset"] = offset,
            ["returned"] = types.Count, ["types"] = types,
        };
        // Example: 250 matches, offset 0, limit 100 gives next_offset 100; at offset 200 only 50
        // come back, and 250 is not less than 250, so no next_offset.
        if (offset + types.Count < all.Count) result["next_offset"] = offset + types.Count;
        return result;
    }

    /// <summary>
    /// Tries the casework, then door, then generic width/height parameters in order; because keys
    /// already set are skipped, the first double value found for each key wins.
    /// </summary>
    private static void AddSize(FamilySymbol fs, Dictionary<string, object?> d)
    {
        foreach (var (key, bip) in new[]
        {
            ("width_m", BuiltInParameter.CASEWORK_WIDTH), ("height_m", BuiltInParameter.CASEWORK_HEIGHT),
            ("width_m", BuiltInParameter.DOOR_WIDTH), ("height_m", BuiltInParameter.DOOR_HEIGHT),
            ("width_m", BuiltInParameter.GENERIC_WIDTH), ("height_m", BuiltInParameter.GENERIC_HEIGHT),
        })
        {
            if (d.ContainsKey(key)) continue;
            var p = fs.get_Parameter(bip);
            // Only parameters that have a value and store a double are written; otherwise the key
            // stays absent.
            if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                d[key] = Units.ToMeters(p.AsDouble());
        }
    }
}
