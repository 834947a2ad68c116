/*
 * Turns the normative module's results into the FreeReport that every report export shares (CSV,
 * HTML and the plain text the assistant explains): the data diagnosis, one item per pending
 * issue, and an analysis, one item per finding with a table of the measurements. Levels follow
 * the severity or outcome, so blocking issues and divergences come out as problems.
 */
using BradaRa.Agent.FreeTools;
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>Relatórios do módulo normativo no formato comum das exportações.</summary>
public static class NormativeReports
{
    /// <summary>
    /// Caps the element ids listed per item: a finding or diagnostic with 25 element ids shows only
    /// the first ten as examples.
    /// </summary>
    private const int MaxExamples = 10;

    /// <summary>
    /// Added as the last note of every analysis report, after the result's notices and the pack and
    /// engine line; the diagnosis report does not carry it.
    /// </summary>
    private const string Disclaimer =
        "Conferência de parâmetros do projeto com base nas fontes cadastradas. Não representa aprovação " +
        "municipal, conformidade integral nem parecer técnico; a responsabilidade técnica permanece com o profissional.";

    /// <summary>Diagnóstico da leitura: uma linha por pendência de dados.</summary>
    public static FreeReport FromDiagnostics(IEnumerable<DiagnosticItem> items, FreeProject project, FreeHostKind host,
        DateTimeOffset now)
    {
        var report = New("Diagnóstico da análise normativa", project, host, now);
        foreach (var item in items)
        {
            // Blocking gaps become problems and warnings become attention; any other severity is
            // informational. Only blocking gaps get guidance, which sends the person back to the
            // host document or the mapping and then to a new diagnosis.
            report.Items.Add(new ReportItem
            {
                Code = item.Code,
                Level = item.Severity switch
                {
                    GapSeverity.Bloqueante => ItemLevel.Problem,
                    GapSeverity.Aviso => ItemLevel.Attention,
                    _ => ItemLevel.Info,
                },
                Title = item.Message,
                Detail = item.Families.Count > 0 ? "Verificações afetadas: " + string.Join(", ", item.Families.Select(FamilyTitle)) : string.Empty,
                Guidance = item.Severity == GapSeverity.Bloqueante
                    ? "Corrija no " + FreeTexts.Doc(host) + " ou no mapeamento e prepare o diagnóstico de novo."
                    : string.Empty,
                Examples = item.ElementIds.Take(MaxExamples).ToList(),
            });
        }
        // An empty diagnosis still yields one Ok item, so the export never shows a report with no
        // lines.
        if (report.Items.Count == 0)
            report.Items.Add(new ReportItem { Code = "ok", Level = ItemLevel.Ok, Title = "Nenhuma pendência de dados." });
        report.Notes.Add("Leitura feita pelo mapeamento salvo, neste computador; nada foi enviado.");
        report.Notes.Add("Nada foi alterado no " + FreeTexts.Content(host) + ".");
        return report;
    }

    /// <summary>Resultado de uma análise: uma linha por regra e a tabela das medições.</summary>
    public static FreeReport FromAnalysis(AnalysisResult result, FreeProject project, FreeHostKind host, DateTimeOffset now)
    {
        var report = New("Análise normativa", project, host, now);
        var measurements = new ReportTable
        {
            Title = "Medições",
            Columns = { "Regra", "Medida", "Valor", "Origem", "Método" },
        };
        foreach (var f in result.Findings)
        {
            // The detail starts from the summary and appends the observed value with its unit,
            // plus the requirement only when one exists, as in "Observado: {value} {unit};
            // exigência: {comparison} {value}." The later Trim drops the leading space when the
            // summary is empty.
            var detail = f.Summary;
            if (f.ObservedValue is { } observed)
            {
                detail += " Observado: " + FreeTexts.Number(observed) + " " + f.Unit
                          + (f.RequiredValue is { } required ? "; exigência: " + f.Comparison + " " + FreeTexts.Number(required) : string.Empty) + ".";
            }
            // Pending items are copied so the suggested alternative can be appended without
            // changing the finding. The alternative is added only for divergent findings that have
            // one, and all guidance is joined with spaces.
            var guidance = f.Pending.ToList();
            if (f.Outcome == Outcome.Divergente && f.SuggestedAlternative.Length > 0)
                guidance.Add("Alternativa sugerida (sujeita à validação): " + f.SuggestedAlternative);
            // Divergent findings become problems, and inconclusive or technical-error findings
            // need attention; conforming findings are Ok and any other outcome is informational.
            report.Items.Add(new ReportItem
            {
                Code = f.RuleId,
                Level = f.Outcome switch
                {
                    Outcome.Divergente => ItemLevel.Problem,
                    Outcome.Inconclusivo or Outcome.ErroTecnico => ItemLevel.Attention,
                    Outcome.Conforme => ItemLevel.Ok,
                    _ => ItemLevel.Info,
                },
                Title = f.Title + ": " + NormativeEngine.Describe(f.Outcome),
                Detail = detail.Trim(),
                Guidance = string.Join(" ", guidance),
                Examples = f.ElementIds.Take(MaxExamples).ToList(),
            });
            // Measurements from every finding go into one shared table, and each row is tagged
            // with the finding's title so rows from different rules stay distinguishable.
            foreach (var m in f.Measurements)
                measurements.Rows.Add(new List<string> { f.Title, m.Name, FreeTexts.Number(m.Value) + " " + m.Unit, m.Origin.ToString(), m.Method });
        }
        // The table is attached only when it has rows, so an analysis without measurements exports
        // no empty table.
        if (measurements.Rows.Count > 0) report.Tables.Add(measurements);

        report.Notes.AddRange(result.Notices);
        // The reference date is formatted as dd/MM/yyyy in the Brazilian culture, whatever the
        // computer's own culture is.
        report.Notes.Add($"Pacote {result.PackCode} v{result.PackVersion} ({(result.PackPublished ? "publicado" : "não publicado")}), " +
                         $"motor {result.EngineVersion}, data de referência {result.ReferenceDate.ToString("dd/MM/yyyy", FreeTexts.PtBr)}.");
        report.Notes.Add(Disclaimer);
        return report;
    }

    private static FreeReport New(string title, FreeProject project, FreeHostKind host, DateTimeOffset now) => new()
    {
        Kind = FreeToolIds.Normative,
        Title = title,
        Host = host,
        ProjectKey = project.Key,
        ProjectTitle = project.Title,
        CreatedAt = now,
    };

    /// <summary>
    /// A family code with no catalog entry falls back to the raw code rather than being dropped.
    /// </summary>
    private static string FamilyTitle(string family) => RuleFamilies.Find(family)?.Title ?? family;
}
