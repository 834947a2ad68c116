/*
 * Changes the properties of existing drawing entities, which are identified by handles, and
 * previews those changes. DescribeForApproval reads the entities in a read transaction and builds
 * "old → new" lines for approval. Execute opens a write transaction and resolves the target layer
 * and linetype once. It then applies every requested change to each entity that is not on a locked
 * layer. Text, height, attribute and dynamic-property changes go through private helpers, which
 * add warnings to ctx.Warnings for entities that do not support them. The result always lists the
 * changed handles, and it adds skipped, not-found, created-layer and loaded-linetype lists only
 * when they are non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace BradaRa.Tools;

/// <summary>Altera propriedades de objetos existentes.</summary>
public sealed class SetPropertiesTool : CadTool
{
    public override string Name => "set_properties";
    public override string DisplayName => "Alterar propriedades";
    public override string Description =>
        "Altera propriedades de objetos pelos handles: camada (criada se não existir), cor, tipo de linha, escala do tipo de linha, espessura, e também o " +
        "texto e a altura de TEXT/MTEXT, o texto de cotas (use <> para a medida), os atributos de blocos (por TAG) e as propriedades de blocos dinâmicos. " +
        "Só informe o que deve mudar. Objetos em camadas travadas não são alterados.";

    /// <summary>
    /// Only "handles" is required, and an omitted option leaves that property unchanged. The
    /// attributes schema declares string values, but SetAttributes also accepts other JSON values
    /// and writes their raw text.
    /// </summary>
    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("handles", CadSchema.Handles("Objetos a alterar.")),
        S.Opt("layer", S.Str("Nova camada.")),
        S.Opt("color", CadSchema.Color("Nova cor (bylayer volta a seguir a camada).")),
        S.Opt("linetype", S.Str("Novo tipo de linha (bylayer, CONTINUOUS, DASHED...).")),
        S.Opt("linetype_scale", S.Num("Nova escala do tipo de linha do objeto.")),
        S.Opt("lineweight", S.Any("Nova espessura em mm, bylayer ou default.")),
        S.Opt("text", S.Str("Novo conteúdo (TEXT, MTEXT ou texto da cota).")),
        S.Opt("height", S.Num("Nova altura de TEXT/MTEXT.")),
        S.Opt("attributes", new Dictionary<string, object?>
        {
            ["type"] = "object",
            ["description"] = "Novos valores de atributos de blocos por TAG.",
            ["additionalProperties"] = new Dictionary<string, object?> { ["type"] = "string" },
        }),
        S.Opt("dynamic_properties", new Dictionary<string, object?>
        {
            ["type"] = "object",
            ["description"] = "Propriedades de blocos dinâmicos por nome (ex.: {\"Distance1\": 90, \"Visibility1\": \"Porta 80\"}).",
        }));

    /// <summary>
    /// Builds the preview without modifying anything, reading each entity's current values for the
    /// left side of each arrow.
    /// </summary>
    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args) => ctx.Read(tr =>
    {
        var missing = new List<string>();
        var ids = Cad.EntityIds(ctx.Db, tr, args.Handles("handles", required: true), missing);
        var details = new List<string>();

        // Caps the detailed lines at 15 entities. For example, 20 resolved handles give 15 detail
        // lines plus "… e mais 5 objeto(s)".
        foreach (ObjectId id in ids.Take(15))
        {
            var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            var changes = new List<string>();
            string? layer = args.OptString("layer");
            if (layer is not null) changes.Add($"camada {e.Layer} → {layer}");
            string? color = args.OptString("color");
            if (color is not null) changes.Add($"cor {Cad.ColorText(e.Color)} → {color}");
            string? linetype = args.OptString("linetype");
            if (linetype is not null) changes.Add($"linha {e.Linetype} → {linetype}");
            double? scale = args.OptDouble("linetype_scale");
            if (scale is not null) changes.Add($"escala da linha {Approval.N(e.LinetypeScale, "0.##")} → {Approval.N(scale.Value, "0.##")}");
            string? weight = args.OptString("lineweight");
            if (weight is not null) changes.Add($"espessura {Cad.LineWeightText(e.LineWeight)} → {weight}");
            string? text = args.OptString("text");
            // Text shows the current value through CurrentText. Height only shows the new value
            // because the current height is not read.
            if (text is not null) changes.Add($"texto \"{CurrentText(e)}\" → \"{text}\"");
            double? height = args.OptDouble("height");
            if (height is not null) changes.Add($"altura → {Approval.N(height.Value, "0.###")}");
            JsonElement? attrs = args.Get("attributes");
            if (attrs is { ValueKind: JsonValueKind.Object } a)
                changes.Add("atributos " + string.Join(", ", a.EnumerateObject().Select(p => $"{p.Name} = \"{p.Value}\"")));
            JsonElement? dyn = args.Get("dynamic_properties");
            if (dyn is { ValueKind: JsonValueKind.Object } d)
                changes.Add("propriedades dinâmicas " + string.Join(", ", d.EnumerateObject().Select(p => $"{p.Name} = {p.Value}")));
            details.Add($"{Describe.DxfName(e)} {Cad.H(id)}: {string.Join("; ", changes)}");
        }
        if (ids.Count > 15) details.Add($"… e mais {ids.Count - 15} objeto(s) com as mesmas alterações");
        if (missing.Count > 0) details.Add($"Não encontrados: {string.Join(", ", missing)}");
        return new ApprovalText($"Alterar {ids.Count} objeto(s)", Approval.Lines(details));
    });

    public override object? Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        var db = ctx.Db;
        var skippedMissing = new List<string>();
        var ids = Cad.EntityIds(db, tr, args.Handles("handles", required: true), skippedMissing);
        var layersCreated = new List<string>();
        var linetypesLoaded = new List<string>();
        var changed = new List<string>();
        var skipped = new List<string>();

        string? layerName = args.OptString("layer");
        // The layer and linetype are ensured once, before the loop, even if every entity is later
        // skipped. Both lists are reported in the result.
        ObjectId? layerId = layerName is null ? null : Cad.EnsureLayer(db, tr, layerName, layersCreated);
        string? linetype = args.OptString("linetype");
        ObjectId? linetypeId = linetype is null ? null : Cad.EnsureLinetype(db, tr, linetype, linetypesLoaded);

        foreach (ObjectId id in ids)
        {
            // The entity and its layer are opened for read first, so the locked-layer check runs
            // before any write open. AutoCAD refuses to open an entity on a locked layer for
            // write. UpgradeOpen happens only after the check passes.
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
            if (layer.IsLocked) { skipped.Add($"{Cad.H(id)} (camada {layer.Name} travada)"); continue; }
            entity.UpgradeOpen();

            if (layerId is not null) entity.LayerId = layerId.Value;
            string? color = args.OptString("color");
            if (color is not null) entity.Color = Cad.ParseColor(color);
            if (linetypeId is not null) entity.LinetypeId = linetypeId.Value;
            double? scale = args.OptDouble("linetype_scale");
            if (scale is not null) entity.LinetypeScale = scale.Value;
            string? weight = args.OptString("lineweight");
            if (weight is not null) entity.LineWeight = Cad.ParseLineWeight(weight);
            string? text = args.OptString("text");
            // Unsupported entity types produce warnings rather than errors, so the loop continues.
            if (text is not null) SetText(entity, text, ctx.Warnings);
            double? height = args.OptDouble("height");
            // SetHeight throws for a non-positive height. That exception leaves ctx.Write and
            // stops processing of all remaining entities.
            if (height is not null) SetHeight(entity, height.Value, ctx.Warnings);
            JsonElement? attrs = args.Get("attributes");
            if (attrs is { ValueKind: JsonValueKind.Object } ai) SetAttributes(entity, tr, ai, ctx.Warnings);
            JsonElement? dyn = args.Get("dynamic_properties");
            if (dyn is { ValueKind: JsonValueKind.Object } di) SetDynamic(entity, di, ctx.Warnings);

            // An entity counts as changed even if every requested change only produced a warning
            // for it.
            changed.Add(Cad.H(id));
        }

        var result = new Dictionary<string, object?>
        {
            ["changed"] = changed.Count,
            ["handles"] = changed,
        };
        // Optional keys are added only when they have entries, which keeps the result short in the
        // common case.
        if (skipped.Count > 0) result["skipped"] = skipped;
        if (skippedMissing.Count > 0) result["not_found"] = skippedMissing;
        if (layersCreated.Count > 0) result["layers_created"] = layersCreated;
        if (linetypesLoaded.Count > 0) result["linetypes_loaded"] = linetypesLoaded;
        return result;
    });

    /// <summary>
    /// Dimensions with empty DimensionText show the measured value, so the preview prints a
    /// placeholder. For MText the preview shows Text, while SetText writes Contents.
    /// </summary>
    private static string CurrentText(Entity e) => e switch
    {
        DBText t => t.TextString,
        MText m => m.Text,
        Dimension d => string.IsNullOrEmpty(d.DimensionText) ? "<medida>" : d.DimensionText!,
        _ => "(sem texto)",
    };

    private static void SetText(Entity entity, string text, List<string> warnings)
    {
        switch (entity)
        {
            case DBText t: t.TextString = text; break;
            // Converts line breaks to the MTEXT paragraph code. CRLF is replaced first, so
            // "a\r\nb" becomes "a\nb" and then "a\\Pb", with no stray carriage return left behind.
            case MText m: m.Contents = text.Replace("\r\n", "\n").Replace("\n", "\\P"); break;
            // An empty string here makes CurrentText report the measured value. Per the tool
            // description, "<>" inside the text stands for the measurement.
            case Dimension d: d.DimensionText = text; break;
            default:
                warnings.Add($"{Cad.H(entity.ObjectId)} ({Describe.DxfName(entity)}) não tem texto; use 'attributes' para blocos.");
                break;
        }
    }

    private static void SetHeight(Entity entity, double height, List<string> warnings)
    {
        // The height is validated before the type switch, so a zero or negative height throws even
        // for entities that have no text height.
        if (height <= 0) throw new ToolException("A altura deve ser positiva.");
        switch (entity)
        {
            case DBText t: t.Height = height; break;
            case MText m: m.TextHeight = height; break;
            default:
                warnings.Add($"{Cad.H(entity.ObjectId)} ({Describe.DxfName(entity)}) não tem altura de texto.");
                break;
        }
    }

    private static void SetAttributes(Entity entity, Transaction tr, JsonElement values, List<string> warnings)
    {
        if (entity is not BlockReference br)
        {
            warnings.Add($"{Cad.H(entity.ObjectId)} não é um bloco: atributos ignorados.");
            return;
        }
        // Records matched JSON keys case-insensitively, so the final warning names only keys that
        // matched no attribute tag.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId attId in br.AttributeCollection)
        {
            if (tr.GetObject(attId, OpenMode.ForRead) is not AttributeReference att) continue;
            // Each attribute is compared against every key. A block with several attributes
            // sharing one tag gets all of them set to the same value.
            foreach (var pair in values.EnumerateObject())
            {
                if (!string.Equals(pair.Name, att.Tag, StringComparison.OrdinalIgnoreCase)) continue;
                att.UpgradeOpen();
                // String values are written as-is. Other JSON values keep their raw text, so 90
                // becomes "90" and true becomes "true".
                att.TextString = pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString() ?? string.Empty : pair.Value.GetRawText();
                // Multiline attributes need their MText content refreshed after TextString
                // changes.
                if (att.IsMTextAttribute) att.UpdateMTextAttribute();
                found.Add(pair.Name);
            }
        }
        var missing = values.EnumerateObject().Select(p => p.Name).Where(n => !found.Contains(n)).ToList();
        if (missing.Count > 0) warnings.Add($"O bloco {Cad.H(br.ObjectId)} não tem os atributos: {string.Join(", ", missing)}.");
    }

    private static void SetDynamic(Entity entity, JsonElement values, List<string> warnings)
    {
        // Plain blocks and non-block entities are both skipped with one warning, and none of their
        // properties are touched.
        if (entity is not BlockReference br || !br.IsDynamicBlock)
        {
            warnings.Add($"{Cad.H(entity.ObjectId)} não é um bloco dinâmico: propriedades dinâmicas ignoradas.");
            return;
        }
        foreach (var pair in values.EnumerateObject())
        {
            // Property names match case-insensitively, and the first match wins.
            var prop = br.DynamicBlockReferencePropertyCollection.Cast<DynamicBlockReferenceProperty>()
                .FirstOrDefault(x => string.Equals(x.PropertyName, pair.Name, StringComparison.OrdinalIgnoreCase));
            if (prop is null || prop.ReadOnly)
            {
                warnings.Add($"Propriedade dinâmica '{pair.Name}' não existe ou é somente leitura no bloco {Cad.H(br.ObjectId)}.");
                continue;
            }
            try
            {
                prop.Value = prop.Value switch
                {
                    double => pair.Value.ValueKind == JsonValueKind.Number ? pair.Value.GetDouble() : ToolArgs.ToDouble(pair.Value, pair.Name),
                    short => (short)ToolArgs.ToDouble(pair.Value, pair.Name),
                    int => (int)ToolArgs.ToDouble(pair.Value, pair.Name),
                    _ => pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString() : pair.Value.GetRawText(),
                };
            }
            catch (Exception ex) when (ex is not ToolException)
            {
                warnings.Add($"Valor inválido para '{pair.Name}' no bloco {Cad.H(br.ObjectId)}: {ex.Message}");
            }
        }
    }
}
