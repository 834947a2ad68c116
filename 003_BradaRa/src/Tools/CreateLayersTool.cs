/*
 * Exposes a tool that adds layers to the drawing with optional color, linetype, lineweight, plot
 * flag and description, and can set the current layer. DescribeForApproval builds the approval
 * summary from the same arguments without touching the database, and marks names that already
 * exist. Execute then creates only the missing layers inside ctx.Write, leaving existing ones
 * unchanged and loading linetypes when needed. make_current is applied after creation, so it may
 * name a layer made in the same call.
 */
namespace BradaRa.Tools;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class CreateLayersTool : CadTool
{
    public override string Name => "create_layers";
    public override string DisplayName => "Criar camadas";
    public override string Description =>
        "Cria camadas (layers) com cor, tipo de linha, espessura, impressão e descrição. " +
        "Camadas que já existem não são alteradas (use modify_layers). " +
        "Tipos de linha que não estão no desenho são carregados de acadiso.lin (ex.: DASHED, HIDDEN, CENTER).";
    /// <summary>
    /// layers must hold at least one item and each item requires name; every other property,
    /// including make_current, is optional.
    /// </summary>
    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("layers", S.Arr(S.ObjItem(
            S.Req("name", S.Str("Nome da camada.")),
            S.Opt("color", CadSchema.Color("Cor da camada (padrão 7).")),
            S.Opt("linetype", S.Str("Tipo de linha (padrão CONTINUOUS).")),
            S.Opt("lineweight", S.Any("Espessura em mm (ex.: 0.25) ou default.")),
            S.Opt("plot", S.Bool("Se a camada é impressa (padrão true).")),
            S.Opt("description", S.Str("Descrição."))), "Camadas a criar.", min: 1)),
        S.Opt("make_current", S.Str("Nome de uma camada (nova ou existente) para tornar a camada atual.")));

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var layers = args.Objects("layers", true);
        // Names are trimmed and compared case-insensitively against the missing set, matching the
        // trim Execute applies before looking a name up.
        var missing = Cad.MissingLayers(ctx.Db, layers.Select(l => l.OptString("name")));
        IEnumerable<string> lines = layers.Select(l =>
        {
            string name = l.OptString("name") ?? "?";
            if (!missing.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return name + ": já existe (não será alterada)";
            }
            // Omitted fields show their defaults, e.g. {name:"COTAS"} reads "COTAS: cor 7, linha
            // CONTINUOUS, espessura default"; the no-plot note appears only when plot is false.
            string info = $"{name}: cor {l.OptString("color") ?? "7"}, " +
                          $"linha {l.OptString("linetype") ?? "CONTINUOUS"}, " +
                          $"espessura {l.OptString("lineweight") ?? "default"}" +
                          (l.Bool("plot", true) ? string.Empty : ", não imprime");
            var description = l.OptString("description");
            if (description is not null) info += ", \"" + description + "\"";
            return info;
        });
        string current = args.OptString("make_current") is { } cur ? "\nCamada atual passa a ser: " + cur : string.Empty;
        // The title counts only the missing layers, so names that already exist do not inflate it.
        return new ApprovalText($"Criar {missing.Count} camada(s)", Approval.Lines(lines, 30) + current, null);
    }

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Write(tr =>
        {
            var db = ctx.Db;
            var created = new List<string>();
            var skipped = new List<string>();
            var newLinetypes = new List<string>();
            // The table is opened for read, and UpgradeOpen happens only when a layer is actually
            // added, so a call where every layer exists never opens it for write.
            var table = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

            foreach (var layer in args.Objects("layers", true))
            {
                string name = layer.String("name").Trim();
                // Layers that already exist are not modified and are reported under Skipped.
                if (Cad.Existing(table, tr, name) is not null)
                {
                    skipped.Add(name);
                    continue;
                }
                // An invalid name throws a ToolException naming the layer instead of being
                // skipped, which ends the loop at that item.
                try { Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.ValidateSymbolName(name, false); }
                catch (Exception) { throw new ToolException($"Nome de camada inválido: '{name}'."); }

                var record = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord { Name = name };
                // Properties are set only when given, so omitted ones keep the LayerTableRecord
                // defaults; EnsureLinetype appends any linetype it had to load to newLinetypes.
                if (layer.OptString("color") is { } color) record.Color = Cad.ParseColor(color);
                if (layer.OptString("linetype") is { } linetype) record.LinetypeObjectId = Cad.EnsureLinetype(db, tr, linetype, newLinetypes);
                if (layer.OptString("lineweight") is { } weight) record.LineWeight = Cad.ParseLineWeight(weight);
                record.IsPlottable = layer.Bool("plot", true);
                if (layer.OptString("description") is { } description) record.Description = description;

                if (!table.IsWriteEnabled) table.UpgradeOpen();
                table.Add(record);
                // The record is added to the table first and then registered with the transaction
                // tr.
                tr.AddNewlyCreatedDBObject(record, true);
                created.Add(name);
            }

            // make_current is resolved after the loop so a layer created in this call can be made
            // current; a name not in the table throws.
            string? current = args.OptString("make_current");
            if (current is not null)
            {
                if (!table.Has(current))
                {
                    throw new ToolException($"Camada '{current}' não existe para tornar atual.");
                }
                db.Clayer = table[current];
            }
            return new { Created = created, Skipped = skipped, NewLinetypes = newLinetypes, Current = current };
        });
    }
}
