/*
 * Four Revit tools that edit parameters, move, copy or rotate, delete, or select model elements.
 * Each tool pairs DescribeForApproval, which builds a readable summary from the current document,
 * with Execute, which does the work. Every change runs inside ctx.Transaction under a readable
 * name. SetParametersTool converts each JSON value according to the parameter's storage type, and
 * it records success or an error for each change so one bad change does not stop the batch. The
 * transform and delete tools check or filter ids before touching the model, and selection changes
 * only the UI selection, with no transaction.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace BradaRa.Tools;

/// <summary>
/// Altera parâmetros de elementos ou tipos, tudo como transação única com nome legível no histórico.
/// </summary>
public sealed class SetParametersTool : RevitTool
{
    public override string Name => "set_parameters";
    public override string DisplayName => "Alterar parâmetros";
    public override string Description =>
        "Altera parâmetros de elementos (ou de tipos, usando o id do tipo). Números em comprimento = metros, " +
        "área = m², ângulo = graus; texto com unidade (ex.: \"30 cm\") também é aceito. Parâmetros Sim/Não " +
        "aceitam true/false. Parâmetros que referenciam elementos (ex.: nível) aceitam id ou nome. Aceita nome visível " +
        "do parâmetro ou BuiltInParameter (ex.: WALL_TOP_OFFSET).";

    /// <summary>
    /// Each change needs an id, a parameter name and a value of any JSON kind, and the list must
    /// have at least one change.
    /// </summary>
    public override Dictionary<string, object?> Schema => S.Obj(S.Req("changes", S.Arr(S.ObjItem(
        S.Req("element_id", S.Int("Id do elemento ou tipo.")),
        S.Req("parameter", S.Str("Nome do parâmetro ou BuiltInParameter.")),
        S.Req("value", S.Any("Novo valor."))), "Alterações.", min: 1)));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var changes = args.Objects("changes", required: true);
        var lines = changes.Select(c =>
        {
            var id = c.Id("element_id");
            var label = Approval.Element(doc, id);
            var p = c.String("parameter");
            // Strings are shown unquoted and other JSON kinds as raw text, so 0.3 becomes "0.3"
            // and true becomes "true". A missing value shows "?".
            var raw = c.Get("value") is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.GetRawText()) : "?";
            // This resolves the parameter in the same order as Find: visible name first, then a
            // case-insensitive BuiltInParameter name. It yields null for a missing element or
            // parameter instead of throwing.
            var existing = doc.GetElement(id)?.LookupParameter(p) ?? (Enum.TryParse<BuiltInParameter>(p, true, out var bip) ? doc.GetElement(id)?.get_Parameter(bip) : null);
            if (existing == null)
            {
                return $"{label} · \"{p}\" → {raw} (parâmetro não encontrado)";
            }
            var unit = Describe.UnitLabel(existing);
            var suffix = unit != null ? $" {unit}" : string.Empty;
            var current = Describe.Value(existing);
            var shown = current is double ? $"{current}{suffix}" : $"{current ?? "(vazio)"}";
            // The new value gets the current value's unit label only when it parses as an
            // invariant number. So "0.3" is shown with the unit, while "30 cm" is shown as typed.
            return $"{label} · \"{existing.Definition.Name}\": {shown} → {raw}{(double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _) ? suffix : string.Empty)}";
        });
        return new ApprovalText($"Alterar {changes.Count} parâmetro(s)", Approval.Lines(lines, 25));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var results = new List<object>();
        // All changes share one transaction. Each change catches its own ToolException or Revit
        // ApplicationException and turns it into a failed entry, while any other exception escapes
        // the transaction delegate.
        ctx.Transaction("Alterar parâmetros", () =>
        {
            foreach (var change in args.Objects("changes", required: true))
            {
                var id = change.Id("element_id");
                var name = change.String("parameter");
                try
                {
                    var parameter = Find(Lookup.Element(doc, id), name);
                    // The read-only check comes before Apply so the error names the parameter
                    // instead of reporting a generic rejection.
                    if (parameter.IsReadOnly)
                    {
                        throw new ToolException($"'{parameter.Definition.Name}' é somente leitura.");
                    }

                    if (!Apply(doc, parameter, change.Get("value") ?? throw new ToolException("'value' ausente.")))
                    {
                        throw new ToolException("o Revit rejeitou o valor.");
                    }
                    // The value is read back after Set, so the result reports what Revit stored,
                    // not what was sent.
                    results.Add(new { element_id = id.Value, parameter = parameter.Definition.Name, ok = true, value = Describe.Value(parameter) });
                }
                catch (Exception ex) when (ex is ToolException or Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Failed entries keep the requested name, because the parameter may never have
                    // been found.
                    results.Add(new { element_id = id.Value, parameter = name, ok = false, error = ex.Message });
                }
            }
        });
        return new { modified = results };
    }

    /// <summary>
    /// Looks up the visible name first, then a BuiltInParameter name. On a miss it suggests up to
    /// 15 distinct names where either name contains the other, ignoring case; for example, "offset"
    /// matches "Top Offset". With no suggestions it points to get_element_info.
    /// </summary>
    private static Parameter Find(Element e, string name)
    {
        var p = e.LookupParameter(name);
        if (p == null && Enum.TryParse<BuiltInParameter>(name, true, out var bip))
        {
            p = e.get_Parameter(bip);
        }
        if (p != null)
        {
            return p;
        }

        var close = e.Parameters.Cast<Parameter>().Select(x => x.Definition?.Name ?? string.Empty)
            .Where(n => n.Length > 0 && (n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
            .Distinct().Take(15).ToList();
        throw new ToolException($"Parâmetro '{name}' não existe no elemento {e.Id.Value}." +
            (close.Count > 0 ? " Parecidos: " + string.Join(", ", close) : " Use get_element_info para ver os parâmetros."));
    }

    private static bool Apply(Document doc, Parameter p, JsonElement value)
    {
        // Strings are used as given, and numbers and booleans as raw JSON text, so true becomes
        // "true".
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();
        double number;
        // JSON numbers are read directly. Strings are trimmed, commas become dots, and they are
        // parsed with invariant culture, so "2,5" gives 2.5, while "30 cm" is not numeric and goes
        // down the SetValueString paths.
        var numeric = value.ValueKind == JsonValueKind.Number
            ? value.TryGetDouble(out number)
            : double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);

        switch (p.StorageType)
        {
            case StorageType.String:
                return p.Set(text);
            case StorageType.Integer:
                // This branch handles Yes/No parameters and JSON booleans. Only "true", "1",
                // "sim", "yes" or "s" (trimmed, any case) set 1; anything else, including "false"
                // or "2", sets 0.
                if (Describe.IsYesNo(p) || value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    var yes = text.Trim().ToLowerInvariant() is "true" or "1" or "sim" or "yes" or "s";
                    return p.Set(yes ? 1 : 0);
                }
                // Other integers are rounded, so 2.6 stores 3. Non-numeric text is left to Revit's
                // own parser.
                return numeric ? p.Set((int)Math.Round(number)) : p.SetValueString(text);
            case StorageType.Double:
                // Text with units such as "30 cm" is parsed by Revit in the project's units.
                if (!numeric)
                {
                    return p.SetValueString(text);
                }
                var dataType = p.Definition.GetDataType();
                if (dataType == SpecTypeId.Length)
                {
                    // Numbers are taken as metres and converted to internal feet.
                    return p.Set(Units.ToFeet(number));
                }
                if (dataType == SpecTypeId.Area)
                {
                    // 0.09290304 is square metres per square foot, so 10 m² stores about 107.64.
                    return p.Set(number / 0.09290304);
                }
                if (dataType == SpecTypeId.Volume)
                {
                    // 0.028316846592 is cubic metres per cubic foot, so 1 m³ stores about 35.31.
                    return p.Set(number / 0.028316846592);
                }
                if (dataType == SpecTypeId.Angle)
                {
                    // Numbers are taken as degrees, while Revit stores radians.
                    return p.Set(Units.ToRadians(number));
                }
                // For other specs, Revit first reads the original text in display units. Only if
                // that returns false or throws is the bare number stored as an internal value.
                try
                {
                    // Outras unidades: tenta primeiro o texto como o Revit o interpreta.
                    if (p.SetValueString(text))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Tentamos o caminho pelo número.
                }
                return p.Set(number);
            case StorageType.ElementId:
                // A numeric value is taken as an element id; the cast to long drops any fraction,
                // so 12.9 becomes 12.
                if (numeric)
                {
                    return p.Set(new ElementId((long)number));
                }
                // Nome de um nível ou de um tipo.
                var element = Lookup.Levels(doc).FirstOrDefault(l => string.Equals(l.Name, text, StringComparison.OrdinalIgnoreCase)) as Element
                    ?? new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>()
                        .FirstOrDefault(t => string.Equals(t.Name, text, StringComparison.OrdinalIgnoreCase) || string.Equals(Lookup.TypeLabel(t), text, StringComparison.OrdinalIgnoreCase));
                // Names are matched case-insensitively, against levels first, then against any
                // element type by Name or TypeLabel, and the first match wins. A miss throws
                // ToolException, which Execute records as a failed entry.
                return element != null ? p.Set(element.Id) : throw new ToolException($"Elemento '{text}' não encontrado para o parâmetro '{p.Definition.Name}'. Informe o id.");
            default:
                // Other storage types return false, which Execute reports as a rejected value.
                return false;
        }
    }
}

/// <summary>Move, copia ou rotaciona elementos.</summary>
public sealed class TransformElementsTool : RevitTool
{
    public override string Name => "transform_elements";
    public override string DisplayName => "Mover, copiar ou rotacionar";
    public override string Description =>
        "Move, copia (inclusive em série/array) ou rotaciona elementos. Vetores e centros em metros, ângulos em graus (anti-horário).";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("operation", S.Str("Operação.", "move", "copy", "rotate")),
        S.Req("element_ids", S.Ids("Elementos.")),
        S.Opt("vector", S.Point("Deslocamento [dx, dy] ou [dx, dy, dz] (move/copy).")),
        S.Opt("copies", S.Int("copy: número de cópias em série ao longo do vetor (padrão 1).")),
        S.Opt("center", S.Point("rotate: centro da rotação em planta.")),
        S.Opt("angle_deg", S.Num("rotate: ângulo em graus.")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var ids = args.Ids("element_ids", required: true);
        var what = Approval.ByCategory(doc, ids);
        switch (args.String("operation").ToLowerInvariant())
        {
            case "move":
                var move = args.Point("vector", 0d);
                return new ApprovalText($"Mover {ids.Count} elemento(s)",
                    $"Elementos: {what}\nDeslocamento: Δx {Approval.M(Units.ToMeters(move.X))}, Δy {Approval.M(Units.ToMeters(move.Y))}, Δz {Approval.M(Units.ToMeters(move.Z))}");
            case "copy":
                var copy = args.Point("vector", 0d);
                // This uses the same 1 to 500 clamp as Execute, so the estimate matches. For
                // example, 3 ids with copies 700 gives 500 copies and about 1500 elements. Only Δx
                // and Δy are shown for copies.
                var copies = Math.Clamp(args.Int("copies", 1), 1, 500);
                return new ApprovalText($"Copiar {ids.Count} elemento(s)",
                    $"Elementos: {what}\n{copies} cópia(s) em série, a cada Δx {Approval.M(Units.ToMeters(copy.X))}, Δy {Approval.M(Units.ToMeters(copy.Y))}\nSerão criados cerca de {ids.Count * copies} elemento(s).");
            case "rotate":
                return new ApprovalText($"Rotacionar {ids.Count} elemento(s)",
                    $"Elementos: {what}\nÂngulo: {Approval.N(args.Double("angle_deg"), "0.##")}° (anti-horário) em torno de {Approval.P(args.Point("center", 0d))}");
            default:
                // An unknown operation gets the base description here, and Execute rejects it.
                return base.DescribeForApproval(ctx, args);
        }
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var operation = args.String("operation").ToLowerInvariant();
        var ids = args.Ids("element_ids", required: true);
        // An empty list fails before any transaction is opened.
        if (ids.Count == 0)
        {
            throw new ToolException("Nenhum elemento informado.");
        }

        switch (operation)
        {
            case "move":
            {
                var v = args.Point("vector", 0d);
                ctx.Transaction("Mover elementos", () => ElementTransformUtils.MoveElements(doc, ids, v));
                return new { moved = ids.Count };
            }
            case "copy":
            {
                var v = args.Point("vector", 0d);
                var copies = Math.Clamp(args.Int("copies", 1), 1, 500);
                var created = new List<long>();
                ctx.Transaction("Copiar elementos", () =>
                {
                    // Copy i is offset by v·i from the originals, not from the previous copy. With
                    // a 2 m X vector and 3 copies, the offsets are 2, 4 and 6 m, all in one
                    // transaction, with ids collected in copy order.
                    for (var i = 1; i <= copies; i++)
                    {
                        created.AddRange(ElementTransformUtils.CopyElements(doc, ids, v * i).Select(x => x.Value));
                    }
                });
                return new { copies, created_ids = created };
            }
            case "rotate":
            {
                var c = args.Point("center", 0d);
                var angle = Units.ToRadians(args.Double("angle_deg"));
                // The axis is a vertical line through the centre, so the rotation happens in plan.
                // A positive angle turns counter-clockwise seen from above, following the
                // right-hand rule around +Z.
                ctx.Transaction("Rotacionar elementos", () =>
                    ElementTransformUtils.RotateElements(doc, ids, Line.CreateBound(c, c + XYZ.BasisZ), angle));
                return new { rotated = ids.Count };
            }
            default:
                throw new ToolException("operation deve ser move, copy ou rotate.");
        }
    }
}

/// <summary>Exclui elementos (destrutivo).</summary>
public sealed class DeleteElementsTool : RevitTool
{
    public override string Name => "delete_elements";
    public override string DisplayName => "Excluir elementos";
    public override ToolRisk Risk => ToolRisk.Destructive;
    public override string Description =>
        "Exclui elementos pelo id. Elementos dependentes (ex.: portas de uma parede) também são excluídos. " +
        "Só use quando o usuário pedir explicitamente. Pode exigir aprovação do usuário.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("element_ids", S.Ids("Elementos a excluir.")));

    public override ApprovalText DescribeForApproval(ToolContext context, ToolArgs args)
    {
        var doc = context.Doc;
        var ids = args.Ids("element_ids", required: true);
        // Missing ids are left out of the title count and the line list, but the category summary
        // still receives every id.
        var missing = ids.Count(id => doc.GetElement(id) == null);
        var lines = ids.Where(id => doc.GetElement(id) != null).Select(id => Approval.Element(doc, id));
        return new ApprovalText(
            $"Excluir {ids.Count - missing} elemento(s)",
            "Resumo: " + Approval.ByCategory(doc, ids) + "\n" + Approval.Lines(lines, 20) +
            (missing > 0 ? $"\n({missing} id(s) não existem e serão ignorados)" : string.Empty) +
            "\nElementos dependentes (ex.: portas de uma parede excluída) também são excluídos.");
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        // Ids that do not exist are dropped quietly, and an error is raised only when none remain.
        var ids = args.Ids("element_ids", required: true).Where(id => doc.GetElement(id) != null).ToList();
        if (ids.Count == 0)
        {
            throw new ToolException("Nenhum dos ids existe no documento.");
        }

        // Delete returns every removed id, including dependents such as hosted doors, so deleted
        // can be larger than requested.
        var deleted = ctx.Transaction("Excluir elementos", () => doc.Delete(ids));
        return new { requested = ids.Count, deleted = deleted.Count };
    }
}

/// <summary>Seleciona elementos no Revit (e opcionalmente os mostra).</summary>
public sealed class SelectElementsTool : RevitTool
{
    public override string Name => "select_elements";
    public override string DisplayName => "Selecionar elementos";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description => "Seleciona elementos no Revit (e opcionalmente aproxima a vista neles) para mostrar ao usuário.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("element_ids", S.Ids("Elementos a selecionar (lista vazia limpa a seleção).")),
        S.Opt("zoom", S.Bool("Aproxima a vista nos elementos (padrão true).")));

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var uiDoc = ctx.RequireUiDoc;
        // Ids that do not exist are dropped. An empty list still reaches SetElementIds, which
        // clears the selection.
        var ids = args.Ids("element_ids", required: true).Where(id => ctx.Doc.GetElement(id) != null).ToList();
        // Selection is UI state rather than a model change, so no transaction is used.
        uiDoc.Selection.SetElementIds(ids);
        // Zoom defaults to true and is skipped when nothing was selected.
        if (ids.Count > 0 && args.Bool("zoom", true))
        {
            uiDoc.ShowElements(ids);
        }
        return new { selected = ids.Count };
    }
}
