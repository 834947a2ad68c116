/*
 * Runs the chosen rules of a rule pack against a declared property snapshot and its site context,
 * and returns an AnalysisResult with one finding per rule plus notices, alerts, transitions,
 * diagnostics and a correction plan. Each rule goes through a fixed series of gates in Evaluate:
 * known family, curation and publication, jurisdiction, professional confirmation, zone, special
 * regimes, protocol transition and exceptions. A rule that passes them gets a parameter row from
 * SelectRow, has its normative basis checked by CheckBasis, and has its value compared by
 * CompareValue. Stop records an early outcome, and an exception from any single rule becomes a
 * technical-error finding.
 */
using BradaRa.Normativo.Motor;

namespace BradaRa.Normativo;

/// <summary>
/// Motor determinístico: dados (imóvel declarado) + regras normativas (pacote aprovado) +
/// referência de interpretação (contexto) + ambiente (data, alertas) => resultado.
/// Sem qualquer IA: nenhum parecer emitido é "improvisado".
/// </summary>
public static class NormativeEngine
{
    /// <summary>
    /// Engine version, interpolated into the message for a calculation family the engine does not
    /// know.
    /// </summary>
    public const string Version = "1.1.0";

    /// <summary>
    /// A null ruleIds evaluates every rule in the pack. The now argument only stamps ExecutedAt,
    /// and every date rule uses env.AnalysisDate instead.
    /// </summary>
    public static AnalysisResult Run(RulePack pack, ModelSnapshot snapshot, SiteContext context,
        AnalysisEnvironment env, IEnumerable<string> ruleIds, DateTimeOffset now)
    {
        // Ordinal comparison makes rule ids case-sensitive, and duplicate ids collapse. An empty
        // but non-null list selects nothing, so no finding and no missing-rule notice are
        // produced.
        var selected = ruleIds?.ToHashSet(StringComparer.Ordinal);
        // Findings follow the order of pack.Rules, not the order of ruleIds.
        var rules = pack.Rules.Where(r => selected == null || selected.Contains(r.RuleId)).ToList();

        // A snapshot that already carries a ContentHash is trusted as is. The hash is recomputed
        // only when that field is null or empty.
        var result = new AnalysisResult
        {
            PackCode = pack.Code,
            PackVersion = pack.Version,
            PackHash = pack.ContentHash,
            PackPublished = pack.Published,
            Synthetic = pack.Synthetic,
            SnapshotHash = string.IsNullOrEmpty(snapshot.ContentHash) ? snapshot.ComputeHash() : snapshot.ContentHash,
            ContextHash = context.ComputeHash(),
            ExecutedAt = now,
            ReferenceDate = env.AnalysisDate.Date,
            SelectedRules = rules.Select(r => r.RuleId).ToList()
        };

        result.Alerts = env.ActiveAlerts.ToList();
        // This ordering is for the output only. Evaluate orders the transitions again on its own.
        result.Transitions = pack.Transitions.OrderBy(t => t.ChangeDate).ToList();

        // Regras selecionadas que não existem no pacote não são descartadas em silêncio:
        // registra a omissão e explica, na própria saída, o que não foi avaliado.
        if (selected != null)
        {
            // Lists every requested id that matched no rule, so each one shows up as a notice and
            // is never dropped silently.
            foreach (var id in selected.Where(id => rules.All(r => r.RuleId != id)))
                result.Notices.Add($"Regra {id} não existe no pacote {pack.Code} v{pack.Version}.");
        }
        if (pack.Synthetic)
            result.Notices.Add("PACOTE SINTÉTICO DE TESTE: os resultados são simulações e não representam análise normativa real.");
        // Raised only when env.Production is set. Outside production an unpublished pack gives no
        // notice.
        if (env.Production && !pack.Published)
            result.Notices.Add("O pacote de regras não está publicado: nenhuma conclusão de produção é emitida.");
        if (env.ActiveAlerts.Count > 0)
            result.Notices.Add($"{env.ActiveAlerts.Count} alerta(s) jurídico(s) ativo(s) na base normativa.");

        // A single EvalInputs instance is shared by every rule in the loop.
        var inputs = new EvalInputs(snapshot, context);
        foreach (var rule in rules)
        {
            Finding finding;
            try
            {
                finding = Evaluate(pack, rule, inputs, env);
            }
            catch (Exception ex)
            {
                // Falha de uma regra não derruba a análise (AC4).
                finding = Base(rule);
                // The finding is rebuilt from Base, so any measurements the failed evaluation had
                // attached are discarded. Only the exception type and message are kept.
                finding.Outcome = Outcome.ErroTecnico;
                finding.DataQuality = DataQuality.Insuficiente;
                finding.Summary = "Erro técnico ao avaliar a regra: nenhum resultado foi concluído.";
                finding.Justification.Add(ex.GetType().Name + ": " + ex.Message);
            }
            result.Findings.Add(finding);
        }

        // Cálculos auxiliares e plano de correção.
        result.Diagnostics = NormativeDiagnostics.Run(snapshot, context,
            rules.Select(r => r.Family).Distinct());
        // Diagnostics are computed from the snapshot, the context and the distinct families of the
        // selected rules, not from the findings. The correction plan is then built from those
        // diagnostics.
        result.Corrections = CorrectionPlanner.Plan(snapshot, result.Diagnostics);
        return result;
    }

