using Autodesk.Revit.DB;
using Arch = Autodesk.Revit.DB.Architecture;
using Strs = BradaRa.Tools.S;

namespace BradaRa.Tools;

/// <summary>
/// Limpeza do modelo: remove elementos NÃO utilizados (o "Limpar não utilizados" do Revit —
/// famílias, tipos, materiais e outros que nada usa), além de ambientes não colocados e CADs
/// importados. Tudo precedido de prévia, aprovação e desfazer.
/// </summary>
public sealed class CleanModelTool : RevitTool
{
    private const string Purge = "purge_unused";
    private const string UnplacedRooms = "delete_unplaced_rooms";
    private const string ImportedCad = "delete_imported_cad";

    public override string Name => "clean_model";
    public override string DisplayName => "Limpar o modelo";
    public override ToolRisk Risk => ToolRisk.Destructive;
    public override bool AlwaysConfirm => true;

    public override string Description =>
        $"Limpa o modelo. Ações: '{Purge}' remove famílias, tipos, materiais, padrões e outros " +
        "elementos NÃO utilizados, como o Limpar não utilizados do Revit (em várias passadas); " +
        $"'{UnplacedRooms}' remove ambientes não colocados; '{ImportedCad}' remove CADs " +
        "IMPORTADOS (os vinculados ficam) e só deve ser usada quando o usuário pedir explicitamente. " +
        "O usuário sempre vê uma prévia e aprova antes. Pode ser desfeito pelo painel ou com Ctrl+Z.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("actions", S.Arr(S.Str("Ação de limpeza.", Purge, UnplacedRooms, ImportedCad),
            "Ações a executar.", min: 1)));

    public override ApprovalText DescribeForApproval(ToolContext context, ToolArgs args)
    {
        var doc = context.Doc;

        var lines = new List<string>();

        foreach (var action in Actions(args))
        {
            switch (action)
            {
                case Purge:
                {
                    var unused = doc.GetUnusedElements(new HashSet<ElementId>());
                    lines.Add($"Remover {unused.Count} elementos não utilizados (como o Limpar não utilizados do Revit):");
                    lines.AddRange(GroupByKind(doc, unused, 10)
                        .Select(g => $"   • {g.Value} × {g.Key}"));
                    lines.Add("   (outra passada pode encontrar mais itens que ficaram sem uso depois desta)");
                    break;
                }

                case UnplacedRooms:
                {
                    var rooms = UnplacedRoomElements(doc);
                    lines.Add($"Remover {rooms.Count} ambiente(s) não colocado(s)" +
                              (rooms.Count > 0 ? ": " + string.Join(", ", rooms.Take(15).Select(r => r.Name)) : "."));
                    break;
                }

                case ImportedCad:
                {
                    var cads = ImportedCadElements(doc);
                    lines.Add($"Remover {cads.Count} CAD(s) IMPORTADO(S)" +
                              (cads.Count > 0 ? ": " + string.Join(", ", cads.Take(15).Select(c => c.Category?.Name ?? c.Name)) : "."));
                    break;
                }
            }
        }

        return new ApprovalText("Limpar o modelo", string.Join("\n", lines));
    }

    public override object? Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var results = new Dictionary<string, object?>();

        foreach (var action in Actions(args))
        {
            try
            {
                results[action] = action switch
                {
                    Purge => RunPurge(ctx, doc),

                    UnplacedRooms => ctx.Transaction("Remover ambientes não colocados",
                        () => DeleteSafely(doc,
                            UnplacedRoomElements(doc).Select(e => e.Id).ToList())),

                    ImportedCad => ctx.Transaction("Remover CADs importados",
                        () => DeleteSafely(doc,
                            ImportedCadElements(doc).Select(e => e.Id).ToList())),

                    _ => throw new ToolException("Ação desconhecida: " + action)
                };
            }
            catch (ToolException ex)
            {
                results[action] = new { skipped = ex.Message };
            }
        }

        return results;
    }

    /// <summary>
    /// Execução do modo "tarefa sob medida": o mesmo trabalho, mas respondendo com números em
    /// vez de uma aprovação por ação (as ações chegam só depois de confirmadas na prévia da
    /// tarefa). Transação única — uma só Ctrl+Z desfaz a faxina inteira.
    /// </summary>
    internal static object? ExecuteAsOneStep(ToolContext ctx, IReadOnlyCollection<string> actions)
    {
        foreach (var action in actions)
            if (action != Purge && action != UnplacedRooms)
                throw new ToolException($"A limpeza segura não executa '{action}'.");

        var doc = ctx.Doc;

        return ctx.Transaction("Limpeza segura", () =>
        {
            var results = new Dictionary<string, object?>();

            // Cada remoção é seguida de regeneração: oferecer elementos já apagados pela
            // mesma operação derrubaria a passada toda (o documento ainda os acusa).
            if (actions.Contains(UnplacedRooms))
            {
                var deleted = DeleteSafely(doc,
                    UnplacedRoomElements(doc).Select(e => e.Id).ToList());

                results[UnplacedRooms] = new { deleted = deleted.deleted, failed = deleted.failed_ids.Count, deleted.failed_ids };

                if (deleted.deleted > 0)
                    doc.Regenerate();
            }

            if (actions.Contains(Purge))
            {
                var purged = PurgeLoop(doc, (_, delete) =>
                {
                    var pass = delete();
                    if (pass.deleted > 0)
                        doc.Regenerate();
                    return pass;
                });

                results[Purge] = new { deleted = purged.Deleted, passes = purged.Passes, failed = purged.Failed };
            }

            return results;
        });
    }

    /// <summary>"Limpar não utilizados" literal, em várias passadas, cada uma em sua própria
    /// transação: tirar itens sem uso pode deixar outros sem uso em seguida.</summary>
    private static object RunPurge(ToolContext ctx, Document doc)
    {
        var outcome = PurgeLoop(doc, (pass, delete) =>
            ctx.Transaction($"Limpar não utilizados ({pass})", delete));

        return new { outcome.Deleted, outcome.Passes, outcome.Failed, failures = outcome.Failures.Distinct().Take(10).ToList() };
    }

    /// <summary>Resultado das passadas do purge: quantos foram apagados, quantas passadas
    /// foram feitas, quantos falharam e as mensagens das falhas.</summary>
    private sealed record PurgeOutcome(int Deleted, int Passes, int Failed, List<string> Failures);

    /// <summary><paramref name="runPass"/> executa a remoção de uma passada — dentro de uma
    /// transação própria ou dentro da transação da tarefa sob medida.</summary>
    private static PurgeOutcome PurgeLoop(Document doc, Func<int, Func<DeleteResult>, DeleteResult> runPass)
    {
        int deleted = 0, passes = 0;
        var failed = new HashSet<ElementId>();

        // Os que falharam são excluídos da busca seguinte
        // (do contrário a passada viraria loop e tentaria de novo o que sabidamente falha).
        var failures = new List<string>();

        for (int pass = 0; pass < 5; pass++)
        {
            var unused = doc.GetUnusedElements(new HashSet<ElementId>())
                .Where(id => !failed.Contains(id)).ToList();

            if (unused.Count == 0)
                break;

            passes++;
            var result = runPass(pass + 1, () => DeleteSafely(doc, unused));

            deleted += result.deleted;
            foreach (long id in result.failed_ids)
                failed.Add(new ElementId(id));
            failures.AddRange(result.failures);

            if (result.deleted == 0)
                break;
        }

        return new PurgeOutcome(deleted, passes, failed.Count, failures);
    }

    /// <summary>Apaga elementos de uma vez e, se a leva falhar, um a um; os que a lógica do
    /// Revit não deixa apagar são contados (e seus ids expostos para a passada seguinte do
    /// purge) em vez de derrubar a operação toda. O Revit apaga o fecho de dependentes, então
    /// os ids já podem ter ido na mesma leva — a contagem usa o número real de elementos apagados.</summary>
    internal sealed record DeleteResult(int deleted, List<long> failed_ids, List<string> failures);

    private static DeleteResult DeleteSafely(Document doc, List<ElementId> ids)
    {
        var failed = new List<long>();
        var failures = new List<string>();

        if (ids.Count == 0)
            return new DeleteResult(0, failed, failures);

        try
        {
            return new DeleteResult(doc.Delete(ids).Count, failed, failures);
        }
        catch (Exception)
        {
            // Alguma da leva é teimosa: apaga uma a uma e separa as que o Revit recusa
            // (symbols de família com instâncias, itens amarrados em outra lógica, etc.).
            int deleted = 0;

            foreach (var id in ids)
            {
                if (doc.GetElement(id) is null)
                    continue;

                try
                {
                    deleted += doc.Delete(id).Count;
                }
                catch (Exception ex)
                {
                    failed.Add(id.Value);
                    failures.Add(ex.Message);
                }
            }

            return new DeleteResult(deleted, failed, failures);
        }
    }

    internal static Dictionary<string, int> GroupByKind(Document doc,
        IEnumerable<ElementId> ids, int top)
        => ids.Select(doc.GetElement).Where(e => e is not null)
            .GroupBy(e => e!.Category?.Name ?? KindName(e!))
            .OrderByDescending(g => g.Count())
            .Take(top)
            .ToDictionary(g => g.Key, g => g.Count());

    private static string KindName(Element e) => e switch
    {
        Material => "Materiais",
        LinePatternElement => "Padrões de linha",
        FillPatternElement => "Padrões de preenchimento",
        Family => "Famílias",
        View v when v.IsTemplate => "Modelos de vista",
        _ => e.GetType().Name
    };

    private static List<Element> UnplacedRoomElements(Document doc)
        => new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Arch.Room>()
            .Where(r => r.Location is null)
            .Cast<Element>()
            .ToList();

    private static List<ImportInstance> ImportedCadElements(Document doc)
        => new FilteredElementCollector(doc)
            .OfClass(typeof(ImportInstance))
            .Cast<ImportInstance>()
            .Where(i => !i.IsLinked)
            .ToList();

    private static List<string> Actions(ToolArgs args)
    {
        var actions = args.Strings("actions").Select(a => a.Trim().ToLowerInvariant()).Distinct().ToList();

        if (actions.Count == 0)
            throw new ToolException($"Informe ao menos uma ação em 'actions'.");

        foreach (var action in actions)
            if (action != Purge && action != UnplacedRooms && action != ImportedCad)
                throw new ToolException($"Ação '{action}' inválida. Use: {Purge}, {UnplacedRooms}, {ImportedCad}.");

        return actions;
    }
}
