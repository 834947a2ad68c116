/*
 * Builds the after-cleanup report from the host's result JSON and the plan the user approved.
 * Build walks the approved candidates in plan order and asks Removed for each one's removed count,
 * examples and warning. It turns that triple into a report item, then adds fixed notes and any
 * host warnings found in the result. Removed knows which result key each pair of host and action
 * uses.
 */
using System.Text.Json;

namespace BradaRa.Agent.FreeTools;

public static class CleanupReport
{
    public static FreeReport Build(
        CleanupPlan plan,
        IReadOnlyList<string> actions,
        string resultJson,
        DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(resultJson);
        var r = document.RootElement;

        var report = new FreeReport
        {
            Kind = "limpeza",
            Title = "Limpeza segura",
            Host = plan.Host,
            ProjectKey = plan.Project.Key,
            ProjectTitle = plan.Project.Title,
            CreatedAt = now,
        };

        // Actions outside the plan are ignored, and items keep the plan's order.
        foreach (var candidate in plan.Candidates.Where(c => actions.Contains(c.Action)))
        {
            var (removed, examples, warning) = Removed(plan.Host, candidate.Action, r);

            // No count and no warning means the result said nothing about this action, which is
            // reported as a generic warning rather than as success.
            var failed = removed == null && warning == null;
            if (failed)
            {
                warning = "O programa não informou o resultado deste item. Confira o arquivo.";
            }

            // Any warning, generic or from the host, lowers the item to Attention; a Revit action
            // with a deleted count and some failures shows the count and a warning together.
            report.Items.Add(new ReportItem
            {
                Code = candidate.Action,
                Level = warning == null ? ItemLevel.Ok : ItemLevel.Attention,
                Title = candidate.Title,
                Detail = removed is { } count
                    ? FreeTexts.Number(count) + " removido(s)."
                    : failed ? "Sem resultado do programa." : warning == null ? "Concluído." : "Nada foi removido.",
                Guidance = warning ?? string.Empty,
                Examples = examples,
            });
        }

        report.Notes.Add(FreeTexts.UndoHint(plan.Host));
        report.Notes.Add("Salve o arquivo para que ele diminua de tamanho.");

        // Both warning keys are read whatever the host, with 20 passed as the limit for each.
        foreach (var note in Json.Strings(r, "revit_warnings", 20).Concat(Json.Strings(r, "autocad_warnings", 20)))
        {
            report.Notes.Add("Aviso do programa: " + note);
        }

        return report;
    }

    private static (double? Removed, List<string> Examples, string? Warning) Removed(
        FreeHostKind host,
        string action,
        JsonElement r)
    {
        var examples = new List<string>();

        switch (host)
        {
            case FreeHostKind.AutoCad when action == "purge_unused":
                {
                    // Pairs each name under every property of purged with that property's name;
                    // e.g. blocks [A, B] and layers [L1] give a removed count of 3 and the
                    // examples "blocks: A", "blocks: B", "layers: L1", of which at most 10 are
                    // kept.
                    var unable = Json.Props(r, "purged")
                        .SelectMany(p => Json.Strings(p.Value, string.Empty, int.MaxValue).Select(n => p.Name + ": " + n))
                        .ToList();
                    // A missing purged key yields a null count, which Build treats as no result.
                    return Json.At(r, "purged").HasValue
                        ? (unable.Count, unable.Take(10).ToList(), null)
                        : (null, examples, null);
                }
            // These actions each read one number from the result; a missing key gives null and so
            // the generic warning in Build.
            case FreeHostKind.AutoCad when action == "purge_regapps":
                return (Json.Num(r, "regapps_purged"), examples, null);
            case FreeHostKind.AutoCad when action == "delete_zero_length":
                return (Json.Num(r, "zero_length_deleted"), examples, null);
            case FreeHostKind.AutoCad when action == "delete_empty_texts":
                return (Json.Num(r, "empty_texts_deleted"), examples, null);
            case FreeHostKind.SketchUp when action == "purge_components":
                return (Json.Num(r, "components_removed"), examples, null);
            case FreeHostKind.SketchUp when action == "purge_materials":
                return (Json.Num(r, "materials_removed"), examples, null);
            case FreeHostKind.SketchUp when action == "purge_tags":
                return (Json.Num(r, "tags_removed"), examples, null);
            case FreeHostKind.SketchUp when action == "purge_styles":
                return (Json.Num(r, "styles_removed"), examples, null);
            case FreeHostKind.SketchUp when action == "delete_empty_groups":
                return (Json.Num(r, "empty_groups_deleted"), examples, null);
            // Every Revit action reads its own object in the result, keyed by the action name.
            case FreeHostKind.Revit:
                {
                    var error = Json.Str(r, action + ".error");
                    // An error means nothing was removed: the count is null and the error text
                    // becomes the warning.
                    if (error != null)
                    {
                        return (null, examples, error);
                    }

                    // Items Revit could not delete only add a warning; the deleted count is still
                    // reported.
                    var failed = Json.Num0(r, action + ".failed");
                    return (
                        Json.Num(r, action + ".deleted"),
                        examples,
                        failed > 0
                            ? FreeTexts.Number(failed) + " item(ns) não puderam ser removidos: o Revit os protege (por exemplo, por estarem em uso por outro elemento)."
                            : null);
                }
            // Any other pair of host and action ends up in Build as having no result.
            default:
                return (null, examples, null);
        }
    }
}
