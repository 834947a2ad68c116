/*
 * Static helpers used by the AutoCAD tools to turn the text they receive into drawing objects and
 * back. Handle strings are normalized and resolved to ObjectIds, and color, lineweight and
 * linetype text is parsed into AutoCAD values, with ColorText and LineWeightText producing text
 * the parsers accept again. Methods that take a Transaction work inside the caller's transaction
 * and may open tables for write, add records or restore erased ones. CurrentLayerName and
 * MissingLayers open their own short open-close transactions instead. The last group frames the
 * active viewport on a box and measures the union of model-space extents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Helpers compartilhados pelas ferramentas AutoCAD (handles, cores, camadas...).</summary>
public static class Cad
{
    /// <summary>
    /// All number parsing and formatting here uses the invariant culture, so "0.25" and hex handles
    /// read the same on any machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Cores ACI comuns no desenho por nome.
    private static readonly Dictionary<string, short> ColorNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = 1,
        ["vermelho"] = 1,
        ["yellow"] = 2,
        ["amarelo"] = 2,
        ["green"] = 3,
        ["verde"] = 3,
        ["cyan"] = 4,
        ["ciano"] = 4,
        ["blue"] = 5,
        ["azul"] = 5,
        ["magenta"] = 6,
        ["magenta "] = 6,
        ["white"] = 7,
        ["branco"] = 7,
        ["preto"] = 256,
        ["black"] = 256,
    };

    /// <summary>
    /// Nominal lineweights in ascending order; each enum value is the width in hundredths of a
    /// millimetre, which ParseLineWeight relies on, and the order decides ties in its nearest-value
    /// search.
    /// </summary>
    private static readonly LineWeight[] Weights =
    {
        LineWeight.LineWeight000,
        LineWeight.LineWeight005,
        LineWeight.LineWeight009,
        LineWeight.LineWeight013,
        LineWeight.LineWeight015,
        LineWeight.LineWeight018,
        LineWeight.LineWeight020,
        LineWeight.LineWeight025,
        LineWeight.LineWeight030,
        LineWeight.LineWeight035,
        LineWeight.LineWeight040,
        LineWeight.LineWeight050,
        LineWeight.LineWeight053,
        LineWeight.LineWeight060,
        LineWeight.LineWeight070,
        LineWeight.LineWeight080,
        LineWeight.LineWeight090,
        LineWeight.LineWeight100,
        LineWeight.LineWeight106,
        LineWeight.LineWeight120,
        LineWeight.LineWeight140,
        LineWeight.LineWeight158,
        LineWeight.LineWeight200,
        LineWeight.LineWeight211,
    };

    // --- handles ---------------------------------------------------------

    /// <summary>Handle em hexadecimal, sem prefixo ("1A3F").</summary>
    public static string H(ObjectId id) => id.Handle.ToString();

    /// <summary>
    /// Math.Round rounds midpoints to even by default; four digits is the precision used for
    /// reported coordinates.
    /// </summary>
    public static double R(double value, int digits = 4) => Math.Round(value, digits);

    /// <summary>
    /// Returns two values for points on or within 1e-9 of Z = 0 and three otherwise, so (3, 4, 0)
    /// reports as [3, 4] and (3, 4, 2) as [3, 4, 2].
    /// </summary>
    public static double[] P(Point3d p) =>
        Math.Abs(p.Z) < 1e-9 ? new[] { R(p.X), R(p.Y) } : new[] { R(p.X), R(p.Y), R(p.Z) };

    /// <summary>
    /// Not rounded, unlike ToDegrees, so angles passed into geometry keep full precision.
    /// </summary>
    public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    public static double ToDegrees(double radians) => R(radians * 180.0 / Math.PI, 3);

    /// <summary>Normaliza um texto para um handle hexadecimal maiúsculo válido.</summary>
    internal static string NormalizeHandle(string text, string name)
    {
        // Whitespace is trimmed before quotes so inputs like ' "0x1a3f" ' still reduce to the bare
        // digits; upper-casing makes the 0X check and the returned handle case-independent.
        var t = text.Trim().Trim('"').ToUpperInvariant();
        if (t.StartsWith("0X", StringComparison.Ordinal))
            t = t[2..];
        // Rejects empty text after prefix removal and anything that is not hex or does not fit a
        // long; "0x1a3f" returns "1A3F", while "G1" or "0x" throws.
        if (t.Length == 0 || !long.TryParse(t, NumberStyles.HexNumber, Inv, out _))
            throw new ToolException($"'{name}' deve conter handles em hexadecimal (recebido: {text}).");
        return t;
    }

    /// <summary>
    /// Precondition: handle must be valid hex (as produced by NormalizeHandle), since long.Parse
    /// throws otherwise. Returns null when the handle is unknown or the id is null, erased or
    /// invalid.
    /// </summary>
    public static ObjectId? TryId(Database db, string handle)
    {
        var value = long.Parse(handle, NumberStyles.HexNumber, Inv);
        return db.TryGetObjectId(new Handle(value), out var id) && !id.IsNull && !id.IsErased && id.IsValid
            ? id
            : null;
    }

    /// <summary>
    /// Same lookup as TryId, but absence becomes a ToolException whose message tells the caller to
    /// query the entities again.
    /// </summary>
    public static ObjectId Id(Database db, string handle) =>
        TryId(db, handle)
        ?? throw new ToolException(
            $"Objeto com handle {handle} não encontrado (pode ter sido excluído). Consulte de novo com query_entities."
        );

    /// <summary>Resolve os handles pedidos em objetos abertos para leitura; os inexistentes vão em <paramref name="missing" />.</summary>
    public static List<ObjectId> EntityIds(
        Database db,
        Transaction tr,
        IEnumerable<string> handles,
        List<string> missing
    )
    {
        // Only handles that resolve to an Entity are returned; each other handle, including ones
        // that resolve to non-entity objects such as table records, is appended to missing.
        var ids = new List<ObjectId>();
        // Distinct uses the default ordinal comparison, so only exact duplicates are dropped;
        // "1a3f" and "1A3F" would both be looked up unless normalized first.
        foreach (var handle in handles.Distinct())
        {
            if (TryId(db, handle) is { } id && tr.GetObject(id, OpenMode.ForRead) is Entity)
                ids.Add(id);
            else
                missing.Add(handle);
        }
        return ids;
    }

    // --- espaço e objetos ------------------------------------------------

    public static BlockTableRecord Space(Database db, Transaction tr, ToolArgs args)
    {
        // Only the value "current" (any case) picks the active space; a missing value or any other
        // text falls back to model space.
        var current = (args.OptString("space") ?? "model")
            .Equals("current", StringComparison.OrdinalIgnoreCase);
        var id = current ? db.CurrentSpaceId : SymbolUtilityServices.GetBlockModelSpaceId(db);
        // Opened for write because callers append new entities to it through Add.
        return (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
    }

    /// <summary>Grava a entidade no banco e devolve o handle dela.</summary>
    public static string Add(BlockTableRecord space, Transaction tr, Entity entity)
    {
        // The entity must not yet belong to a database; it gets its ObjectId on append, and
        // AddNewlyCreatedDBObject then hands it to the transaction so a commit keeps it and an
        // abort discards it.
        space.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, true);
        return H(entity.ObjectId);
    }

    /// <summary>Nome amigável da unidade de desenho (valores do INSUNITS).</summary>
    public static string UnitsName(UnitsValue units) =>
        units switch
        {
            UnitsValue.Millimeters => "milímetros",
            UnitsValue.Centimeters => "centímetros",
            UnitsValue.Meters => "metros",
            UnitsValue.Decimeters => "decímetros",
            UnitsValue.Kilometers => "quilômetros",
            UnitsValue.Inches => "polegadas",
            UnitsValue.Feet => "pés",
            UnitsValue.Undefined => "sem unidade definida (INSUNITS = 0)",
            _ => units.ToString(),
        };

    // --- camadas, cores, linetypes e pesos --------------------------------

    /// <summary>Cria a camada se ainda não existir.</summary>
    public static ObjectId EnsureLayer(
        Database db,
        Transaction tr,
        string name,
        List<string>? created
    )
    {
        // Lookup runs before validation, so a name that already exists is returned without being
        // checked again.
        name = name.Trim();
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (Existing(table, tr, name) is { } existing)
            return existing;

        try
        {
            // Validation failures of any kind become a ToolException that lists the forbidden
            // characters.
            SymbolUtilityServices.ValidateSymbolName(name, false);
        }
        catch (Exception)
        {
            throw new ToolException($"Nome de camada inválido: '{name}' (não use < > / \\ \" : ; ? * | , = `).");
        }

        // The table was opened for read above; it is upgraded only when a record is actually
        // added.
        if (!table.IsWriteEnabled) table.UpgradeOpen();
        var record = new LayerTableRecord { Name = name };
        var id = table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        // Only layers created here are reported; created may be null when the caller does not need
        // the list.
        created?.Add(name);
        return id;
    }

    /// <summary>Estilo de texto pelo nome, ou o corrente (TEXTSTYLE) sem nome.</summary>
    public static ObjectId TextStyle(Database db, Transaction tr, string? name) =>
        Style((SymbolTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead), name, db.Textstyle, "Estilo de texto");

    /// <summary>Estilo de cota pelo nome, ou o corrente (DIMSTYLE) sem nome.</summary>
    public static ObjectId DimStyle(Database db, Transaction tr, string? name) =>
        Style((SymbolTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead), name, db.Dimstyle, "Estilo de cota");

    /// <summary>
    /// A blank or null name yields the drawing's current style id; a name that is given but absent
    /// throws instead of falling back.
    /// </summary>
    private static ObjectId Style(SymbolTable table, string? name, ObjectId current, string what)
    {
        if (string.IsNullOrWhiteSpace(name)) return current;
        if (!table.Has(name)) throw new ToolException($"{what} não encontrado: {name}.");
        return table[name];
    }

    /// <summary>Registro existente com esse nome; ressuscita um registro apagado.</summary>
    public static ObjectId? Existing(SymbolTable table, Transaction tr, string name)
    {
        // Returns null only when the name is absent.
        if (!table.Has(name))
            return null;
        var id = table[name];
        // A record found erased is reopened with openErased = true and un-erased, so the id handed
        // back is usable again.
        if (id.IsErased)
            tr.GetObject(id, OpenMode.ForWrite, true).Erase(false);
        return id;
    }

    /// <summary>Aplica os atributos comuns (layer, color) a uma entidade recém-criada.</summary>
    public static void ApplyCommon(
        Entity entity,
        Database db,
        Transaction tr,
        ToolArgs item,
        ToolArgs defaults,
        List<string> createdLayers
    )
    {
        // item and defaults are resolved per key, so an item may override only the color and still
        // inherit the default layer; when neither sets a key the entity is left unchanged for it.
        if ((item.OptString("layer") ?? defaults.OptString("layer")) is { } layer)
            entity.LayerId = EnsureLayer(db, tr, layer, createdLayers);
        if ((item.OptString("color") ?? defaults.OptString("color")) is { } color)
            entity.Color = ParseColor(color);
    }

    /// <summary>Camada efetiva de uma entidade criada (para informar ao chamador).</summary>
    public static string LayerOf(Database db, ToolArgs item, ToolArgs defaults) =>
        item.OptString("layer") ?? defaults.OptString("layer") ?? CurrentLayerName(db);

    /// <summary>
    /// Uses its own open-close transaction so it can be called outside the caller's transaction;
    /// CLAYER supplies the layer id.
    /// </summary>
    public static string CurrentLayerName(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var name = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name;
        tr.Commit();
        return name;
    }

    /// <summary>Nomes que ainda não existem como camadas do desenho.</summary>
    public static List<string> MissingLayers(Database db, IEnumerable<string> names)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Blank entries are dropped, names are trimmed, and duplicates differing only in case
        // collapse to the first spelling before each is checked against the layer table.
        var missing = names.Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(n => !table.Has(n))
            .ToList();
        tr.Commit();
        return missing;
    }

    /// <summary>"red", "1", "bylayer", "r,g,b" ou "#RRGGBB" viram uma Color.</summary>
    public static Color ParseColor(string text)
    {
        // Surrounding brackets are removed, so "[1]" is read as "1". The checks run in order: the
        // by-layer and by-block keywords, then the name table, then a plain index, then hex, then
        // an r,g,b triple.
        var clean = text.Trim().Trim('[', ']').Trim();
        if (clean.Equals("bylayer", StringComparison.OrdinalIgnoreCase) ||
            clean.Equals("porcamada", StringComparison.OrdinalIgnoreCase))
            return Color.FromColorIndex(ColorMethod.ByLayer, 256);
        if (clean.Equals("byblock", StringComparison.OrdinalIgnoreCase) ||
            clean.Equals("porbloco", StringComparison.OrdinalIgnoreCase))
            return Color.FromColorIndex(ColorMethod.ByBlock, 0);
        // 256 na tabela de nomes marca o preto verdadeiro (RGB 0,0,0), que não tem índice ACI próprio.
        if (ColorNames.TryGetValue(clean, out var aci))
            return aci == 256 ? Color.FromRgb(0, 0, 0) : Color.FromColorIndex(ColorMethod.ByAci, aci);
        // Integers reach this branch only after the names, and 0 and 256 are rejected; the
        // by-block and by-layer colors are reached only through their keywords.
        if (short.TryParse(clean, NumberStyles.Integer, Inv, out var index))
        {
            if (index is < 1 or > 255)
                throw new ToolException($"Cor inválida: {text}. Use um índice de 1 a 255.");
            return Color.FromColorIndex(ColorMethod.ByAci, index);
        }
        // Needs exactly six hex digits after '#'; "#FF8000" gives rgb = 0xFF8000, and the byte
        // casts keep the low eight bits of each shift, giving 255, 128, 0.
        if (
            clean.StartsWith("#", StringComparison.Ordinal)
            && clean.Length == 7
            && int.TryParse(clean[1..], NumberStyles.HexNumber, Inv, out var rgb)
        )
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        // Comma, semicolon or space may separate the channels, so "255,128,0", "255;128;0" and
        // "255 128 0" all work; each part must parse as a byte, so 256 fails.
        var parts = clean.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (
            parts.Length == 3
            && parts.All(p => byte.TryParse(p, NumberStyles.Integer, Inv, out _))
        )
            return Color.FromRgb(
                byte.Parse(parts[0], Inv),
                byte.Parse(parts[1], Inv),
                byte.Parse(parts[2], Inv)
            );
        throw new ToolException(
            $"Cor inválida: {text}. Use um índice de 1 a 255, bylayer, byblock, \"r,g,b\" ou \"#RRGGBB\"."
        );
    }

    /// <summary>Texto reutilizável para passar a mesma cor a outro objeto.</summary>
    public static string? ColorText(Color color)
    {
        // The first four branches produce text ParseColor reads back as the same color; other
        // color methods fall back to AutoCAD's display name.
        if (color.IsByLayer)
            return "bylayer";
        if (color.IsByBlock)
            return "byblock";
        if (color.IsByAci)
            return color.ColorIndex.ToString(Inv);
        if (color.IsByColor)
            return $"{color.Red},{color.Green},{color.Blue}";
        return color.ColorNameForDisplay;
    }

    /// <summary>"0.25" (mm), "0,25mm", "bylayer", "byblock" ou "default" viram um LineWeight.</summary>
    public static LineWeight ParseLineWeight(string text)
    {
        // Keywords are checked before numbers; "padrão" is accepted as a synonym for default.
        var clean = text.Trim();
        if (clean.Equals("bylayer", StringComparison.OrdinalIgnoreCase))
            return LineWeight.ByLayer;
        if (clean.Equals("byblock", StringComparison.OrdinalIgnoreCase))
            return LineWeight.ByBlock;
        if (
            clean.Equals("default", StringComparison.OrdinalIgnoreCase)
            || clean.Equals("padrão", StringComparison.OrdinalIgnoreCase)
        )
            return LineWeight.ByLineWeightDefault;

        // A decimal comma becomes a point and a "mm" suffix is removed, so "0,25mm" reads as 0.25;
        // negative or unparsable values throw.
        if (
            !double.TryParse(
                clean.Replace(',', '.').Replace("mm", string.Empty).Trim(),
                NumberStyles.Float,
                Inv,
                out var mm
            ) || mm < 0
        )
            throw new ToolException(
                $"Espessura inválida: {text}. Use milímetros (ex.: 0.25), bylayer, byblock ou default."
            );

        // O LineWeight nominal mais próximo da espessura pedida.
        var hundredths = (int)Math.Round(mm * 100.0);
        // Picks the entry closest to the requested hundredths; 0.27 mm gives 27, nearest 25.
        // OrderBy is stable, so a tie keeps the earlier, thinner weight: 0.19 gives 19, equally
        // far from 18 and 20, and returns 0.18. Values above 2.11 mm map to LineWeight211.
        return Weights.OrderBy(w => Math.Abs((int)w - hundredths)).First();
    }

    /// <summary>
    /// The numeric case divides the hundredths value by 100, so LineWeight025 prints as "0.25 mm",
    /// text ParseLineWeight accepts again.
    /// </summary>
    public static string LineWeightText(LineWeight weight) =>
        weight switch
        {
            LineWeight.ByLayer => "bylayer",
            LineWeight.ByBlock => "byblock",
            LineWeight.ByLineWeightDefault => "default",
            _ => $"{(int)weight / 100.0:0.00} mm",
        };

    /// <summary>Linetype a aplicar; carrega um do acadiso.lin se ainda não estiver no desenho.</summary>
    public static ObjectId EnsureLinetype(
        Database db,
        Transaction tr,
        string name,
        List<string>? loaded
    )
    {
        // ByLayer, ByBlock and Continuous are resolved through their fixed ids before any table
        // lookup or file loading.
        name = name.Trim();
        if (name.Equals("bylayer", StringComparison.OrdinalIgnoreCase))
            return SymbolUtilityServices.GetLinetypeByLayerId(db);
        if (name.Equals("byblock", StringComparison.OrdinalIgnoreCase))
            return SymbolUtilityServices.GetLinetypeByBlockId(db);
        if (
            name.Equals("continuous", StringComparison.OrdinalIgnoreCase)
            || name.Equals("contínua", StringComparison.OrdinalIgnoreCase)
        )
            return SymbolUtilityServices.GetLinetypeContinuousId(db);

        var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        if (Existing(table, tr, name) is { } existing)
            return existing;

        // acadiso.lin is tried before acad.lin; a load that throws, for example because the name
        // is not in that file, moves on to the next file.
        foreach (var file in new[] { "acadiso.lin", "acad.lin" })
        {
            try
            {
                db.LoadLineTypeFile(name, file);
            }
            catch (Exception)
            {
                continue;
            }
            // The table is read again after loading, and the name must actually be present;
            // otherwise the next file is tried.
            table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (table.Has(name))
            {
                loaded?.Add(name);
                return table[name];
            }
        }
        throw new ToolException(
            $"Tipo de linha '{name}' não encontrado no desenho nem em acadiso.lin. Exemplos: CONTINUOUS, DASHED, HIDDEN, CENTER, PHANTOM, DOT."
        );
    }

    // --- pranchete: ver e dirigir a cópia do desenho que o LLM enxerga ---

    /// <summary>
    /// Quadro da entidade (<c>Entity.Bounds</c>); null quando o AutoCAD não consegue calculá-lo.
    /// </summary>
    public static Extents3d? Bounds(Entity entity)
    {
        // Any exception while computing the extents becomes null, so callers can skip the entity
        // instead of failing.
        try
        {
            return entity.Bounds;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Muda o enquadramento (centro + quadro) da viewport ativa, preservando a câmera.</summary>
    public static void ZoomTo(Editor ed, Extents3d extents)
    {
        // The view record is disposed at the end of the method after SetCurrentView applies it.
        using var view = ed.GetCurrentView();

        // Matriz que leva coordenadas do sistema de visualização desta câmera ao mundo.
        var toWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
            * Matrix3d.Displacement(view.Target - Point3d.Origin)
            * Matrix3d.PlaneToWorld(view.ViewDirection);
        // The inverse maps world points into view coordinates, where X and Y are the screen axes
        // of this camera.
        var toView = toWorld.Inverse();

        var xMin = double.MaxValue;
        var yMin = double.MaxValue;
        var xMax = double.MinValue;
        var yMax = double.MinValue;
        // Projecting all eight box corners gives the on-screen rectangle even when the view is
        // rotated, tilted or twisted.
        foreach (var corner in Corners(extents))
        {
            var p = corner.TransformBy(toView);
            xMin = Math.Min(xMin, p.X);
            yMin = Math.Min(yMin, p.Y);
            xMax = Math.Max(xMax, p.X);
            yMax = Math.Max(yMax, p.Y);
        }
        // Quadro magro demais (ex.: linha vertical) enxerga quase nada: amplia até a proporção da janela.
        var width = Math.Max(xMax - xMin, 1e-6);
        var height = Math.Max(yMax - yMin, 1e-6);
        // Whichever side is short is stretched to match the window's width/height ratio. Example:
        // a 100 by 0 box (height clamped to 1e-6) in a 1.5 window gets height 100 / 1.5 ≈ 66.7,
        // then 110 by about 73.3 after the margin.
        var aspect = view.Width / Math.Max(view.Height, 1e-9);
        if ((width / height) > aspect)
            height = width / aspect;
        else
            width = height * aspect;

        // Um pouco de respiro (10%) para o objeto não encostar nas bordas da imagem.
        view.CenterPoint = new Point2d((xMin + xMax) / 2.0, (yMin + yMax) / 2.0);
        view.Width = width * 1.10;
        view.Height = height * 1.10;
        ed.SetCurrentView(view);
    }

    /// <summary>
    /// Yields the eight corners of the axis-aligned box, four at the minimum Z followed by four at
    /// the maximum Z.
    /// </summary>
    private static IEnumerable<Point3d> Corners(Extents3d e)
    {
        var min = e.MinPoint;
        var max = e.MaxPoint;
        yield return new Point3d(min.X, min.Y, min.Z);
        yield return new Point3d(max.X, min.Y, min.Z);
        yield return new Point3d(min.X, max.Y, min.Z);
        yield return new Point3d(max.X, max.Y, min.Z);
        yield return new Point3d(min.X, min.Y, max.Z);
        yield return new Point3d(max.X, min.Y, max.Z);
        yield return new Point3d(min.X, max.Y, max.Z);
        yield return new Point3d(max.X, max.Y, max.Z);
    }

    /// <summary>Junção do quadro de todas as entidades visíveis do espaço de modelo.</summary>
    public static Extents3d? ModelExtents(Database db, Transaction tr, int maxEntities = 200_000)
    {
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        Extents3d? total = null;
        var seen = 0;
        foreach (var id in space)
        {
            // Counts every record in model space, not just visible entities; past the cap the loop
            // stops and the extents gathered so far are returned.
            if (++seen > maxEntities)
                break;
            // Records that are not entities, invisible entities and entities without computable
            // bounds do not contribute.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || !entity.Visible)
                continue;
            if (Bounds(entity) is not { } e)
                continue;
            if (total is null)
                total = e;
            else
            {
                // Extents3d is a struct and Nullable.Value returns a copy, so the copy is merged
                // and stored back; AddExtents on total.Value directly would change only a
                // temporary.
                var merged = total.Value;
                merged.AddExtents(e);
                total = merged;
            }
        }
        // Null when no visible entity with bounds was found, such as in an empty model space.
        return total;
    }
}
