/*
 * Turns loosely written names or ids from tool calls into Revit objects: categories, levels,
 * element types, family symbols, views, elements and view family types. Each resolver tries a
 * fixed series of matches from strictest to loosest (numeric element id, exact label, exact name,
 * substring) and returns the first hit. When nothing matches, it throws ToolException with a
 * message listing what the document offers. Type builds on Types and DefaultTypeId, Symbol hands
 * off to Type when a category is given, and Level relies on the elevation order from Levels. All
 * members are static and only read the Document passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>
/// Resolucao tolerante de nomes: a IA escolhe nomes com base no que os inventarios
/// devolveram, mas cada pequeno desvio (singular/plural, "OST_", maiusculas) iria
/// frustrar a execucao sem proveito. Tudo o que falha aqui lanca ToolException com
/// orientacao sobre o que existe. [CONCEITO]
/// </summary>
public static class Lookup
{
    /// <summary>
    /// Apelidos estaveis dos inventarios para as categorias usadas com mais frequencia.
    /// Sao chaves neutras em relacao a edicao do Revit; para o resto ainda funciona o
    /// nome normalizado q BuiltInCategory (com ou sem prefixo OST_).
    /// </summary>
    private static readonly Dictionary<string, BuiltInCategory> CategoryAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["walls"] = BuiltInCategory.OST_Walls, ["wall"] = BuiltInCategory.OST_Walls, ["paredes"] = BuiltInCategory.OST_Walls,
        ["floors"] = BuiltInCategory.OST_Floors, ["floor"] = BuiltInCategory.OST_Floors, ["pisos"] = BuiltInCategory.OST_Floors, ["lajes"] = BuiltInCategory.OST_Floors,
        ["roofs"] = BuiltInCategory.OST_Roofs, ["roof"] = BuiltInCategory.OST_Roofs, ["telhados"] = BuiltInCategory.OST_Roofs, ["coberturas"] = BuiltInCategory.OST_Roofs,
        ["ceilings"] = BuiltInCategory.OST_Ceilings, ["forros"] = BuiltInCategory.OST_Ceilings,
        ["doors"] = BuiltInCategory.OST_Doors, ["door"] = BuiltInCategory.OST_Doors, ["portas"] = BuiltInCategory.OST_Doors,
        ["windows"] = BuiltInCategory.OST_Windows, ["window"] = BuiltInCategory.OST_Windows, ["janelas"] = BuiltInCategory.OST_Windows,
        ["columns"] = BuiltInCategory.OST_Columns, ["architectural_columns"] = BuiltInCategory.OST_Columns,
        ["structural_columns"] = BuiltInCategory.OST_StructuralColumns, ["pilares"] = BuiltInCategory.OST_StructuralColumns,
        ["structural_framing"] = BuiltInCategory.OST_StructuralFraming, ["beams"] = BuiltInCategory.OST_StructuralFraming, ["vigas"] = BuiltInCategory.OST_StructuralFraming,
        ["structural_foundations"] = BuiltInCategory.OST_StructuralFoundation, ["foundations"] = BuiltInCategory.OST_StructuralFoundation, ["fundacoes"] = BuiltInCategory.OST_StructuralFoundation,
        ["rooms"] = BuiltInCategory.OST_Rooms, ["ambientes"] = BuiltInCategory.OST_Rooms,
        ["areas"] = BuiltInCategory.OST_Areas, ["spaces"] = BuiltInCategory.OST_MEPSpaces,
        ["furniture"] = BuiltInCategory.OST_Furniture, ["mobiliario"] = BuiltInCategory.OST_Furniture,
        ["furniture_systems"] = BuiltInCategory.OST_FurnitureSystems, ["casework"] = BuiltInCategory.OST_Casework, ["marcenaria"] = BuiltInCategory.OST_Casework,
        ["generic_models"] = BuiltInCategory.OST_GenericModel, ["generic_model"] = BuiltInCategory.OST_GenericModel,
        ["plumbing_fixtures"] = BuiltInCategory.OST_PlumbingFixtures, ["loucas"] = BuiltInCategory.OST_PlumbingFixtures,
        ["lighting_fixtures"] = BuiltInCategory.OST_LightingFixtures, ["luminarias"] = BuiltInCategory.OST_LightingFixtures,
        ["electrical_fixtures"] = BuiltInCategory.OST_ElectricalFixtures, ["electrical_equipment"] = BuiltInCategory.OST_ElectricalEquipment,
        ["mechanical_equipment"] = BuiltInCategory.OST_MechanicalEquipment, ["specialty_equipment"] = BuiltInCategory.OST_SpecialityEquipment,
        ["stairs"] = BuiltInCategory.OST_Stairs, ["escadas"] = BuiltInCategory.OST_Stairs,
        ["railings"] = BuiltInCategory.OST_StairsRailing, ["guarda_corpos"] = BuiltInCategory.OST_StairsRailing,
        ["ramps"] = BuiltInCategory.OST_Ramps, ["curtain_panels"] = BuiltInCategory.OST_CurtainWallPanels, ["curtain_mullions"] = BuiltInCategory.OST_CurtainWallMullions,
        ["levels"] = BuiltInCategory.OST_Levels, ["niveis"] = BuiltInCategory.OST_Levels,
        ["grids"] = BuiltInCategory.OST_Grids, ["eixos"] = BuiltInCategory.OST_Grids,
        ["views"] = BuiltInCategory.OST_Views, ["sheets"] = BuiltInCategory.OST_Sheets, ["pranchas"] = BuiltInCategory.OST_Sheets,
        ["schedules"] = BuiltInCategory.OST_Schedules, ["title_blocks"] = BuiltInCategory.OST_TitleBlocks, ["carimbos"] = BuiltInCategory.OST_TitleBlocks,
        ["text_notes"] = BuiltInCategory.OST_TextNotes, ["dimensions"] = BuiltInCategory.OST_Dimensions, ["room_tags"] = BuiltInCategory.OST_RoomTags, ["door_tags"] = BuiltInCategory.OST_DoorTags, ["window_tags"] = BuiltInCategory.OST_WindowTags,
        ["detail_items"] = BuiltInCategory.OST_DetailComponents, ["lines"] = BuiltInCategory.OST_Lines, ["room_separation_lines"] = BuiltInCategory.OST_RoomSeparationLines,
        ["topography"] = BuiltInCategory.OST_Toposolid, ["toposolid"] = BuiltInCategory.OST_Toposolid, ["site"] = BuiltInCategory.OST_Site, ["planting"] = BuiltInCategory.OST_Planting, ["parking"] = BuiltInCategory.OST_Parking,
        ["ducts"] = BuiltInCategory.OST_DuctCurves, ["pipes"] = BuiltInCategory.OST_PipeCurves, ["cable_trays"] = BuiltInCategory.OST_CableTray, ["conduits"] = BuiltInCategory.OST_Conduit, ["rebar"] = BuiltInCategory.OST_Rebar,
        ["mass"] = BuiltInCategory.OST_Mass, ["massas"] = BuiltInCategory.OST_Mass,
    };

    /// <summary>
    /// Returns the alias keys as declared. Lookups through the dictionary ignore case, but this
    /// sequence keeps each key's original spelling.
    /// </summary>
    public static IEnumerable<string> KnownCategoryAliases => CategoryAliases.Keys;

    /// <summary>Aceita alias estaveis, "Walls" ("OST_" opcional) nas categorias do modelo.</summary>
    public static BuiltInCategory Category(Document doc, string name)
    {
        // Trims the input and turns spaces into underscores, so "Structural Columns" hits the
        // alias "structural_columns". Aliases are tried before the enum, so "beams" gives
        // OST_StructuralFraming.
        string normalized = name.Trim().Replace(' ', '_');
        if (CategoryAliases.TryGetValue(normalized, out var fromAlias))
            return fromAlias;

        // Adds "OST_" only when it is missing, so "Walls" and "ost_walls" both parse to OST_Walls
        // because the parse ignores case. INVALID is rejected so it never comes back as a result.
        string candidate = normalized.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) ? normalized : "OST_" + normalized;
        if (Enum.TryParse<BuiltInCategory>(candidate, true, out var fromEnum) && fromEnum != BuiltInCategory.INVALID)
            return fromEnum;

        // Categorias do modelo (famílias personalizadas), por nome de exibicao.
        foreach (Category c in doc.Settings.Categories)
        {
            // Compares against the trimmed original name, not the normalized one, because display
            // names keep their spaces. Categories whose BuiltInCategory is INVALID are skipped
            // even when their name matches.
            if (string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase) && c.BuiltInCategory != BuiltInCategory.INVALID)
                return c.BuiltInCategory;
        }

        // The hint lists at most 60 aliases, keeping only keys that contain an underscore or end
        // in "s". For example, "walls", "pilares" and "structural_columns" are listed, while
        // "wall" and "site" are not.
        throw new ToolException($"Categoria '{name}' não reconhecida. Use um destes nomes: " +
            $"{string.Join(", ", CategoryAliases.Keys.Where(k => k.Contains('_') || k.EndsWith("s")).Take(60))}, " +
            "ou um BuiltInCategory do Revit (ex.: OST_GenericModel).");
    }

    /// <summary>
    /// Sorted by ascending elevation, so index 0 is the lowest level. Level relies on this for its
    /// default and for which match wins.
    /// </summary>
    public static List<Level> Levels(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

    /// <summary>
    /// Resolution order is: blank input picks a default, then a numeric element id, then an exact
    /// name, then a substring of the name.
    /// </summary>
    public static Level Level(Document doc, string? nameOrId, View? activeView = null)
    {
        var levels = Levels(doc);
        // Checked first, so the blank-input default below can safely index levels[0].
        if (levels.Count == 0)
            throw new ToolException("O documento não tem níveis. Crie um com create_levels.");

        // GenLevel is null for views that are not tied to a level. A null activeView also falls
        // through to the lowest level.
        if (string.IsNullOrWhiteSpace(nameOrId))
        {
            // Segue o do plano ativo; se a vista atual nao for um plano de planta, usa o nivel mais de baixo.
            return activeView?.GenLevel ?? levels[0];
        }

        // If the number parses but the element is not a Level, matching continues by name, so a
        // level literally named "100" can still be found.
        if (long.TryParse(nameOrId, out long id) && doc.GetElement(new ElementId(id)) is Level byId)
            return byId;

        // Both tiers pick the first hit in elevation order. For example, the query "1" against
        // "Térreo 0" and "Pavimento 1" matches only "Pavimento 1" by substring. The error lists
        // each level with its elevation converted through Units.ToMeters.
        return levels.FirstOrDefault(l => string.Equals(l.Name, nameOrId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? levels.FirstOrDefault(l => l.Name.IndexOf(nameOrId.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
            ?? throw new ToolException($"Nível '{nameOrId}' não encontrado. Níveis existentes: " +
                   string.Join(", ", levels.Select(l => $"\"{l.Name}\" ({Units.ToMeters(l.Elevation)} m)")));
    }

    /// <summary>Tipos carregados para a categoria, ordenados por familia e nome.</summary>
    public static List<ElementType> Types(Document doc, BuiltInCategory category) =>
        new FilteredElementCollector(doc).OfCategory(category).WhereElementIsElementType()
            .Cast<ElementType>().OrderBy(t => t.FamilyName).ThenBy(t => t.Name).ToList();

    /// <summary>
    /// Falls back to the bare type name when FamilyName is null or empty, which avoids a leading ":
    /// ".
    /// </summary>
    public static string TypeLabel(ElementType type) =>
        string.IsNullOrEmpty(type.FamilyName) ? type.Name : $"{type.FamilyName}: {type.Name}";

    /// <summary>Resolve um tipo pelo id, "Familia: Tipo", nome do tipo ou so nome da familia. [CONCEITO]</summary>
    public static ElementType Type(Document doc, BuiltInCategory category, string? nameOrId)
    {
        // Sorted by family name, then type name, so types[0] and the substring tier are
        // deterministic.
        var types = Types(doc, category);
        if (types.Count == 0)
            throw new ToolException($"Nenhum tipo carregado para a categoria {category}. Carregue uma família dessa categoria no projeto.");

        // A blank query uses the document's default type for the category when one resolves to an
        // ElementType. Otherwise it takes the first type in sorted order.
        if (string.IsNullOrWhiteSpace(nameOrId))
        {
            var defaultId = DefaultTypeId(doc, category);
            if (defaultId != ElementId.InvalidElementId && doc.GetElement(defaultId) is ElementType fallback)
                return fallback;
            return types[0];
        }

        string query = nameOrId.Trim();
        // An id is only accepted when the element it points to is an ElementType.
        if (long.TryParse(query, out long id) && doc.GetElement(new ElementId(id)) is ElementType byId)
            return byId;

        // Tiers in order: exact "Family: Type" label, then exact type name, then a label
        // substring. For example, "Basic Wall: Generic - 200mm" matches the first tier, "Generic -
        // 200mm" the second, and "200" the third, taking the first such type in sorted order.
        var exact = types.FirstOrDefault(t => string.Equals(TypeLabel(t), query, StringComparison.OrdinalIgnoreCase))
                 ?? types.FirstOrDefault(t => string.Equals(t.Name, query, StringComparison.OrdinalIgnoreCase))
                 ?? types.FirstOrDefault(t => TypeLabel(t).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

        // Shows at most 40 types with their ids. With 55 types loaded, the message ends with "...
        // (+15; use list_types com name_contains)".
        return exact ?? throw new ToolException($"Tipo '{nameOrId}' não encontrado na categoria {category}. Tipos disponíveis: " +
            string.Join("; ", types.Take(40).Select(t => $"\"{TypeLabel(t)}\" (id {t.Id.Value})")) + (types.Count > 40 ? $" ... (+{types.Count - 40}; use list_types com name_contains)" : string.Empty));
    }

    /// <summary>Tipo de familia carregavel (ex.: place_component), com ou sem categoria na chamada.</summary>
    public static FamilySymbol Symbol(Document doc, string nameOrId, BuiltInCategory? category)
    {
        // With a category, matching goes through Type. That call can return a system type such as
        // a WallType, which is not a FamilySymbol, so the cast fails into this error.
        if (category is BuiltInCategory c)
        {
            var type = Type(doc, c, nameOrId);
            return type as FamilySymbol
                   ?? throw new ToolException($"'{TypeLabel(type)}' não é um tipo de família carregável.");
        }

        // Without a category, the search covers every loaded FamilySymbol in the document.
        string query = nameOrId.Trim();
        if (long.TryParse(query, out long id) && doc.GetElement(new ElementId(id)) is FamilySymbol byId)
            return byId;

        // This list is not sorted, so when several symbols match, the collector's order decides
        // which one is returned.
        var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        // Uses the same three tiers as Type: exact label, exact type name, then label substring.
        var match = symbols.FirstOrDefault(t => string.Equals(TypeLabel(t), query, StringComparison.OrdinalIgnoreCase))
                 ?? symbols.FirstOrDefault(t => string.Equals(t.Name, query, StringComparison.OrdinalIgnoreCase))
                 ?? symbols.FirstOrDefault(t => TypeLabel(t).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

        return match ?? throw new ToolException($"Tipo de família '{nameOrId}' não encontrado. Use list_types (com a categoria) para ver os tipos carregados.");
    }

    public static ElementId DefaultTypeId(Document doc, BuiltInCategory category)
    {
        // Only these five categories map to an ElementTypeGroup. Any other category asks for the
        // default family type by category id instead.
        ElementTypeGroup? group = category switch
        {
            BuiltInCategory.OST_Walls => ElementTypeGroup.WallType,
            BuiltInCategory.OST_Floors => ElementTypeGroup.FloorType,
            BuiltInCategory.OST_Roofs => ElementTypeGroup.RoofType,
            BuiltInCategory.OST_Ceilings => ElementTypeGroup.CeilingType,
            BuiltInCategory.OST_TextNotes => ElementTypeGroup.TextNoteType,
            _ => null,
        };

        // Any exception from either Revit call becomes InvalidElementId. Callers such as Type then
        // fall back to their own choice.
        try
        {
            return group is ElementTypeGroup g ? doc.GetDefaultElementTypeId(g) : doc.GetDefaultFamilyTypeId(new ElementId(category));
        }
        catch
        {
            return ElementId.InvalidElementId;
        }
    }

    public static View View(Document doc, string nameOrId)
    {
        string query = nameOrId.Trim();

        // The id path does not filter out templates, so a template view can be returned by id but
        // never by name.
        if (long.TryParse(query, out long id) && doc.GetElement(new ElementId(id)) is View byId)
            return byId;

        // Templates are excluded here, so names shared with templates do not shadow real views.
        var all = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();

        // Order is: exact view name, then sheet number (for example "A101"), then a name
        // substring. An exact name wins over a sheet whose number equals the query.
        View? match = all.FirstOrDefault(v => string.Equals(v.Name, query, StringComparison.OrdinalIgnoreCase))
            ?? all.OfType<ViewSheet>().FirstOrDefault(s => string.Equals(s.SheetNumber, query, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(v => v.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

        return match ?? throw new ToolException($"Vista '{nameOrId}' não encontrada. Use list_views para ver as vistas existentes.");
    }

    /// <summary>
    /// Throws instead of returning null, and the message carries the numeric id value.
    /// </summary>
    public static Element Element(Document doc, ElementId id) =>
        doc.GetElement(id) ?? throw new ToolException($"Elemento {id.Value} não existe no documento ativo.");

    /// <summary>
    /// Returns the first ViewFamilyType of the requested family in collector order. It throws when
    /// the project has none of that family.
    /// </summary>
    public static ViewFamilyType ViewFamilyType(Document doc, ViewFamily family) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == family)
        ?? throw new ToolException($"O projeto não tem um tipo de vista para {family}.");
}
