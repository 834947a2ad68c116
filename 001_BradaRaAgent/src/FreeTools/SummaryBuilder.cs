/*
 * Shapes a small JSON fact document from one of three desktop hosts into a read-only report of
 * labelled two-column tables, followed by a closing note that nothing was changed. Build parses
 * the JSON, fills the report header and hands the root element to the shaping routine for the
 * host. Each routine fills tables through the shared helpers. Missing or blank values produce no
 * row, and tables left empty are never attached, so the report lists only facts that were present.
 */
using System.Text.Json;

namespace BradaRa.Agent.FreeTools;

/// <summary>
/// Summary report for the three desktop applications. The data arrives as a
/// small JSON document; this class only shapes it into fixed, labelled
/// tables and plain statements. Nothing is analysed and nothing is modified.
/// </summary>
public static class SummaryBuilder
{
    public static FreeReport Build(FreeHostKind host, FreeProject project, string infoJson,
        IReadOnlyList<RoomFact> rooms, DateTimeOffset now)
    {
        // The document is disposed when Build returns, so every JsonElement must be read into
        // strings before then; invalid JSON makes Parse throw before any report exists.
        using var doc = JsonDocument.Parse(infoJson);
        var root = doc.RootElement;
        var report = new FreeReport
        {
            Kind = "resumo",
            Title = "Resumo do " + FreeTexts.Doc(host),
            Host = host,
            ProjectKey = project.Key,
            ProjectTitle = project.Title,
            CreatedAt = now
        };

        // Any host value other than Revit or AutoCad falls through to the SketchUp shaping.
        switch (host)
        {
            case FreeHostKind.Revit: Revit(root, rooms, report); break;
            case FreeHostKind.AutoCad: AutoCad(root, report); break;
            default: SketchUp(root, report); break;
        }

        // The note is added after the tables, so it always comes last in the report.
        report.Notes.Add("Nada foi alterado no " + FreeTexts.Content(host) + ".");
        return report;
    }

    // ---- shared shaping -------------------------------------------------------

    static ReportTable Table(string title, params string[] columns) =>
        new() { Title = title, Columns = columns.ToList() };

    /// <summary>
    /// Null, empty or whitespace values are dropped, so a fact absent from the JSON leaves no row
    /// rather than an empty one.
    /// </summary>
    static void Add(ReportTable table, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            table.Rows.Add(new List<string> { label, value });
    }

    /// <summary>
    /// A null input stays null, so Add skips the row; true becomes "sim" and false "não".
    /// </summary>
    static string? YesNo(bool? value) => value == null ? null : value.Value ? "sim" : "não";

    /// <summary>
    /// Empty tables are never attached, so a host that sent none of a table's facts shows no
    /// heading for it.
    /// </summary>
    static void AddIfAny(FreeReport report, ReportTable table)
    {
        if (table.Rows.Count > 0) report.Tables.Add(table);
    }

    // ---- Revit ----------------------------------------------------------------

    static readonly (string Key, string Label)[] RevitCounts =
    {
        ("walls", "Paredes"), ("floors", "Pisos"), ("roofs", "Telhados"), ("ceilings", "Forros"),
        ("doors", "Portas"), ("windows", "Janelas"), ("columns", "Pilares"),
        ("structural_columns", "Pilares estruturais"), ("structural_framing", "Vigas"),
        ("stairs", "Escadas"), ("furniture", "Mobiliário"), ("rooms", "Ambientes"),
        ("grids", "Eixos"), ("sheets", "Pranchas")
    };

