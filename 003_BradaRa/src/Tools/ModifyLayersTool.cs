/*
 * Edits existing layer records chosen by name patterns, and can set the current layer. The preview
 * opens a read transaction, matches each pattern and lists the requested changes for up to 15
 * layers per pattern without touching anything. Execute repeats the matching inside a write
 * transaction and applies the edits. make_current is handled before the per-layer edits, so a
 * request to freeze the new current layer becomes a warning. The result lists the names modified,
 * the patterns that matched nothing, the list filled by Cad.EnsureLinetype and the final current
 * layer.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace BradaRa.Tools;

/// <summary>Changes existing layers: rename, colour, linetype, lineweight, on/off, freeze, lock, plot style, description; can set the current layer too.</summary>
public sealed class ModifyLayersTool : CadTool
{
    public override string Name => "modify_layers";
    public override string DisplayName => "Alterar camadas";

    public override string Description =>
        "Altera camadas existentes: renomear, cor, tipo de linha, espessura, ligar/desligar, congelar, travar, impressão e descrição; também define a camada atual. A camada atual não pode ser congelada.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Opt("layers", S.Arr(S.ObjItem(
            S.Req("name", S.Str("Nome atual da camada (aceita * e ? para várias).")),
            S.Opt("new_name", S.Str("Novo nome (só para uma camada).")),
            S.Opt("color", CadSchema.Color("Nova cor.")),
            S.Opt("linetype", S.Str("Novo tipo de linha.")),
            S.Opt("lineweight", S.Any("Nova espessura em mm ou default.")),
            S.Opt("on", S.Bool("Ligada (visível).")),
            S.Opt("frozen", S.Bool("Congelada.")),
            S.Opt("locked", S.Bool("Travada.")),
            S.Opt("plot", S.Bool("Imprime.")),
            S.Opt("description", S.Str("Descrição."))),
            "Alterações por camada.")),
        S.Opt("make_current", S.Str("Camada a tornar atual.")));

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var lines = ctx.Read(tr =>
        {
            var list = new List<string>();
            foreach (var l in args.Objects("layers", false))
            {
                var matches = Match(ctx.Db, tr, l.OptString("name") ?? "");
                // An unmatched pattern becomes a preview line instead of an error. Execute
                // collects it in missing.
                if (matches.Count == 0) { list.Add(l.OptString("name") + ": não encontrada"); continue; }
                foreach (var layer in matches.Take(15))
                {
                    var changes = new List<string>();
                    var newName = l.OptString("new_name");
                    if (newName != null) changes.Add("nome → " + newName);
                    var color = l.OptString("color");
                    // The layer's present colour is shown next to the requested one so the
                    // reviewer sees the before and after.
                    if (color != null) changes.Add("cor " + Cad.ColorText(layer.Color) + " → " + color);
                    var lt = l.OptString("linetype");
                    if (lt != null) changes.Add("linha → " + lt);
                    var lw = l.OptString("lineweight");
                    if (lw != null) changes.Add("espessura " + Cad.LineWeightText(layer.LineWeight) + " → " + lw);
                    if (l.Has("on")) changes.Add(l.Bool("on", true) ? "ligar" : "desligar");
                    if (l.Has("frozen")) changes.Add(l.Bool("frozen") ? "congelar" : "descongelar");
                    if (l.Has("locked")) changes.Add(l.Bool("locked") ? "travar" : "destravar");
                    if (l.Has("plot")) changes.Add(l.Bool("plot", true) ? "imprimir" : "não imprimir");
                    var desc = l.OptString("description");
                    if (desc != null) changes.Add("descrição \"" + desc + "\"");
                    list.Add(layer.Name + ": " + string.Join(", ", changes));
                }
                // Layers past the first 15 are summarised. For example, 40 matches show 15 entries
                // plus "… e mais 25".
                if (matches.Count > 15) list.Add($"… e mais {matches.Count - 15} camada(s) com as mesmas alterações");
            }
            var current = args.OptString("make_current");
            if (current != null) list.Add("Camada atual passa a ser: " + current);
            return list;
        });
        return new ApprovalText("Alterar camadas", Approval.Lines(lines, 40));
    }

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Write(tr =>
        {
            var db = ctx.Db;
            var modified = new List<string>();
            var missing = new List<string>();
            var created = new List<string>();
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

            var currentName = args.OptString("make_current");
            if (currentName != null)
            {
                // An unknown make_current name aborts before any layer is edited.
                if (!lt.Has(currentName)) throw new ToolException($"Camada '{currentName}' não existe.");
                var l = (LayerTableRecord)tr.GetObject(lt[currentName], OpenMode.ForRead);
                if (l.IsFrozen) { l.UpgradeOpen(); l.IsFrozen = false; }   // the current layer can't stay frozen
                // The current layer is set before the loop, so the freeze check below compares
                // against this new current layer.
                db.Clayer = lt[currentName];
            }

            foreach (var layer in args.Objects("layers", false))
            {
                var name = layer.String("name");
                var matches = Match(db, tr, name);
                if (matches.Count == 0) { missing.Add(name); continue; }
                // new_name is checked against the match count before any layer of this entry is
                // touched, because one name cannot be given to several layers.
                if (layer.OptString("new_name") != null && matches.Count > 1)
                    throw new ToolException($"'new_name' só pode ser usado com uma camada ('{name}' corresponde a {matches.Count}).");

                foreach (var l in matches)
                {
                    // Match opens records for read. A layer reached again by a later pattern may
                    // already be open for write, hence the check.
                    if (!l.IsWriteEnabled) l.UpgradeOpen();
                    var newName = layer.OptString("new_name");
                    if (newName != null)
                    {
                        // Layer "0" is compared exactly and Defpoints in any case; both keep their
                        // names.
                        if (l.Name == "0" || l.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
                            throw new ToolException($"A camada '{l.Name}' não pode ser renomeada.");
                        // Any existing name blocks the rename, including the layer's own current
                        // name.
                        if (lt.Has(newName)) throw new ToolException($"Já existe uma camada chamada '{newName}'.");
                        l.Name = newName;
                    }
                    var color = layer.OptString("color");
                    if (color != null) l.Color = Cad.ParseColor(color);
                    var ltName = layer.OptString("linetype");
                    if (ltName != null) l.LinetypeObjectId = Cad.EnsureLinetype(db, tr, ltName, created);
                    var lw = layer.OptString("lineweight");
                    if (lw != null) l.LineWeight = Cad.ParseLineWeight(lw);
                    // The "on" flag is stored inverted, so on=false sets IsOff to true.
                    if (layer.Has("on")) l.IsOff = !layer.Bool("on", true);
                    if (layer.Has("frozen"))
                    {
                        var freeze = layer.Bool("frozen");
                        // Freezing the current layer is skipped with a warning, and the other
                        // edits in this entry still apply.
                        if (freeze && l.ObjectId == db.Clayer)
                            ctx.Warnings.Add($"A camada '{l.Name}' é a atual e não pode ser congelada (foi mantida descongelada).");
                        else l.IsFrozen = freeze;
                    }
                    if (layer.Has("locked")) l.IsLocked = layer.Bool("locked");
                    if (layer.Has("plot")) l.IsPlottable = layer.Bool("plot", true);
                    var desc = layer.OptString("description");
                    if (desc != null) l.Description = desc;
                    // The name is read after any rename, so modified lists the new names.
                    modified.Add(l.Name);
                }
            }
            // The current layer is read back from the database, so it reflects make_current or the
            // unchanged current layer.
            return new { modified, missing, created, current = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name };
        });
    }

    private static List<LayerTableRecord> Match(Database db, Transaction tr, string pattern)
    {
        // The pattern is turned into a regular expression, so * and ? in names can select several
        // layers.
        var rx = Query.Glob(pattern);
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        var result = new List<LayerTableRecord>();
        foreach (ObjectId id in lt)
        {
            var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Externally dependent layers are excluded, so no pattern can select them.
            if (!l.IsDependent && rx.IsMatch(l.Name)) result.Add(l);
        }
        return result;
    }
}