    /// <summary>
    /// The title falls back from the rule's own title to its family title, and then to the RuleId
    /// when the family is unknown.
    /// </summary>
    private static Finding Base(RuleVersionSpec rule) => new()
    {
        RuleId = rule.RuleId,
        RuleVersion = rule.Version,
        Family = rule.Family,
        Title = string.IsNullOrWhiteSpace(rule.Title) ? (RuleFamilies.Find(rule.Family)?.Title ?? rule.RuleId) : rule.Title,
        Severity = rule.Severity,
        ExceptionsNotEvaluated = rule.ExceptionsNotEvaluated.ToList(),
        MeasurementCriteria = rule.MeasurementCriteria,
        SuggestedAlternative = rule.SuggestedAlternative
    };

    /// <summary>
    /// The gates run in a fixed order and the first one that fails ends the evaluation. Reordering
    /// them changes which reason a finding reports.
    /// </summary>
    private static Finding Evaluate(RulePack pack, RuleVersionSpec rule, EvalInputs inputs, AnalysisEnvironment env)
    {
        var f = Base(rule);
        var c = inputs.Context;

        // An unknown family is a technical error, not a coverage gap.
        if (RuleFamilies.Find(rule.Family) is null)
            return Stop(f, Outcome.ErroTecnico, $"Família de cálculo \"{rule.Family}\" não implementada nesta versão do motor ({Version}).");

        // Regra fora de curadoria aprovada ou pacote não publicado: o motor calcula e
        // NOTIFICA, mas não emite conclusão (AC11).
        bool computeOnly = !env.Production || (pack.Published && !pack.Synthetic);
        // The flag is true outside production, and in production only for a published,
        // non-synthetic pack. If the flag is false, or the rule is not Aprovada, the finding
        // becomes ForaDaCobertura with its measurements attached for information only.
        if (!computeOnly || rule.Status != CurationStatus.Aprovada)
        {
            // Compute runs even though no conclusion is emitted. Any exception it throws still
            // ends up as ErroTecnico through the catch in Run.
            AttachMeasurements(f, inputs.Compute(rule.Family, null));
            return Stop(f, Outcome.ForaDaCobertura, !computeOnly
                ? "O pacote de regras não está publicado para produção."
                : "Regra em preparação (" + Describe(rule.Status) + "): cálculo disponível, limites e revisão ainda não validados. Os valores medidos são apenas informativos.");
        }
        // Exact ordinal match, so jurisdiction codes that differ only in case count as different.
        if (!string.Equals(c.Jurisdiction, pack.Jurisdiction, StringComparison.Ordinal))
            return Stop(f, Outcome.ForaDaCobertura, "O imóvel não está na jurisdição do pacote (São Paulo — Capital).");
        // data: true marks the finding's DataQuality as Insuficiente.
        if (!c.ConfirmedByProfessional)
            return Stop(f, Outcome.Inconclusivo, "Os dados do imóvel e o enquadramento ainda não foram confirmados pelo profissional.", data: true);
        // ZoneCatalog.Problem returns a message that blocks the rule, or null when the zone can be
        // used.
        var zoneProblem = ZoneCatalog.Problem(c.Zone);
        if (zoneProblem != null)
            return Stop(f, Outcome.Inconclusivo, zoneProblem, data: true);
        if (!c.SpecialRegimesChecked)
            return Stop(f, Outcome.Inconclusivo, "Regimes especiais e restrições incidentes não foram verificados pelo profissional.", data: true);
        // Special regimes are matched case-insensitively. A single regime missing from the rule's
        // handled list blocks the whole rule.
        var unhandled = c.SpecialRegimes.Where(s => !rule.HandledSpecialRegimes.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
        if (unhandled.Count > 0)
            return Stop(f, Outcome.Inconclusivo, "Regime especial incidente não tratado por esta regra: " + string.Join(", ", unhandled) + ". Encaminhe à análise do profissional.");

        // Regime de transição (AC6): o protocolo anterior à mudança escolhe o regime anterior.
        DateTime refDate = env.AnalysisDate.Date;
        // Stays null unless a transition applies. A null regime later means "current rules" both
        // in SelectRow and in CheckBasis.
        string? regime = null;
        if (c.ProtocolDate is { } protocol)
        {
            // A protocol dated after the analysis date cannot be placed in any regime.
            if (protocol.Date > env.AnalysisDate.Date)
                return Stop(f, Outcome.Inconclusivo, "A data de protocolo informada é posterior à data da análise.", data: true);
            // Picks the earliest change that took effect after the protocol and no later than the
            // analysis date. A change dated on the same day as the protocol does not qualify,
            // because the comparison is strict.
            var t = pack.Transitions
                .Where(t => protocol.Date < t.ChangeDate.Date && t.ChangeDate.Date <= env.AnalysisDate.Date)
                .OrderBy(t => t.ChangeDate).FirstOrDefault();
            if (t != null)
            {
                regime = t.RegimeBefore;
                // Moving the reference date to the protocol makes SelectRow choose the parameter
                // rows that were in force when the case was filed.
                refDate = protocol.Date;
                f.Justification.Add($"Regime de transição aplicado ({t.Description}): protocolo em {protocol:dd/MM/yyyy}, anterior a {t.ChangeDate:dd/MM/yyyy}.");
                AddBasis(f, pack, t.ProvisionIds);
            }
            else if (rule.Parameters.Any(p => p.EffectiveFrom is { } d && d.Date > protocol.Date))
            {
                // Without a transition, the rule is blocked if any parameter row starts after the
                // protocol, because the older norm cannot be chosen with a basis.
                return Stop(f, Outcome.Inconclusivo, $"O protocolo ({protocol:dd/MM/yyyy}) é anterior à vigência dos parâmetros cadastrados e não há regra de transição cadastrada com fundamento. A norma aplicável não pode ser escolhida sem fundamento.");
            }
        }
        // Set before CheckBasis, because CheckBasis skips the expiry check when a transition
        // regime is present.
        f.Regime = regime;

        // Computed once with no row. It feeds the condition variables and is also reused as the
        // result when the chosen row has no LotAreaBasis.
        var calc = inputs.Compute(rule.Family, null);
        // NaoInformado becomes null, so conditions on intervention see missing data. The lot area
        // prefers the measured value over the declared one. Height comes from this rule's own
        // calculation for gabarito and from SafeHeight for every other family.
        var vars = new ConditionVars()
            .Set("zona", c.Zone)
            .Set("uso", c.UseClassification)
            .Set("intervencao", c.Intervention == Intervention.NaoInformado ? null : c.Intervention.ToString())
            .Set("regime", regime)
            .Set("areaTerrenoM2", calc.Measurements.FirstOrDefault(m => m.Name == "Área do terreno medida")?.Value
                ?? c.DeclaredLotAreaM2.Value)
            .Set("alturaM", rule.Family == "gabarito" ? calc.Value : SafeHeight(inputs));

        // Exceções de cada regra: a primeira aplicável prevalece sobre os
        // parâmetros-base (decisão: exceção prevalece sobre a regra geral de forma
        // determinística).
        foreach (var ex in rule.Exceptions)
        {
            // MatchAll gives Unknown when a condition needs a variable that has no value, and
            // lists those names in missingEx.
            var tri = vars.MatchAll(ex.When, out var missingEx);
            // Unknown stops at once, so later exceptions are never checked. Exception order in the
            // rule matters.
            if (tri == Tri.Unknown)
                return Stop(f, Outcome.Inconclusivo, $"Não foi possível verificar a exceção \"{ex.Description}\": faltam dados ({string.Join(", ", missingEx)}).", data: true);
            if (tri == Tri.True)
            {
                AddBasis(f, pack, ex.ProvisionIds);
                f.ExceptionsConsidered.Add(ex.Description + " — aplicável");
                // Only the Isenta effect yields NaoAplicavel. Any other effect of an applicable
                // exception leaves the finding Inconclusivo.
                return Stop(f, ex.Effect == ExceptionEffect.Isenta ? Outcome.NaoAplicavel : Outcome.Inconclusivo,
                    "Exceção aplicável: " + ex.Description + ".");
            }
            // Exceptions that do not apply are still recorded, so the finding shows every
            // exception that was checked.
            f.ExceptionsConsidered.Add(ex.Description + " — não aplicável a este caso");
        }

        // Recuos mínimos: cada medição do terreno (recuo por lado) é comparada ao
        // mínimo exigido para o mesmo tipo de divisa; a conclusão agregada é a
        // mais conservadora, e o divergente aponta os lados abaixo.
        if (rule.Family == "recuos")
            return EvaluateSetbacks(pack, rule, f, inputs, env, vars, refDate, regime, calc);

        var (row, reason, failure) = SelectRow(rule, vars, refDate, regime);
        // Only an Inconclusivo failure marks the data as insufficient. WithMeasurements then
        // attaches the calculation without raising that quality back.
        if (row is null)
            return WithMeasurements(Stop(f, failure, reason!, data: failure == Outcome.Inconclusivo), calc);

        var basisProblem = CheckBasis(pack, rule, row.ProvisionIds, env, f);
        if (basisProblem != null)
            return WithMeasurements(Stop(f, Outcome.Inconclusivo, basisProblem), calc);

        // Rows with a LotAreaBasis need a recalculation tied to that row. Otherwise the row-less
        // calculation is reused.
        var result = row.LotAreaBasis.Length > 0 ? inputs.Compute(rule.Family, row) : calc;
        AttachMeasurements(f, result);
        f.ParameterRowId = row.Id;
        f.ConditionsConsidered.Add(ConditionVars.Describe(row.When));

        // Calculation problems or a null value block the comparison, and the problems become
        // pending items.
        if (result.Problems.Count > 0 || result.Value is null)
            return Stop(f, Outcome.Inconclusivo, "Dados insuficientes ou inconsistentes para concluir.", data: true, pending: result.Problems);

        // Consistência entre áreas: tolerância relativa na linha de parâmetros.
        double? tolerance = rule.Family == "consistencia-areas" ? row.RelativeTolerance : null;
        // The consistency family compares against a relative tolerance, so a row without one
        // cannot decide.
        if (rule.Family == "consistencia-areas" && tolerance is null)
            return Stop(f, Outcome.Inconclusivo, "A linha de parâmetros não define a tolerância de divergência.");

        // For consistency, the tolerance becomes the only maximum and no minimum is used. For
        // example, tolerance 0.05, value 0.03 and precision 0.001 give Conforme. Every other
        // family uses the row's Max and Min.
        return Compare(f, rule, result.Value.Value, max: tolerance ?? row.Max, min: tolerance is null ? row.Min : null, result.Unit, row);
    }

    private static Finding EvaluateSetbacks(RulePack pack, RuleVersionSpec rule, Finding f, EvalInputs inputs,
        AnalysisEnvironment env, ConditionVars vars, DateTime refDate, string? regime, CalcResult calc)
    {
        AttachMeasurements(f, calc);
        // Without any classified side there is nothing to compare.
        if (calc.Problems.Count > 0 || calc.Sides.Count == 0)
            return Stop(f, Outcome.Inconclusivo, "Dados insuficientes ou inconsistentes para concluir.", data: true, pending: calc.Problems);

        var outcomes = new List<Outcome>();
        foreach (var (sideLabel, distance, elements) in calc.Sides)
        {
            // The side label is added as the "lado" variable, so each side can pick a different
            // row.
            var (row, reason, failure) = SelectRow(rule, vars.With("lado", sideLabel), refDate, regime);
            // A side that gets no row records SelectRow's failure outcome and moves on to the next
            // side.
            if (row is null) { outcomes.Add(failure); f.Pending.Add($"{sideLabel}: {reason}"); continue; }
            var basisProblem = CheckBasis(pack, rule, row.ProvisionIds, env, f);
            if (basisProblem != null) { outcomes.Add(Outcome.Inconclusivo); f.Pending.Add($"{sideLabel}: {basisProblem}"); continue; }
            f.ConditionsConsidered.Add($"{sideLabel}: " + ConditionVars.Describe(row.When));
            // Setbacks are checked only against a minimum, so a row without Min cannot decide its
            // side.
            if (row.Min is null) { outcomes.Add(Outcome.Inconclusivo); f.Pending.Add($"{sideLabel}: a linha {row.Id} não define recuo mínimo."); continue; }
            var sideOutcome = CompareValue(distance, null, row.Min, rule.Precision);
            outcomes.Add(sideOutcome);
            f.Justification.Add($"Recuo {sideLabel}: {EvalInputs.F(distance, 3)} m; mínimo {EvalInputs.F(row.Min.Value, 3)} m (linha {row.Id}) → {Describe(sideOutcome)}.");
            // Elements of divergent sides are added without duplicates.
            if (sideOutcome == Outcome.Divergente) f.ElementIds.AddRange(elements.Where(i => !f.ElementIds.Contains(i)));
            // Keeps the smallest distance compared so far, with the minimum and row of that same
            // side, as the finding's headline values.
            if (f.ObservedValue is null || distance < f.ObservedValue) { f.ObservedValue = distance; f.RequiredValue = row.Min; f.ParameterRowId = row.Id; }
        }

        f.Comparison = ">=";
        f.Unit = "m";
        // The most conservative outcome wins. Any Divergente side makes the whole rule Divergente.
        // Conforme needs every side to be Conforme. For example, [Conforme, ForaDaCobertura] gives
        // ForaDaCobertura, while [Inconclusivo, ForaDaCobertura] gives Inconclusivo. The list is
        // never empty, because sides were checked above.
        f.Outcome = outcomes.Contains(Outcome.Divergente) ? Outcome.Divergente
            : outcomes.All(o => o == Outcome.Conforme) ? Outcome.Conforme
            : outcomes.Contains(Outcome.Inconclusivo) || outcomes.Contains(Outcome.ErroTecnico) ? Outcome.Inconclusivo
            : outcomes.Contains(Outcome.ForaDaCobertura) ? Outcome.ForaDaCobertura : Outcome.Inconclusivo;
        // A divergence can be reported while other sides are still open, so those sides are
        // flagged.
        if (f.Outcome == Outcome.Divergente && outcomes.Any(o => o != Outcome.Divergente && o != Outcome.Conforme))
            f.Pending.Add("Outros lados ficaram sem conclusão (veja as pendências).");
        // Calculation problems were ruled out above, so only warnings can lower the quality here.
        f.DataQuality = calc.Warnings.Count > 0 ? DataQuality.Aproximado : DataQuality.Estimado;
        f.Summary = f.Outcome switch
        {
            Outcome.Conforme => "Recuos conformes no escopo verificado (lados classificados no projeto).",
            Outcome.Divergente => "Recuo abaixo do mínimo em pelo menos um lado.",
            _ => "Recuos sem conclusão: veja as pendências."
        };
        return f;
    }

    /// <summary>
    /// Any exception is swallowed and yields null, so a failed height calculation leaves the height
    /// variable without a value instead of failing the rule.
    /// </summary>
    private static double? SafeHeight(EvalInputs inputs)
    {
        try { return inputs.Compute("gabarito", null).Value; } catch { return null; }
    }

    /// <summary>Diagnóstico das linhas candidatas: coberto, fora, conflito, dados faltando (AC3, AC7).</summary>
    internal static (ParameterRow? Row, string? Reason, Outcome Failure) SelectRow(RuleVersionSpec rule, ConditionVars vars, DateTime refDate, string? regime)
    {
        // A row is in force when EffectiveFrom <= refDate < EffectiveUntil. Rows with an empty
        // regime match any regime. When no transition regime is set, rows tagged with a regime are
        // kept as well.
        var rows = rule.Parameters
            .Where(p => (p.EffectiveFrom is null || p.EffectiveFrom.Value.Date <= refDate)
                     && (p.EffectiveUntil is null || refDate < p.EffectiveUntil.Value.Date))
            .Where(p => regime is null || p.Regime.Length == 0 || string.Equals(p.Regime, regime, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // No row in force on the date means the rule has no coverage, which is a different case
        // from missing data.
        if (rows.Count == 0)
            return (null, $"Nenhum parâmetro vigente em {refDate:dd/MM/yyyy} cadastrado para esta regra.", Outcome.ForaDaCobertura);

        var applicable = new List<ParameterRow>();
        var missing = new HashSet<string>();
        foreach (var row in rows)
        {
            // Rows whose conditions are false are skipped. Unknown rows add the names of their
            // missing variables.
            var tri = vars.MatchAll(row.When, out var miss);
            if (tri == Tri.True) applicable.Add(row);
            else if (tri == Tri.Unknown) foreach (var m in miss) missing.Add(m);
        }
        // Missing data blocks the choice even if some other row already applies. The names are
        // sorted to keep the message stable.
        if (missing.Count > 0)
            return (null, "Enquadramento indefinido: faltam dados para escolher os parâmetros (" + string.Join(", ", missing.OrderBy(k => k)) + ").", Outcome.Inconclusivo);
        if (applicable.Count == 0)
            return (null, "O enquadramento informado não está coberto pelos parâmetros cadastrados no pacote.", Outcome.ForaDaCobertura);

        // The most specific matching rows win. Ties among them are a conflict only when their
        // limits differ.
        int best = applicable.Max(m => ConditionVars.Specificity(m.When));
        var narrowest = applicable.Where(m => ConditionVars.Specificity(m.When) == best).ToList();
        if (narrowest.Select(m => (m.Max, m.Min, m.RelativeTolerance, m.LotAreaBasis)).Distinct().Count() > 1)
            return (null, "Conflito de parâmetros: as linhas " + string.Join(", ", narrowest.Select(t => t.Id)) + " se aplicam com limites diferentes. Encaminhado à revisão da curadoria.", Outcome.Inconclusivo);
        // Ties with equal limits resolve to the first row in rule order. Callers read the failure
        // outcome only when the row is null.
        return (narrowest[0], null, Outcome.Conforme);
    }

    private static string? CheckBasis(RulePack pack, RuleVersionSpec rule, IEnumerable<string> rowProvisions, AnalysisEnvironment env, Finding f)
    {
        // The row must bring its own provisions, even when the rule already has some.
        var ids = rule.ProvisionIds.Concat(rowProvisions).Distinct().ToList();
        if (!rowProvisions.Any())
            return "A linha de parâmetros não tem fundamento normativo vinculado.";

        // Every provision id, from the rule and from the row, must exist in the pack.
        var missing = ids.Where(id => pack.FindProvision(id) is null).ToList();
        if (missing.Count > 0)
            return "Fundamento ausente do pacote: " + string.Join(", ", missing) + ".";

        // The basis is attached before the alert and change checks, so a suspended finding still
        // lists its sources.
        AddBasis(f, pack, ids);
        var sources = ids.Select(pack.FindProvision).ToList();
        var sourceDocs = sources.Select(s => s!.DocumentCode).ToHashSet(StringComparer.Ordinal);

        foreach (var a in env.ActiveAlerts)
        {
            // An alert that names provisions matches by provision id. Otherwise it matches by
            // document. The first matching alert suspends the conclusion.
            bool affects = a.ProvisionIds.Count > 0 ? a.ProvisionIds.Intersect(ids).Any() : sourceDocs.Contains(a.DocumentCode);
            if (affects)
                return $"Alerta ativo ({a.Kind}) sobre {(a.ProvisionPath.Length > 0 ? a.ProvisionPath + " de " : string.Empty)}{a.DocumentCode}: {a.Description}";
        }
        // Documents with collected changes that have not been validated also suspend the
        // conclusion.
        var changed = sourceDocs.Where(d => env.DocumentsWithUnvalidatedChanges.Contains(d)).ToList();
        if (changed.Count > 0)
            return "Mudança coletada e ainda não validada em " + string.Join(", ", changed) + ": conclusões dependentes ficam suspensas até a revisão.";

        // A provision counts as no longer in force from its EffectiveUntil day onward. This check
        // is skipped when a transition regime applies.
        foreach (var s in sources)
            if (s!.EffectiveUntil is { } until && until.Date <= env.AnalysisDate.Date && f.Regime is null)
                return $"Dispositivo {s.Path} de {s.DocumentCode} sem vigência em {env.AnalysisDate:dd/MM/yyyy}.";

        return null;
    }

    /// <summary>
    /// Ids the pack does not know are ignored, and a provision already in the basis is not added
    /// twice.
    /// </summary>
    private static void AddBasis(Finding f, RulePack pack, IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            var p = pack.FindProvision(id);
            if (p != null && f.Basis.All(b => b.Id != id)) f.Basis.Add(p);
        }
    }

    /// <summary>
    /// When both limits exist, RequiredValue and Comparison show only the maximum, while the
    /// justification lists both.
    /// </summary>
    private static Finding Compare(Finding f, RuleVersionSpec rule, double value, double? max, double? min, string unit, ParameterRow row)
    {
        if (max is null && min is null)
            return Stop(f, Outcome.Inconclusivo, $"A linha {row.Id} não define limite.");
        f.ObservedValue = value;
        f.RequiredValue = max ?? min;
        f.Comparison = max != null ? "<=" : ">=";
        f.Unit = unit;
        var outcome = CompareValue(value, max, min, rule.Precision);
        // CompareValue returns Inconclusivo only for values inside the precision band around a
        // limit.
        if (outcome == Outcome.Inconclusivo)
            f.Pending.Add($"Valor ({EvalInputs.F(value, 4)}) dentro da precisão de medição ({rule.Precision}) do limite: confirme a medição pelo critério legal antes de concluir.");
        f.Outcome = outcome;
        var limits = (max != null ? $"máximo {EvalInputs.F(max.Value, 4)}" : string.Empty)
                   + (max != null && min != null ? " e " : string.Empty)
                   + (min != null ? $"mínimo {EvalInputs.F(min.Value, 4)}" : string.Empty);
        f.Justification.Add($"Valor calculado {EvalInputs.F(value, 4)}; {limits} (linha {row.Id}) → {Describe(outcome)}.");
        f.Summary = outcome switch
        {
            Outcome.Conforme => $"{f.Title}: {EvalInputs.F(value, 4)} — conforme no escopo verificado ({limits}).",
            Outcome.Divergente => $"{f.Title}: {EvalInputs.F(value, 4)} — divergente ({limits}).",
            _ => $"{f.Title}: {EvalInputs.F(value, 4)} — no limite da precisão; inconclusivo."
        };
        return f;
    }

    /// <summary>
    /// Comparação numérica sempre com a precisão de medição (AC10): dentro da margem,
    /// o valor é "no limite da medição" — inconclusivo, nunca conforme (nunca
    /// arredondar a favor do empreendimento).
    /// </summary>
    internal static Outcome CompareValue(double value, double? max, double? min, double precision)
    {
        // The sign of the precision is ignored. With max 2.0 and precision 0.05, a value of 2.06
        // is Divergente, 2.05 and 2.03 are Inconclusivo, and 1.9 is Conforme.
        precision = Math.Abs(precision);
        bool nearBoundary = false;
        if (max is not null)
        {
            // Divergence on the maximum returns before the minimum is checked.
            if (value > max.Value + precision) return Outcome.Divergente;
            // With precision 0 a value equal to the limit is not near the boundary, so it is
            // Conforme.
            if (value > max.Value - precision) nearBoundary = true;
        }
        if (min is not null)
        {
            if (value < min.Value - precision) return Outcome.Divergente;
            if (value < min.Value + precision) nearBoundary = true;
        }
        return nearBoundary ? Outcome.Inconclusivo : Outcome.Conforme;
    }

    /// <summary>
    /// Warnings become pending items. DataQuality is overwritten on every call from this
    /// calculation's problems and warnings alone.
    /// </summary>
    private static void AttachMeasurements(Finding f, CalcResult calc)
    {
        foreach (var m in calc.Measurements) f.Measurements.Add(m);
        foreach (var s in calc.Steps) f.CalculationSteps.Add(s);
        foreach (var w in calc.Warnings) f.Pending.Add(w);
        foreach (var id in calc.ElementIds) if (!f.ElementIds.Contains(id)) f.ElementIds.Add(id);
        f.DataQuality = calc.Problems.Count > 0 ? DataQuality.Insuficiente
                      : calc.Warnings.Count > 0 ? DataQuality.Aproximado
                      : DataQuality.Estimado;
    }

    /// <summary>
    /// AttachMeasurements would overwrite the quality, so an Insuficiente marked earlier by Stop is
    /// put back.
    /// </summary>
    private static Finding WithMeasurements(Finding f, CalcResult calc)
    {
        var q = f.DataQuality;
        AttachMeasurements(f, calc);
        if (q == DataQuality.Insuficiente) f.DataQuality = q; // mantém dados insuficientes
        return f;
    }

    /// <summary>
    /// The summary is replaced while the justification is appended to. The data flag can only lower
    /// the quality to Insuficiente.
    /// </summary>
    private static Finding Stop(Finding f, Outcome outcome, string reason, bool data = false, IEnumerable<string>? pending = null)
    {
        f.Outcome = outcome;
        f.Justification.Add(reason);
        if (pending != null) f.Pending.AddRange(pending);
        if (data) f.DataQuality = DataQuality.Insuficiente;
        f.Summary = Describe(outcome) + ": " + reason;
        return f;
    }

    // ------------------------------------------------------------------
    // Rótulos canônicos, em um único lugar (AC12): nunca difusos.
    // ------------------------------------------------------------------
    public static string Describe(Outcome o) => o switch
    {
        Outcome.Conforme => "Conforme no escopo verificado",
        Outcome.Divergente => "Divergente",
        Outcome.NaoAplicavel => "Não aplicável",
        Outcome.Inconclusivo => "Inconclusivo",
        Outcome.ForaDaCobertura => "Fora da cobertura",
        _ => "Erro técnico"
    };

    /// <summary>
    /// Any status not listed, including undefined enum values, is labelled "retirada".
    /// </summary>
    public static string Describe(CurationStatus s) => s switch
    {
        CurationStatus.EmPreparacao => "em preparação",
        CurationStatus.EmRevisao => "em revisão",
        CurationStatus.Aprovada => "aprovada",
        CurationStatus.Rejeitada => "rejeitada",
        _ => "retirada"
    };
}