    static void Revit(JsonElement r, IReadOnlyList<RoomFact> rooms, FreeReport report)
    {
        var project = Table("Projeto", "Item", "Valor");
        Add(project, "Título", Json.Str(r, "document.title"));
        Add(project, "Arquivo", Json.Str(r, "document.path"));
        Add(project, "Nome do projeto", Json.Str(r, "project_information.name"));
        Add(project, "Número", Json.Str(r, "project_information.number"));
        Add(project, "Cliente", Json.Str(r, "project_information.client"));
        Add(project, "Endereço", Json.Str(r, "project_information.address"));
        Add(project, "Situação", Json.Str(r, "project_information.status"));
        Add(project, "Trabalho compartilhado", YesNo(Json.Bool(r, "document.is_workshared")));
        AddIfAny(report, project);

        // Storeys, ordered bottom up by elevation.
        var levels = Table("Pavimentos", "Nível", "Elevação (m)");
        // Levels without an elevation sort as double.MaxValue and land last, and OrderBy is
        // stable, so ties keep their JSON order. For example, elevations 3.0, missing and 0.0 come
        // out as 0.0, 3.0 and then the missing one. Unlike Add, a level with no name still gets a
        // row with an empty cell.
        foreach (var level in Json.Arr(r, "levels").OrderBy(l => Json.Num(l, "elevation_m") ?? double.MaxValue))
            levels.Rows.Add(new List<string>
            {
                Json.Str(level, "name") ?? string.Empty,
                Json.Num(level, "elevation_m") is { } e ? e.ToString("N2", FreeTexts.PtBr) : string.Empty
            });
        AddIfAny(report, levels);

        var counts = Table("Quantidades", "Categoria", "Quantidade");
        foreach (var (key, label) in RevitCounts)
        {
            var value = Json.Num(r, "element_counts." + key);
            // The pattern "is > 0" rejects null, zero and negative counts. Rows follow the order
            // of RevitCounts, not the order of the JSON.
            if (value is > 0) counts.Rows.Add(new List<string> { label, FreeTexts.Number(value.Value) });
        }

        AddIfAny(report, counts);

        // The area table is attached only when at least one normalized room is both placed and
        // enclosed, and it is built from the rooms list as it was passed in.
        if (RoomCheck.Normalize(rooms).Any(x => x.Placed && x.Enclosed))
            report.Tables.Add(RoomCheck.AreaTable(rooms));
    }

    // ---- AutoCAD ---------------------------------------------------------------

