/*
 * Defines three Revit tools: one creates a sheet and places views and schedules on it, one creates
 * a schedule from requested fields, and one brings a view to the front. Each tool gives a name, an
 * argument schema and an Execute method, and the two creating tools also build an approval summary
 * from the same arguments before anything runs. Model changes happen inside ctx.Transaction.
 * Results are collected in local lists during the transaction and returned as plain objects
 * afterwards, with problems reported as warnings or result entries instead of exceptions.
 */
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

public sealed class CreateSheetTool : RevitTool
{
    public override string Name => "create_sheet";
    public override string DisplayName => "Criar prancha";

    public override string Description =>
        "Cria uma prancha com carimbo (title block) e, opcionalmente, posiciona vistas e tabelas nela. Posições em MILÍMETROS no papel; sem posição, as vistas são distribuídas lado a lado. Uma vista (exceto tabelas) só pode estar em uma prancha.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("name", S.Str("Nome da prancha.")),
        S.Opt("number", S.Str("Número da prancha, ex.: \"A-101\".")),
        S.Opt("title_block", S.Str("Carimbo (\"Família: Tipo\", nome ou id). Padrão: o primeiro carregado.")),
        S.Opt("views", S.Arr(S.ObjItem(
            S.Req("view", S.Str("Nome ou id da vista/tabela.")),
            S.Opt("position_mm", S.Arr(new Dictionary<string, object> { ["type"] = "number" }, "Centro [x, y] em mm no papel.", 2, 2))), "Vistas a posicionar.")));

    /// <summary>
    /// Builds the text shown before running, so an optional number is joined in front of the name,
    /// e.g. "A-101 - Térreo", and only the requested view names are listed.
    /// </summary>
    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var number = args.OptString("number");
        var name = (number != null ? number + " - " : string.Empty) + args.String("name");
        var block = args.OptString("title_block") ?? "o primeiro carimbo carregado";
        var views = args.Objects("views").Select(v => "\"" + v.String("view") + "\"").ToList();
        return new ApprovalText(DisplayName,
            $"Prancha \"{name}\" com carimbo {block}" + (views.Count > 0 ? "\nPosicionar:\n" + Approval.Lines(views) : string.Empty));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        // Stays invalid when no title block spec is given and none is loaded, and in that case it
        // is passed to ViewSheet.Create unchanged.
        var titleBlockId = ElementId.InvalidElementId;
        var blockSpec = args.OptString("title_block");
        if (blockSpec != null)
        {
            titleBlockId = Lookup.Type(doc, BuiltInCategory.OST_TitleBlocks, blockSpec).Id;
        }
        else
        {
            var blocks = Lookup.Types(doc, BuiltInCategory.OST_TitleBlocks);
            // Takes the first entry in whatever order Lookup.Types returns.
            if (blocks.Count > 0) titleBlockId = blocks[0].Id;
        }

        var placed = new List<object>();
        // The sheet and all placements happen in one transaction, and placed is filled inside the
        // lambda so it can be returned after it commits.
        var sheet = ctx.Transaction("Criar prancha", () =>
        {
            var s = ViewSheet.Create(doc, titleBlockId);
            var number = args.OptString("number");
            if (number != null)
            {
                // A rejected number becomes a warning, and the sheet keeps whatever number it was
                // created with.
                try { s.SheetNumber = number; }
                catch (Exception ex) { ctx.Warnings.Add($"Número '{number}' não aplicado ({ex.Message})."); }
            }
            s.Name = args.String("name");
            // Regenerates before Outline is read below, so the placement math uses values from the
            // updated model.
            doc.Regenerate();

            var specs = args.Objects("views");
            var outline = s.Outline;
            // Outline is in sheet coordinates (feet), and U is the horizontal extent.
            var width = outline.Max.U - outline.Min.U;
            var midY = (outline.Min.V + outline.Max.V) / 2;
            for (var i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                var view = Lookup.View(doc, spec.String("view"));
                XYZ point;
                var pos = spec.Get("position_mm");
                if (pos != null)
                {
                    // The schema fixes this array at exactly two numbers, and the next line reads
                    // indexes 0 and 1.
                    var coords = pos.Value.EnumerateArray().Select(e => ToolArgs.ToDouble(e, "position_mm")).ToArray();
                    // Divides by 304.8 mm per foot, so [420, 297] becomes about (1.378, 0.974)
                    // feet.
                    point = new XYZ(coords[0] / 304.8, coords[1] / 304.8, 0);
                }
                else
                {
                    // Splits the width into equal slots and centers each view in its slot, so
                    // three views sit at Min+W/6, Min+W/2 and Min+5W/6, all at mid height.
                    point = new XYZ(outline.Min.U + (width * (i + 0.5) / specs.Count), midY, 0);
                }

                // Schedules take their own placement path without the CanAddViewToSheet check.
                if (view is ViewSchedule schedule)
                {
                    var inst = ScheduleSheetInstance.Create(doc, s.Id, schedule.Id, point);
                    placed.Add(new { view = view.Name, id = inst.Id.Value });
                }
                else if (Viewport.CanAddViewToSheet(doc, s.Id, view.Id))
                {
                    var vp = Viewport.Create(doc, s.Id, view.Id, point);
                    placed.Add(new { view = view.Name, id = vp.Id.Value });
                }
                else
                {
                    // A view that cannot be placed is recorded in the result instead of throwing,
                    // so the remaining views are still placed and the sheet is kept.
                    placed.Add(new { view = view.Name, error = "não pode ser colocada (já está em outra prancha ou é incompatível)" });
                }
            }
            return s;
        });
        return new { id = sheet.Id.Value, number = sheet.SheetNumber, name = sheet.Name, placed };
    }
}

