/*
 * Builds the list of diagnostics that decides which requested rule families can be evaluated. Run
 * collects these in order: extraction gaps, site-context problems, an unconfirmed drawing unit,
 * and then each family's calculation problems and warnings. Add merges repeated calculation
 * messages into one shared item, so an earlier item's Families list can grow. Ready then excludes
 * any family named by a blocking item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BradaRa.Normativo.Motor;

namespace BradaRa.Normativo;

public static class NormativeDiagnostics
{
    public static List<DiagnosticItem> Run(ModelSnapshot snapshot, SiteContext context, IEnumerable<string> families)
    {
        // Removing duplicate ids means each family is computed once, and first-appearance order is
        // kept.
        var fam = families.Distinct().ToList();
        var items = new List<DiagnosticItem>();

        // data gaps detected at extraction -> problems of the listed families (or all)
        foreach (var g in snapshot.Gaps)
        {
            ElementRole role = g.Role ?? default;
            // A role-tagged gap goes only to families whose catalog Roles contain that role, and
            // ids unknown to RuleFamilies never receive it. A gap with no role goes to every
            // family.
            var famsForGap = g.Role.HasValue
                ? fam.Where(f => RuleFamilies.Find(f) is { } info && info.Roles.Contains(role)).ToList()
                : fam.ToList();
            // Each item gets its own Families list because Add may append to it later. Data is
            // copied into an ordinal-sorted dictionary, so key order does not depend on input
            // order or culture.
            items.Add(new DiagnosticItem
            {
                Code = g.Code,
                Severity = g.Severity,
                Message = g.Message,
                Families = famsForGap,
                ElementIds = g.ElementIds.ToList(),
                Data = new SortedDictionary<string, string>(g.Data, StringComparer.Ordinal),
            });
        }

        foreach (var p in context.Problems())
        {
            items.Add(new DiagnosticItem
            {
                Code = "imovel", Severity = GapSeverity.Bloqueante, Message = p, Families = fam.ToList(),
            });
        }

        if (snapshot.UnitOrigin == ValueOrigin.Inferido)
        {
            items.Add(new DiagnosticItem
            {
                Code = "unidade-nao-confirmada", Severity = GapSeverity.Bloqueante,
                Message = $"Unidade do desenho ({snapshot.SourceUnit}) não confirmada.",
                Families = fam.ToList(),
            });
        }

        var inputs = new Motor.EvalInputs(snapshot, context);
        foreach (var f in fam)
        {
            var info = RuleFamilies.Find(f);
            // An unknown id produces no calculation items, so Ready can still return it if nothing
            // blocking names it.
            if (info == null) continue;
            Motor.CalcResult r;
            // An exception blocks only this family, and the loop continues so the remaining
            // families are still evaluated.
            try { r = inputs.Compute(f, null); }
            catch (Exception ex)
            {
                items.Add(new DiagnosticItem
                {
                    Code = "erro-tecnico", Severity = GapSeverity.Bloqueante,
                    Message = $"{info.Title}: erro ao calcular ({ex.Message}).",
                    Families = { f },
                });
                continue;
            }
            foreach (var msg in r.Problems)
                Add(items, "dados", GapSeverity.Bloqueante, msg, f, r.ElementIds);
            foreach (var msg in r.Warnings)
                Add(items, "aviso", GapSeverity.Aviso, msg, f, r.ElementIds);
            // Add merges this message with an identical blocking message if one is already
            // present.
            if (f == RuleFamilies.Gabarito && context.ReferenceElevationM == null)
                Add(items, "imovel", GapSeverity.Bloqueante, "Cota de referência altimétrica não informada.",
                    f, new List<string>());
        }
        return items;
    }

    private static void Add(List<DiagnosticItem> items, string code, GapSeverity severity, string message,
        string family, List<string> ids)
    {
        // Items match on message text and severity alone, across all items so far, including gap
        // and context items; the code is ignored. For example, if families a and b report the same
        // problem, the result is one item with Families [a, b].
        var existing = items.FirstOrDefault(i => i.Message == message && i.Severity == severity);
        if (existing != null)
        {
            // The later family's element ids are dropped, so the item keeps the first family's
            // ids.
            if (!existing.Families.Contains(family)) existing.Families.Add(family);
            return;
        }
        // Element ids are kept only when the message contains "Elemento "; otherwise the list is
        // empty.
        items.Add(new DiagnosticItem
        {
            Code = code, Severity = severity, Message = message, Families = { family },
            ElementIds = message.Contains("Elemento ") ? ids.ToList() : new List<string>(),
        });
    }

    // families free of blocking problems
    public static List<string> Ready(IEnumerable<DiagnosticItem> items, IEnumerable<string> families)
        => families.Where(f => !items.Any(i => i.Severity == GapSeverity.Bloqueante && i.Families.Contains(f))).ToList();
}