    static readonly Dictionary<string, string> CadTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LINE"] = "Linhas", ["LWPOLYLINE"] = "Polilinhas", ["POLYLINE"] = "Polilinhas 3D",
        ["ARC"] = "Arcos", ["CIRCLE"] = "Círculos", ["ELLIPSE"] = "Elipses", ["SPLINE"] = "Splines",
        ["POINT"] = "Pontos", ["TEXT"] = "Textos", ["MTEXT"] = "Textos de várias linhas",
        ["INSERT"] = "Blocos inseridos", ["DIMENSION"] = "Cotas", ["HATCH"] = "Hachuras",
        ["LEADER"] = "Chamadas", ["MULTILEADER"] = "Chamadas múltiplas"
    };

    static void AutoCad(JsonElement r, FreeReport report)
    {
        var drawing = Table("Desenho", "Item", "Valor");
        Add(drawing, "Arquivo", Json.Str(r, "file"));
        Add(drawing, "Unidades", Json.Str(r, "units.name"));
        // The formatted extent needs both width and height as numbers. Otherwise the row falls
        // back to whatever Json.Str yields for the whole model_extents value.
        if (Json.Num(r, "model_extents.width") is { } width && Json.Num(r, "model_extents.height") is { } height)
            Add(drawing, "Extensão do Model",
                $"{FreeTexts.Number(width)} × {FreeTexts.Number(height)} (unidades do desenho)");
        else
            Add(drawing, "Extensão do Model", Json.Str(r, "model_extents"));
        Add(drawing, "Objetos no Model", Json.Num(r, "model_entities") is { } total ? FreeTexts.Number(total) : null);
        Add(drawing, "Camadas", Json.Num(r, "layers") is { } layers ? FreeTexts.Number(layers) : null);
        Add(drawing, "Blocos", Json.Num(r, "block_definitions") is { } blocks ? FreeTexts.Number(blocks) : null);
        var layouts = Json.Strings(r, "layouts", 50);
        // The Layouts row appears only when the key exists, and an existing key with no strings
        // reads "nenhum", which is distinct from a missing key.
        if (Json.At(r, "layouts") != null)
            Add(drawing, "Layouts", layouts.Count > 0 ? string.Join(", ", layouts) : "nenhum");
        // When the xrefs key exists, its array items are counted, so a present but empty array
        // shows 0.
        if (Json.At(r, "xrefs") != null)
            Add(drawing, "Referências externas", FreeTexts.Number(Json.Arr(r, "xrefs").Count));
        Add(drawing, "Imagens", Json.Num(r, "raster_images") is { } images ? FreeTexts.Number(images) : null);
        AddIfAny(report, drawing);

        var types = Table("Objetos do Model por tipo", "Tipo", "Quantidade");
        // Non-numeric values are skipped, and rows follow the property order of the JSON object.
        foreach (var property in Json.Props(r, "model_entities_by_type").Where(p => p.Value.ValueKind == JsonValueKind.Number))
        {
            // The lookup ignores case, so "line" and "LINE" both map to "Linhas"; an unlisted type
            // such as "3DFACE" is shown under its raw name.
            var name = CadTypes.TryGetValue(property.Name, out var mapped) ? mapped : property.Name;
            types.Rows.Add(new List<string> { name, FreeTexts.Number(property.Value.GetDouble()) });
        }

        AddIfAny(report, types);
    }

    // ---- SketchUp ---------------------------------------------------------------

    static readonly Dictionary<string, string> SketchUpTypes = new(StringComparer.Ordinal)
    {
        ["face"] = "Faces", ["edge"] = "Arestas", ["group"] = "Grupos", ["component"] = "Componentes inseridos",
        ["image"] = "Imagens", ["text"] = "Textos", ["dimension"] = "Cotas", ["guide"] = "Guias"
    };

    static void SketchUp(JsonElement r, FreeReport report)
    {
        var model = Table("Modelo", "Item", "Valor");
        Add(model, "Título", Json.Str(r, "title"));
        Add(model, "Arquivo", Json.Str(r, "path"));
        Add(model, "Tamanho", Json.Num(r, "file_size_mb") is { } size ? FreeTexts.Number(size) + " MB" : null);
        Add(model, "Unidades", Json.Str(r, "display_units"));
        // All three bounds components must be numeric, or the dimensions row is left out entirely.
        if (Json.Num(r, "bounds.size.0") is { } bx && Json.Num(r, "bounds.size.1") is { } by &&
            Json.Num(r, "bounds.size.2") is { } bz)
            Add(model, "Dimensões gerais (m)",
                $"{bx.ToString("N2", FreeTexts.PtBr)} × {by.ToString("N2", FreeTexts.PtBr)} × {bz.ToString("N2", FreeTexts.PtBr)}");
        Add(model, "Georreferenciado", YesNo(Json.Bool(r, "georeferenced")));
        AddIfAny(report, model);

        var counts = Table("Quantidades", "Item", "Quantidade");
        // These counts have no positive check, unlike the Revit counts, so a reported zero still
        // gets a row.
        foreach (var (key, label) in new[]
        {
            ("definitions", "Componentes (definições)"), ("group_definitions", "Definições de grupo"),
            ("materials", "Materiais"), ("tags", "Tags"), ("scenes", "Cenas"), ("styles", "Estilos")
        })
            if (Json.Num(r, key) is { } value)
                counts.Rows.Add(new List<string> { label, FreeTexts.Number(value) });

        // The all-contents counts include everything inside components.
        foreach (var property in Json.Props(r, "all_contents_with_nested_instances").Where(p =>
                     p.Value.ValueKind == JsonValueKind.Number))
        {
            // This lookup is case-sensitive, so "Face" stays raw while "face" maps to "Faces".
            var name = SketchUpTypes.TryGetValue(property.Name, out var mapped) ? mapped : property.Name;
            // The suffix marks that nested copies are counted, which keeps these rows apart from
            // the definition counts above.
            counts.Rows.Add(new List<string> { name + " (contando as cópias)", FreeTexts.Number(property.Value.GetDouble()) });
        }

        AddIfAny(report, counts);
    }
}