public sealed class CreateScheduleTool : RevitTool
{
    public override string Name => "create_schedule";
    public override string DisplayName => "Criar tabela";

    public override string Description =>
        "Cria uma tabela (quantitativo) de uma categoria com os campos pedidos, na ordem dada. Se algum campo não existir, a resposta lista os campos disponíveis. Ex.: portas com \"Marca\", \"Tipo\", \"Largura\", \"Altura\".";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("category", S.Str("Categoria (ex.: doors, windows, rooms, walls).")),
        S.Opt("name", S.Str("Nome da tabela.")),
        S.Req("fields", S.Arr(S.Str("Nome do campo, como aparece no Revit."), "Campos (colunas).", min: 1)),
        S.Opt("sort_by", S.Str("Campo usado para ordenar.")),
        S.Opt("itemize", S.Bool("Lista cada instância (padrão true). false agrupa iguais.")));

    /// <summary>
    /// Resolves the category to show its localized name, and falls back to the enum text when
    /// Category.GetCategory gives null.
    /// </summary>
    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var bic = Lookup.Category(ctx.Doc, args.String("category"));
        var catName = Category.GetCategory(ctx.Doc, bic)?.Name ?? bic.ToString();
        return new ApprovalText(DisplayName,
            $"Tabela de {catName}" + (args.OptString("name") != null ? " com o nome \"" + args.OptString("name") + "\"" : string.Empty) +
            "\nCampos: " + string.Join(", ", args.Strings("fields")) +
            (args.OptString("sort_by") != null ? "\nOrdenar por: " + args.OptString("sort_by") : string.Empty));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var bic = Lookup.Category(doc, args.String("category"));
        // Declared outside the transaction so the lambda can fill them and the result can read
        // them afterwards.
        var missing = new List<string>();
        var available = new List<string>();
        var schedule = ctx.Transaction("Criar tabela", () =>
        {
            var vs = ViewSchedule.CreateSchedule(doc, new ElementId(bic));
            var name = args.OptString("name");
            if (name != null)
            {
                try { vs.Name = name; } catch (Exception ex) { ctx.Warnings.Add($"Nome '{name}' não aplicado ({ex.Message})."); }
            }

            var definition = vs.Definition;
            var schedulable = definition.GetSchedulableFields().ToList();
            // A sorted, de-duplicated list of names that is returned only when some requested
            // field is not found.
            available = schedulable.Select(f => f.GetName(doc)).Distinct().OrderBy(n => n).ToList();

            // Keyed by the name as the caller wrote it, ignoring case, so sort_by can be matched
            // against the requested names.
            var added = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);
            foreach (var wanted in args.Strings("fields"))
            {
                // An exact name match is tried first, ignoring case. If there is none, the first
                // field whose name contains the text is used, so "Larg" would pick the first field
                // containing "Larg".
                var match = schedulable.FirstOrDefault(f => string.Equals(f.GetName(doc), wanted, StringComparison.OrdinalIgnoreCase))
                            ?? schedulable.FirstOrDefault(f => f.GetName(doc).IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match == null)
                {
                    missing.Add(wanted);
                    continue;
                }
                // Columns are added in the order of the fields argument.
                added[wanted] = definition.AddField(match);
            }

            var sortBy = args.OptString("sort_by");
            // Sorting applies only when sort_by equals one of the requested field names that was
            // found. Otherwise no sort is added and no warning is given.
            if (sortBy != null && added.TryGetValue(sortBy, out var sortField))
            {
                definition.AddSortGroupField(new ScheduleSortGroupField(sortField.FieldId));
            }

            // Defaults to itemized when the argument is absent, and false groups identical rows.
            definition.IsItemized = args.Bool("itemize", true);
            return vs;
        });

        var result = new Dictionary<string, object> { ["id"] = schedule.Id.Value, ["name"] = schedule.Name };
        if (missing.Count > 0)
        {
            result["missing_fields"] = missing;
            // Caps the list at 120 names to keep the response bounded.
            result["available_fields"] = available.Take(120).ToList();
        }
        return result;
    }
}

public sealed class OpenViewTool : RevitTool
{
    public override string Name => "open_view";
    public override string DisplayName => "Abrir vista";
    /// <summary>
    /// Marked read-only because it only changes the UI's active view and opens no transaction.
    /// </summary>
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description => "Abre/ativa uma vista, prancha ou tabela no Revit para o usuário ver o resultado.";

    public override Dictionary<string, object> Schema => S.Obj(S.Req("view", S.Str("Nome, número da prancha ou id da vista.")));

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var view = Lookup.View(ctx.Doc, args.String("view"));
        try
        {
            // Setting ActiveView switches the view right away when Revit allows it.
            ctx.RequireUiDoc.ActiveView = view;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // When the direct switch is refused, RequestViewChange asks Revit to change the view
            // asynchronously, so the switch may happen after this method returns.
            ctx.RequireUiDoc.RequestViewChange(view);
        }
        return new { opened = view.Name, id = view.Id.Value };
    }
}
