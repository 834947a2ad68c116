/*
 * Checks a single rule in two stages. The first audits completeness: family, identifiers,
 * precision, approved provisions, row limits, numeric conditions, validity dates and exceptions.
 * When the family exists, the rule is then copied into a one-rule synthetic pack marked approved
 * and run through NormativeEngine. That run checks that empty or unconfirmed inputs never come out
 * conforming and that each curated case gives its expected outcome and value. Every check is
 * appended to one SelfTestReport, which passes only if it holds at least one check and all of them
 * succeeded.
 */
using System.Text.Json;
using BradaRa.Normativo.Motor;

namespace BradaRa.Normativo;

/// <summary>
/// Autoteste de uma regra: duas famílias de checks — auditoria de completude (mesmo sem conjunto
/// de testes cadastrado) e calibração sobre o conjunto de testes curado, com os casos de
/// limite ± precisão. Opera sobre um pacote sintético por regra, de modo que o revisor testa a
/// regra isolada.
/// </summary>
public static class RuleSelfTest
{
    /// <summary>Executa o autoteste para uma regra. O conjunto curado é do chamador.</summary>
    public static SelfTestReport Run(RuleVersionSpec spec, IReadOnlyCollection<RuleTestCase> cases,
        IReadOnlyDictionary<string, ProvisionRef> approvedProvisions)
    {
        var report = new SelfTestReport();
        var family = RuleFamilies.Find(spec.Family);

        // A null family fails this check and also skips every engine-based check further down.
        report.Add(family is not null, $"Família de cálculo \"{spec.Family}\" implementada no motor 1.1.0.");
        report.Add(!string.IsNullOrWhiteSpace(spec.RuleId), "Regra com identificador.");
        report.Add(spec.Parameters.Count > 0, "Ao menos uma linha de parâmetros cadastrada.");
        // Precision must lie strictly between 0 and 1, so 0 and 1 both fail.
        report.Add(spec.Precision > 0 && spec.Precision < 1,
            $"Precisão documentada ({spec.Precision}).");
        // Distinct over the ids catches duplicates, and the length test rejects rows with empty
        // ids.
        report.Add(spec.Parameters.Select(p => p.Id).Distinct().Count() == spec.Parameters.Count
            && spec.Parameters.All(p => p.Id.Length > 0), "Linhas com identificadores únicos.");

        // Collects provision ids from the rule, its parameter rows and its exceptions, removes
        // duplicates, and keeps only those absent from the approved dictionary.
        var referenced = spec.ProvisionIds.Concat(spec.Parameters.SelectMany(p => p.ProvisionIds))
            .Concat(spec.Exceptions.SelectMany(e => e.ProvisionIds)).Distinct().Where(id => !approvedProvisions.ContainsKey(id)).ToList();
        report.Add(referenced.Count == 0,
            referenced.Count == 0 ? "Todos os fundamentos citados são dispositivos aprovados."
                : "Fundamentos não aprovados ou inexistentes: " + string.Join(", ", referenced));

        foreach (var row in spec.Parameters)
        {
            report.Add(row.ProvisionIds.Count > 0, $"Linha {row.Id}: tem fundamento vinculado.");
            report.Add(LimitsFit(spec.Family, row, out var why), $"Linha {row.Id}: {why}");
            // Only numeric condition keys are checked, and "*" wildcards are skipped. A condition
            // is accepted if MatchRange succeeds at 0 or at 1e9, or if ParsesRange can parse every
            // part.
            foreach (var cond in row.When.Where(kv => ConditionVars.NumericKeys.Contains(kv.Key) && kv.Value.Trim() != "*"))
                report.Add(ConditionVars.MatchRange(0, cond.Value) || ConditionVars.MatchRange(1e9, cond.Value) || ParsesRange(cond.Value),
                    $"Linha {row.Id}: condição numérica \"{cond.Key} {cond.Value}\" válida.");
            // Validity is only compared when both dates are set, and equal dates fail because the
            // test is strict.
            if (row.EffectiveFrom is { } f && row.EffectiveUntil is { } u)
                report.Add(f < u, $"Linha {row.Id}: vigência coerente.");

            if (row.Max is { } mx) BoundaryChecks(report, row.Id, mx, null, spec.Precision);
            if (row.Min is { } mn) BoundaryChecks(report, row.Id, null, mn, spec.Precision);
            // The relative tolerance is checked as if it were a maximum.
            if (row.RelativeTolerance is { } rt) BoundaryChecks(report, row.Id, rt, null, spec.Precision);
        }

        foreach (var ex in spec.Exceptions)
            report.Add(ex.ProvisionIds.Count > 0, $"Exceção \"{ex.Description}\": tem fundamento.");

        if (family is not null)
        {
            var pack = PackFor(spec, approvedProvisions);
            // Without cases, a context already confirmed and with special regimes checked is used,
            // so the empty-model check below tests the missing data itself.
            var ctx = cases.FirstOrDefault()?.Context ?? new SiteContext { ConfirmedByProfessional = true, SpecialRegimesChecked = true };
            // Production is false, so a missing approval does not block the run. A default date
            // falls back to today.
            var env = new AnalysisEnvironment { AnalysisDate = cases.FirstOrDefault() is { } c0 && c0.AnalysisDate != default ? c0.AnalysisDate : DateTime.Today, Production = false };

            // Sem nada informado, o projeto não pode resultar em conforme.
            var empty = NormativeEngine.Run(pack, new ModelSnapshot().Seal(), ctx, env, null, DateTimeOffset.UnixEpoch).Findings[0].Outcome;
            // Findings[0] is read because the synthetic pack holds exactly one rule.
            report.Add(empty is not Outcome.Conforme, $"Projeto sem dados não resulta em conforme (resultado: {empty}).");
            // Imóvel não confirmado pelo profissional: nada conforme.
            foreach (var c in cases.Take(3))
            {
                // The context is cloned so that turning off the confirmation does not change the
                // caller's case. Only the first three cases are tried.
                var unconfirmed = Clone(c.Context);
                unconfirmed.ConfirmedByProfessional = false;
                var envC = new AnalysisEnvironment { AnalysisDate = c.AnalysisDate == default ? DateTime.Today : c.AnalysisDate, Production = false };
                var outcome = NormativeEngine.Run(pack, c.Snapshot, unconfirmed, envC, null, DateTimeOffset.UnixEpoch).Findings[0].Outcome;
                report.Add(outcome is not Outcome.Conforme,
                    $"Caso \"{c.Name}\" sem confirmação do imóvel não resulta em conforme.");
            }
            // With no cases this check fails, which also makes the whole report fail.
            report.Add(cases.Count > 0, $"{cases.Count} caso(s) curado(s) cadastrado(s)."); 
            foreach (var c in cases)
            {
                var env2 = new AnalysisEnvironment { AnalysisDate = c.AnalysisDate == default ? DateTime.Today : c.AnalysisDate, Production = false };
                var f = NormativeEngine.Run(pack, c.Snapshot, c.Context, env2, null, DateTimeOffset.UnixEpoch).Findings[0];
                var okOutcome = f.Outcome == c.ExpectedOutcome;
                // The value is only compared when an expected value is given, and a missing
                // observed value then fails. For example, expected 0.5 with tolerance 1e-6 accepts
                // 0.5000004.
                var okValue = c.ExpectedValue is not { } exp || (f.ObservedValue is { } obs && Math.Abs(obs - exp) <= c.Tolerance);
                report.Add(okOutcome && okValue,
                    $"Caso \"{c.Name}\": esperado {c.ExpectedOutcome}{(c.ExpectedValue is not null ? $" ({c.ExpectedValue})" : "")}, obtido {f.Outcome}{(f.ObservedValue is not null ? $" ({f.ObservedValue:0.####})" : "")}.");
                report.Add(!string.IsNullOrWhiteSpace(c.ReviewedBy), $"Caso \"{c.Name}\": resultado esperado revisado por profissional identificado.");
            }
        }

        return report;
    }

    /// <summary>
    /// Valor igual ao limite é inconclusivo (nunca conforme por igualdade), valor além
    /// do limite é divergente, aquém é conforme — nos dois sentidos.
    /// </summary>
    private static void BoundaryChecks(SelfTestReport report, string rowId, double? max, double? min, double precision)
    {
        // The caller passes exactly one of max or min. The limit is max when it is set, and min
        // otherwise.
        var limit = max ?? min!.Value;
        report.Add(NormativeEngine.CompareValue(limit, max, min, precision) is Outcome.Inconclusivo,
            $"Linha {rowId}: valor igual ao limite é inconclusivo (precisão).");
        // Probes three precision steps past the limit on each side. For max 0.5 with precision
        // 0.0001, 0.5003 must be divergent and 0.4997 conforming. For min 5 with precision 0.005,
        // 4.985 must be divergent and 5.015 conforming.
        var over = max is not null ? limit + 3 * precision : limit - 3 * precision;
        var under = max is not null ? limit - 3 * precision : limit + 3 * precision;
        report.Add(NormativeEngine.CompareValue(over, max, min, precision) is Outcome.Divergente,
            $"Linha {rowId}: além do limite é divergente.");
        report.Add(NormativeEngine.CompareValue(under, max, min, precision) is Outcome.Conforme,
            $"Linha {rowId}: aquém do limite é conforme.");
    }

    /// <summary>
    /// Splits on ";" and strips leading comparison signs. A comma is read as a decimal point, so
    /// "&gt; 0,5; &lt;= 20" yields 0.5 and 20. Leading whitespace left after the signs is allowed
    /// by NumberStyles.Float.
    /// </summary>
    private static bool ParsesRange(string expression) => expression
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .All(p => double.TryParse(p.Trim().TrimStart('>', '<', '=').Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _));

    /// <summary>Cada família pede um tipo de limite; uma linha de recuo sem "lado" é regra em aberto.</summary>
    private static bool LimitsFit(string family, ParameterRow row, out string why)
    {
        // The out parameter "why" is set on every branch, so the report message always describes
        // the expected shape. Unit strings are compared exactly.
        switch (family)
        {
            case "taxa-ocupacao":
            case "coeficiente-aproveitamento":
                why = "define máximo (e opcionalmente mínimo) como razão.";
                return (row.Max is not null || row.Min is not null) && row.Unit == "razao";
            case "taxa-permeabilidade":
                why = "define mínimo como razão.";
                return row.Min is not null && row.Unit == "razao";
            case "recuos":
                why = "define recuo mínimo em metros e a condição \"lado\".";
                // A setback row must carry the "lado" condition key, whatever its value.
                return row.Min is not null && row.Unit == "m" && row.When.ContainsKey("lado");
            case "gabarito":
                why = "define altura máxima em metros.";
                return row.Max is not null && row.Unit == "m";
            case "consistencia-areas":
                why = "define a tolerância relativa de divergência.";
                // A zero or negative tolerance fails.
                return row.RelativeTolerance is not null && row.RelativeTolerance > 0;
            default:
                // An unknown family always fails here, in addition to the family check above.
                why = "família desconhecida.";
                return false;
        }
    }

    /// <summary>Pacote sintético com uma regra aprovada, para testar a regra fora do pacote publicado.</summary>
    public static RulePack PackFor(RuleVersionSpec spec, IReadOnlyDictionary<string, ProvisionRef> provisions)
    {
        // The spec is deep-copied through JSON so that forcing the status to Aprovada leaves the
        // caller's spec unchanged.
        var copy = JsonSerializer.Deserialize<RuleVersionSpec>(JsonSerializer.Serialize(spec, NormativeJson.Compact), NormativeJson.Compact)!;
        copy.Status = CurationStatus.Aprovada;
        // Every supplied provision goes into the pack, not only the ones the rule cites.
        return new RulePack { Code = "teste-curadoria", Version = 0, Published = false, Synthetic = true,
            Rules = [copy], Provisions = [.. provisions.Values] };
    }

    /// <summary>
    /// Uses the same JSON round trip as PackFor, producing a copy that is independent of the
    /// original context.
    /// </summary>
    private static SiteContext Clone(SiteContext c) => JsonSerializer.Deserialize<SiteContext>(JsonSerializer.Serialize(c, NormativeJson.Compact), NormativeJson.Compact)!;
}
