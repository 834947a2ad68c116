/*
 * Turns a host-specific health report into a list of cleanup candidates, then narrows it to the
 * actions the user approves and builds the confirmation text. FromHealth parses the JSON, picks
 * the Revit, AutoCAD or SketchUp reader by host, and keeps only candidates whose count is null or
 * positive. Approve accepts only actions that are in Candidates, and its result feeds ConfirmText.
 * EnsureUnchanged compares a stored Revision with the file's current one, so a list built from an
 * older state is refused.
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BradaRa.Agent.FreeTools;

/// <summary>
/// Nothing is removed without the person seeing the list and saying yes. The plan is built from the
/// health report, and every number in it is read from that report.
/// </summary>
public sealed class CleanupPlan
{
    public FreeHostKind Host { get; set; }

    public FreeProject Project { get; set; } = new(string.Empty, string.Empty);

    /// <summary>
    /// Revision of the file when the report was read, to be compared through EnsureUnchanged with
    /// the file's revision when acting; any difference means the list is stale.
    /// </summary>
    public long Revision { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public List<CleanupCandidate> Candidates { get; set; } = new();

    public bool IsEmpty => Candidates.Count == 0;

    /// <summary>
    /// Any difference, higher or lower, throws with a host-specific stale-list message; equal
    /// revisions return without effect.
    /// </summary>
    public static void EnsureUnchanged(FreeHostKind host, long currentRevision, long expectedRevision)
    {
        if (currentRevision != expectedRevision)
        {
            throw new FreeToolsException(FreeTexts.StaleList(host));
        }
    }

    public static CleanupPlan FromHealth(
        FreeHostKind host,
        FreeProject project,
        long revision,
        string healthJson,
        DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(healthJson);
        var root = document.RootElement;

        // Any host other than Revit and AutoCad falls to the SketchUp reader.
        IEnumerable<CleanupCandidate> candidates = host switch
        {
            FreeHostKind.Revit => Revit(root),
            FreeHostKind.AutoCad => AutoCad(root),
            _ => SketchUp(root),
        };

        // ToList runs here, while the JsonDocument is still open: the readers are lazy iterators
        // over JsonElement values, which become unusable once the using disposes the document at
        // return. The filter drops zero counts but keeps null, which only the SketchUp styles
        // candidate has; e.g. a Revit report with unused.total 0 and rooms.unplaced 3 yields only
        // delete_unplaced_rooms.
        return new CleanupPlan
        {
            Host = host,
            Project = project,
            Revision = revision,
            CreatedAt = now,
            Candidates = candidates.Where(c => c.Count is null or > 0).ToList(),
        };
    }

    /// <summary>
    /// Only what was asked and still on the list.
    /// </summary>
    public IReadOnlyList<string> Approve(IEnumerable<string> approved)
    {
        // A null argument counts as no selection, and duplicates collapse in the ordinal set, so
        // matching is case-sensitive.
        var chosen = new HashSet<string>(approved ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Every request is checked before anything is returned, so one unknown action rejects the
        // whole selection.
        foreach (var action in chosen)
        {
            if (!Candidates.Any(c => c.Action == action))
            {
                throw new FreeToolsException($"O item \"{action}\" não está na lista. Gere a lista de novo.");
            }
        }

        // Order follows Candidates, not the request: approving delete_unplaced_rooms then
        // purge_unused returns purge_unused first.
        var actions = Candidates.Where(c => chosen.Contains(c.Action)).Select(c => c.Action).ToList();
        // Only reachable with an empty or null selection, since every chosen action was already
        // checked against the list.
        if (actions.Count == 0)
        {
            throw new FreeToolsException("Marque ao menos um item da lista para limpar.");
        }

        return actions;
    }

    public string ConfirmText(IReadOnlyList<string> actions)
    {
        var text = new StringBuilder(
            $"Remover do {FreeTexts.Doc(Host)} \"{Project.Title}\":\n");
        // Candidates drive the loop, so lines appear in plan order and actions that are not in the
        // plan are ignored.
        foreach (var candidate in Candidates.Where(c => actions.Contains(c.Action)))
        {
            text.Append("• ").Append(candidate.Title);
            // A null count, as on the SketchUp styles candidate, prints the title without a
            // number.
            if (candidate.Count is { } count)
            {
                text.Append(" (").Append(FreeTexts.Number(count)).Append(')');
            }

            // purge_unused also removes what becomes unused once its items are gone, so its line
            // says so.
            text.Append(candidate.Action == "purge_unused" ? " e o que ficar sem uso depois deles" : string.Empty);
            text.Append('\n');
        }

        text.Append("\nNada em uso é removido. ").Append(FreeTexts.UndoHint(Host));
        return text.ToString();
    }

    /// <summary>
    /// The cast truncates toward zero, e.g. 2.9 becomes 2.
    /// </summary>
    private static long Count(JsonElement r, string path) => (long)Json.Num0(r, path);

    /// <summary>
    /// Examples list up to 10 kinds from unused.by_kind, each as its positive number formatted
    /// before the kind name; non-numeric values are skipped.
    /// </summary>
    private static IEnumerable<CleanupCandidate> Revit(JsonElement r)
    {
        yield return new CleanupCandidate
        {
            Action = "purge_unused",
            Title = "Elementos não utilizados (famílias, tipos, materiais, padrões)",
            Count = Count(r, "unused.total"),
            Examples = Json.Props(r, "unused.by_kind")
                .Where(p => p.Value.ValueKind == JsonValueKind.Number && p.Value.GetDouble() > 0)
                .Select(p => FreeTexts.Number(p.Value.GetDouble()) + " × " + p.Name)
                .Take(10)
                .ToList(),
            Note = "Como o Limpar não utilizados do Revit, repetindo até não sobrar nada.",
        };

        yield return new CleanupCandidate
        {
            Action = "delete_unplaced_rooms",
            Title = "Ambientes não colocados",
            Count = Count(r, "rooms.unplaced"),
            Note = "Existem só na lista de ambientes, não no modelo.",
        };
    }

    private static IEnumerable<CleanupCandidate> AutoCad(JsonElement r)
    {
        // Count sums each kind's count, and Examples keeps the kinds with a positive count,
        // joining their names read with a limit of 5; e.g. blocks count 2 and layers count 1 give
        // Count 3 and a line like "blocks: A, B".
        var unused = Json.Props(r, "itens_inutilizados");
        yield return new CleanupCandidate
        {
            Action = "purge_unused",
            Title = "Itens sem uso (blocos, camadas, tipos de linha e estilos)",
            Count = (long)unused.Sum(k => Json.Num0(k.Value, "total")),
            Examples = unused
                .Where(k => Json.Num0(k.Value, "total") > 0)
                .Select(k => k.Name + ": " + string.Join(", ", Json.Strings(k.Value, "exemplos", 5)))
                .ToList(),
            Note = "Como o PURGE, repetindo até não sobrar nada.",
        };

        yield return new CleanupCandidate
        {
            Action = "purge_regapps",
            Title = "Aplicativos registrados sem uso",
            Count = Count(r, "aplicativos_registrados_inutilizados.total"),
        };

        yield return new CleanupCandidate
        {
            Action = "delete_zero_length",
            Title = "Linhas, arcos e polilinhas de comprimento zero",
            Count = Count(r, "geometria_comprimento_zero"),
            Note = "Os que estão em camadas travadas ficam.",
        };

        yield return new CleanupCandidate
        {
            Action = "delete_empty_texts",
            Title = "Textos vazios",
            Count = Count(r, "textos_vazios"),
            Note = "Os que estão em camadas travadas ficam.",
        };
    }

    private static IEnumerable<CleanupCandidate> SketchUp(JsonElement r)
    {
        yield return new CleanupCandidate
        {
            Action = "purge_components",
            Title = "Componentes sem uso",
            Count = Count(r, "unused.components"),
            Examples = Json.Strings(r, "unused.component_names", 10),
        };

        yield return new CleanupCandidate
        {
            Action = "purge_materials",
            Title = "Materiais sem uso",
            Count = Count(r, "unused.materials"),
            Examples = Json.Strings(r, "unused.material_names", 10),
        };

        yield return new CleanupCandidate
        {
            Action = "purge_tags",
            Title = "Tags vazias",
            Count = Count(r, "unused.tags"),
            Examples = Json.Strings(r, "unused.tag_names", 10),
        };

        yield return new CleanupCandidate
        {
            Action = "delete_empty_groups",
            Title = "Grupos vazios",
            Count = Count(r, "empty_groups"),
        };

        // Styles are offered only when more than one exists, and with no count, because SketchUp
        // decides which styles are unused.
        if (Json.Num0(r, "unused.styles_total") > 1)
        {
            yield return new CleanupCandidate
            {
                Action = "purge_styles",
                Title = "Estilos sem uso",
                Count = null,
                Note = "O SketchUp decide quais estilos não são usados; o estilo ativo sempre fica.",
            };
        }
    }
}
