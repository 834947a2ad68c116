/*
 * Cleans the open drawing by erasing items picked through the "actions" argument.
 * DescribeForApproval only reads and counts what would go, for the approval prompt. Execute checks
 * the action names first, then works in a fixed order, each step in its own ctx.Write call.
 * Degenerate geometry and empty texts go first, then repeated purges of unused items, then unused
 * registered applications. The results are collected into one dictionary keyed by what was done.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace BradaRa.Tools;

/// <summary>Limpeza segura: purga o que não tem uso, apaga geometria degenerada.</summary>
public sealed class CleanDrawingTool : CadTool
{
    /// <summary>
    /// Whitelist shared by the schema enum and by Execute's validation, so a new action must be
    /// added here and handled in both methods.
    /// </summary>
    private static readonly string[] Actions =
        { "purge_unused", "purge_regapps", "delete_zero_length", "delete_empty_texts" };

    public override string Name => "clean_drawing";
    public override string DisplayName => "Limpar desenho";
    public override ToolRisk Risk => ToolRisk.Destructive;
    public override bool AlwaysConfirm => true;

    public override string Description =>
        "Limpeza segura do desenho, com prévia e aprovação: purge_unused (blocos, camadas, tipos de linha " +
        "e estilos sem uso, como o PURGE, repetindo até não sobrar nada), purge_regapps (aplicativos " +
        "registrados sem uso), delete_zero_length (linhas, arcos e polilinhas de comprimento zero) e " +
        "delete_empty_texts (textos vazios). Não remove nada em uso.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("actions", S.Arr(S.Str("Ação.", Actions), min: 1, description: "Ações de limpeza.")));

    /// <summary>
    /// The preview counts only the first purge pass, since later passes are what the "and those
    /// left unused afterwards" wording refers to. Names are capped at 12 per kind, so 15 unused
    /// layers show 12 names followed by "… (+3)".
    /// </summary>
    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args) => ctx.Read(tr =>
    {
        var actions = args.Strings("actions");
        var lines = new List<string>();

        if (actions.Contains("purge_unused"))
        {
            var unused = Purgeable.Unused(ctx.Db, tr);
            lines.Add($"Itens sem uso: {unused.Count} (e os que ficarem sem uso depois deles)");
            lines.AddRange(unused.GroupBy(i => i.Kind).Select(g =>
                $"   {g.Key}: {string.Join(", ", g.Take(12).Select(i => i.Name))}{(g.Count() > 12 ? $" … (+{g.Count() - 12})" : string.Empty)}"));
        }
        if (actions.Contains("purge_regapps"))
            lines.Add($"Aplicativos registrados sem uso: {Purgeable.UnusedRegApps(ctx.Db, tr).Count}");
        if (actions.Contains("delete_zero_length") || actions.Contains("delete_empty_texts"))
        {
            var (zero, empty) = Purgeable.Degenerate(ctx.Db, tr);
            if (actions.Contains("delete_zero_length")) lines.Add($"Geometria de comprimento zero: {zero.Count}");
            if (actions.Contains("delete_empty_texts")) lines.Add($"Textos vazios: {empty.Count}");
        }

        return new ApprovalText("Limpar o desenho", string.Join("\n", lines), null);
    });

    public override object Execute(CadContext ctx, ToolArgs args)
    {
        var actions = args.Strings("actions");
        // Validation runs before any write, so one bad name cancels the whole call with nothing
        // changed. Duplicate names are accepted and act once, because each action is tested with
        // Contains.
        var unknown = actions.Where(a => Array.IndexOf(Actions, a) < 0).ToList();
        if (unknown.Count > 0)
            throw new ToolException($"Ações inválidas: {string.Join(", ", unknown)}. Use: {string.Join(", ", Actions)}.");

        var db = ctx.Db;
        var result = new Dictionary<string, object>();

        // This step runs before purging, so its erasures are already in place when the purge
        // passes look for unused items.
        if (actions.Contains("delete_zero_length") || actions.Contains("delete_empty_texts"))
            ctx.Write(tr =>
            {
                var (zero, empty) = Purgeable.Degenerate(db, tr);
                if (actions.Contains("delete_zero_length"))
                    result["zero_length_deleted"] = EraseUnlocked(tr, zero, ctx.Warnings);
                if (actions.Contains("delete_empty_texts"))
                    result["empty_texts_deleted"] = EraseUnlocked(tr, empty, ctx.Warnings);
                return true;
            });

        if (actions.Contains("purge_unused"))
        {
            // Repetir: apagar uma camada ou bloco pode deixar outros recém-órfãos.
            var purged = new List<Purgeable.Item>();
            // Each pass is its own write call, so the next pass sees the previous erasures. The
            // loop stops at the first pass that finds nothing, or after 10 passes even if items
            // remain.
            for (var pass = 0; pass < 10; pass++)
            {
                var found = ctx.Write(tr =>
                {
                    var unused = Purgeable.Unused(db, tr);
                    foreach (var item in unused)
                        tr.GetObject(item.Id, OpenMode.ForWrite).Erase();
                    return unused;
                });
                if (found.Count == 0) break;
                purged.AddRange(found);
            }
            // Output maps each kind to the names purged across all passes.
            result["purged"] = purged
                .GroupBy(i => i.Kind)
                .ToDictionary(g => g.Key, g => g.Select(i => i.Name).ToList());
        }
        if (actions.Contains("purge_regapps"))
            result["regapps_purged"] = ctx.Write(tr =>
            {
                var unused = Purgeable.UnusedRegApps(db, tr);
                foreach (var item in unused)
                    tr.GetObject(item.Id, OpenMode.ForWrite).Erase();
                return unused.Count;
            });

        result["note"] = "Salve o desenho para o arquivo diminuir de tamanho.";
        return result;
    }

    /// <summary>
    /// Entities on locked layers are skipped, not erased. They are counted into a single warning
    /// rather than one warning per object. Each entity is opened for read and upgraded only when
    /// its layer is unlocked. The return value counts only the entities actually erased.
    /// </summary>
    private static int EraseUnlocked(Transaction tr, List<ObjectId> ids, List<string> warnings)
    {
        var erased = 0;
        var locked = 0;
        foreach (var id in ids)
        {
            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (((LayerTableRecord)tr.GetObject(ent.LayerId, OpenMode.ForRead)).IsLocked) { locked++; continue; }
            ent.UpgradeOpen();
            ent.Erase();
            erased++;
        }
        if (locked > 0) warnings.Add($"{locked} objeto(s) em camadas travadas não foram removidos.");
        return erased;
    }
}
