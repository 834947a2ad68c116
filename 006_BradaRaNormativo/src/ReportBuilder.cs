/*
 * Renders an analysis result and site context as one self-contained HTML page. Its embedded CSS
 * switches palette under the dark color-scheme media query. Html writes the sections in a fixed
 * order: identification and versions, confirmed site data, summary and notices, legal alerts and
 * transitions, findings grouped by outcome, diagnostics and fixed scope limits. Each finding is
 * written by AppendFinding, which uses List for optional bulleted blocks, while Row writes table
 * rows. Dynamic text passes through H for HTML encoding, and links are written only for absolute
 * http or https URLs.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace BradaRa.Normativo;

/// <summary>
/// Professional note tied to findings by RuleId. AppendFinding lists it with its kind,
/// justification, author and local time, and the finding's outcome is never changed by it.
/// </summary>
public sealed class FindingAnnotation
{
    public string Id { get; set; } = string.Empty;
    public string RuleId { get; set; } = string.Empty;
    public AnnotationKind Kind { get; set; }
    public string Justification { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public DateTimeOffset At { get; set; }
}

/// <summary>Relatório HTML único com CSS embutido e contraste em modo claro e escuro.</summary>
public static class ReportBuilder
{
    /// <summary>
    /// All dates and numbers are formatted with pt-BR conventions, so decimal output uses a comma.
    /// For example, 12.5 with "0.##" prints "12,5".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The .finding modifiers match the lowercased Outcome names written by AppendFinding
    /// ("ErroTecnico" becomes "errotecnico"). Outcomes without a modifier here keep the neutral
    /// line border, and renaming an Outcome member drops its color.
    /// </summary>
    private const string Css = """
        :root{--bg:#f5f8fa;--text:#101f3f;--muted:#536174;--line:#d6dde4;--accent:#087c80;--bad:#b3261e;--ok:#2e7d32;--warn:#b26a00}
        @media (prefers-color-scheme:dark){:root{--bg:#2b2b2a;--text:#ecebe7;--muted:#a3a19b;--line:#4a4946;--accent:#56b7b5;--bad:#ef8a80;--ok:#81c784;--warn:#f0b35a}}
        body{margin:0;background:var(--bg);color:var(--text);font:15px/1.5 "Segoe UI",system-ui,sans-serif}main{max-width:960px;margin:0 auto;padding:24px 16px}
        h1{font-size:24px}h2{font-size:18px;border-bottom:1px solid var(--line);padding-bottom:4px;margin-top:28px}h3{margin:0 0 4px}
        table{border-collapse:collapse;width:100%;font-size:13px}th,td{text-align:left;border-bottom:1px solid var(--line);padding:4px 6px;vertical-align:top}
        .lead,.meta,.note{color:var(--muted)}.alert{border:2px solid var(--bad);color:var(--bad);padding:8px;font-weight:700}
        .finding{border-left:4px solid var(--line);padding:6px 12px;margin:12px 0}.finding.divergente{border-color:var(--bad)}.finding.conforme{border-color:var(--ok)}
        .finding.inconclusivo,.finding.errotecnico{border-color:var(--warn)}blockquote{margin:4px 0 8px;padding-left:10px;border-left:2px solid var(--line);color:var(--muted);white-space:pre-wrap}
        a{color:var(--accent)}
        """;

    /// <summary>
    /// Builds the page in one StringBuilder pass. Annotations default to none and runId to "local",
    /// and variable text goes through H so data is written as text, not markup.
    /// </summary>
    public static string Html(AnalysisResult result, SiteContext context, string hostApp,
        IEnumerable<FindingAnnotation>? annotations = null, string? runId = null)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.Append("<title>Análise normativa — ").Append(H(context.ProjectName)).Append("</title><style>").Append(Css).Append("</style></head><body><main>");
        sb.Append("<h1>Análise normativa — ").Append(H("São Paulo — Capital")).Append("</h1>");
        // Synthetic results get a bordered alert right after the heading, ahead of every other
        // section.
        if (result.Synthetic)
        {
            sb.Append("<p class=\"alert\">PACOTE SINTÉTICO DE TESTE — resultados simulados, sem valor normativo.</p>");
        }
        sb.Append("<p class=\"lead\">Conferência de parâmetros do projeto com base nas fontes cadastradas. Não representa aprovação municipal, conformidade integral nem parecer técnico; a responsabilidade técnica permanece com o profissional.</p>");

        sb.Append("<h2>Identificação e versões</h2><table>");
        Row(sb, "Projeto", context.ProjectName);
        Row(sb, "Endereço", context.Address);
        Row(sb, "SQL", string.Join(", ", context.Sqls));
        Row(sb, "Programa de origem", hostApp);
        // ExecutedAt is converted to the host's local time zone before formatting, while
        // ReferenceDate is printed as stored, with no conversion.
        Row(sb, "Execução", (runId ?? "local") + " · " + result.ExecutedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Br));
        Row(sb, "Data de referência", result.ReferenceDate.ToString("dd/MM/yyyy", Br));
        // Pack, snapshot and context hashes are cut to 12 characters by Short, or shown as "—"
        // when empty.
        Row(sb, "Pacote de regras", $"{result.PackCode} v{result.PackVersion} ({(result.PackPublished ? "publicado" : "não publicado")}) · hash {Short(result.PackHash)}");
        Row(sb, "Motor", result.EngineVersion);
        Row(sb, "Revisão do projeto (snapshot)", Short(result.SnapshotHash));
        Row(sb, "Contexto do imóvel", Short(result.ContextHash));
        sb.Append("</table>");

        sb.Append("<h2>Dados confirmados do imóvel</h2><table>");
        Row(sb, "Zona", context.Zone + " — fonte: " + context.ZoneSource);
        Row(sb, "Uso / classificação", context.IntendedUse + " / " + context.UseClassification);
        Row(sb, "Intervenção", context.Intervention + (context.InterventionDetail.Length > 0 ? " — " + context.InterventionDetail : string.Empty));
        // The nullable area is unwrapped with a pattern. For example, 1234.5 prints "1234,5 m²"
        // followed by its source, and a null value prints "não informada".
        Row(sb, "Área do terreno declarada", context.DeclaredLotAreaM2.Value is { } a ? a.ToString("0.##", Br) + " m² — " + context.DeclaredLotAreaM2.Source : "não informada");
        Row(sb, "Protocolo", context.ProtocolDate is { } protocol ? protocol.ToString("dd/MM/yyyy", Br) : "não informado");
        // An empty regime list reads differently depending on whether the professional marked it
        // as checked. A non-empty list is printed joined, whatever that flag says.
        Row(sb, "Regimes especiais", context.SpecialRegimes.Count == 0
            ? (context.SpecialRegimesChecked ? "nenhum (verificado pelo profissional)" : "não verificado")
            : string.Join(", ", context.SpecialRegimes));
        Row(sb, "Restrições conhecidas", string.Join("; ", context.KnownRestrictions));
        Row(sb, "Confirmado por", context.ConfirmedByProfessional
            ? context.ResponsibleProfessional + " em " + context.ConfirmedAt?.ToLocalTime().ToString("dd/MM/yyyy", Br)
            : "não confirmado");
        sb.Append("</table>");

        sb.Append("<h2>Resumo</h2><p>").Append(H(result.Counts.ToString())).Append("</p>");
        foreach (var notice in result.Notices)
        {
            sb.Append("<p class=\"note\">").Append(H(notice)).Append("</p>");
        }

        // The whole legal section is skipped when there are neither alerts nor transitions.
        if (result.Alerts.Count > 0 || result.Transitions.Count > 0)
        {
            sb.Append("<h2>Alertas jurídicos e regras de transição</h2>");
            if (result.Alerts.Count > 0)
            {
                sb.Append("<p class=\"note\">Alertas aprovados pela curadoria e ativos na data da análise. As verificações que dependem do dispositivo afetado ficam inconclusivas; confirme a situação atual antes de protocolar.</p><ul>");
                foreach (var alert in result.Alerts)
                {
                    // The provision path is inserted only when non-empty. The source link is added
                    // only when IsWebUrl accepts the URL; otherwise the item has no link.
                    sb.Append("<li><b>").Append(H(alert.Kind)).Append("</b> — ").Append(H(alert.DocumentCode + (alert.ProvisionPath.Length > 0 ? ", " + alert.ProvisionPath : string.Empty) + ": " + alert.Description))
                        .Append(IsWebUrl(alert.SourceUrl) ? " — <a href=\"" + H(alert.SourceUrl) + "\">fonte oficial</a>" : string.Empty).Append("</li>");
                }
                sb.Append("</ul>");
            }
            if (result.Transitions.Count > 0)
            {
                sb.Append("<p><b>Regras de transição cadastradas</b></p><ul>");
                foreach (var transition in result.Transitions)
                {
                    sb.Append("<li>")
                        .Append(H($"{transition.RegimeBefore} → {transition.RegimeAfter} a partir de {transition.ChangeDate.ToString("dd/MM/yyyy", Br)}: {transition.Description} ({TransitionStatus(transition, context)})"))
                        .Append("</li>");
                }
                sb.Append("</ul>");
            }
        }

        // Annotations are materialised once so each finding can filter the same list by RuleId.
        var notes = (annotations ?? []).ToList();
        // This fixed order shows divergent, inconclusive and technical-error findings before
        // conforming ones. Groups with no findings get no heading, and a finding whose outcome is
        // absent from this array is not rendered at all.
        foreach (var group in new[] { Outcome.Divergente, Outcome.Inconclusivo, Outcome.ErroTecnico, Outcome.Conforme, Outcome.NaoAplicavel, Outcome.ForaDaCobertura })
        {
            var items = result.Findings.Where(f => f.Outcome == group).ToList();
            if (items.Count == 0)
            {
                continue;
            }
            sb.Append("<h2>").Append(H(NormativeEngine.Describe(group))).Append(" (").Append(items.Count).Append(")</h2>");
            foreach (var f in items)
            {
                // Matching is by RuleId only, so all findings of one rule show the same
                // annotations.
                AppendFinding(sb, f, notes.Where(n => n.RuleId == f.RuleId));
            }
        }

        if (result.Diagnostics.Count > 0)
        {
            sb.Append("<h2>Diagnóstico de dados</h2><ul>");
            foreach (var d in result.Diagnostics)
            {
                sb.Append("<li><b>").Append(H(d.Severity.ToString())).Append(":</b> ").Append(H(d.Message)).Append("</li>");
            }
            sb.Append("</ul>");
        }

        sb.Append("<h2>Limites desta análise</h2><ul>");
        sb.Append("<li>Só foram verificadas as regras listadas acima, nos termos dos parâmetros cadastrados no pacote indicado.</li>");
        sb.Append("<li>Resultados \"conforme\" valem apenas no escopo verificado e não indicam conformidade integral nem aprovação.</li>");
        sb.Append("<li>Consultas cadastrais e mapas não substituem a legislação; zoneamento e enquadramento foram informados pelo profissional.</li>");
        sb.Append("<li>Reanálises posteriores não alteram este relatório.</li></ul>");

        sb.Append("</main></body></html>");
        return sb.ToString();
    }

    private static void AppendFinding(StringBuilder sb, Finding f, IEnumerable<FindingAnnotation> notes)
    {
        sb.Append("<section class=\"finding ").Append(f.Outcome.ToString().ToLowerInvariant()).Append("\"><h3>").Append(H(f.Title)).Append("</h3>");
        sb.Append("<p class=\"meta\">").Append(H($"{f.RuleId} v{f.RuleVersion} · resultado: {NormativeEngine.Describe(f.Outcome)} · severidade: {f.Severity} · qualidade dos dados: {f.DataQuality}")).Append("</p>");
        sb.Append("<p>").Append(H(f.Summary)).Append("</p>");
        // The observed line appears only with an observed value, and the requirement part only
        // when a required value also exists. For example, observed 2.5, unit "m", comparison "<="
        // and required 3 render "Observado: 2,5 m · Exigência: <= 3".
        if (f.ObservedValue is { } observed)
        {
            sb.Append("<p><b>Observado:</b> ").Append(H(observed.ToString("0.####", Br))).Append(' ').Append(H(f.Unit))
                .Append(f.RequiredValue is { } required ? " · <b>Exigência:</b> " + H(f.Comparison) + " " + H(required.ToString("0.####", Br)) : string.Empty)
                .Append("</p>");
        }

        List(sb, "Justificativa", f.Justification);

        if (f.Measurements.Count > 0)
        {
            sb.Append("<p><b>Medições e procedência</b></p><table><tr><th>Medida</th><th>Valor</th><th>Origem</th><th>Método</th><th>Elementos</th></tr>");
            foreach (var m in f.Measurements)
            {
                // Each measurement lists at most its first 20 element IDs.
                sb.Append("<tr><td>").Append(H(m.Name)).Append("</td><td>").Append(H(m.Value.ToString("0.####", Br) + " " + m.Unit)).Append("</td><td>").Append(H(m.Origin.ToString()))
                    .Append("</td><td>").Append(H(m.Method)).Append("</td><td>").Append(H(string.Join(", ", m.ElementIds.Take(20)))).Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        List(sb, "Cálculo", f.CalculationSteps);
        if (f.MeasurementCriteria.Length > 0)
        {
            List(sb, "Critério de medição", [f.MeasurementCriteria]);
        }
        List(sb, "Condições consideradas", f.ConditionsConsidered);
        List(sb, "Exceções consideradas", f.ExceptionsConsidered);
        List(sb, "Exceções não avaliadas automaticamente", f.ExceptionsNotEvaluated);

        if (f.Basis.Count > 0)
        {
            sb.Append("<p><b>Fundamento</b></p><ul>");
            foreach (var m in f.Basis)
            {
                sb.Append("<li>").Append(H(m.DocumentTitle + " — " + m.Path)).Append(IsWebUrl(m.Url) ? $" — <a href=\"{H(m.Url)}\">{H(m.Url)}</a>" : string.Empty)
                    .Append("<blockquote>").Append(H(m.Text)).Append("</blockquote></li>");
            }
            sb.Append("</ul>");
        }

        List(sb, "Pendências", f.Pending);
        // A suggested alternative is shown only for divergent findings.
        if (f.SuggestedAlternative.Length > 0 && f.Outcome == Outcome.Divergente)
        {
            List(sb, "Alternativa sugerida (sujeita à validação)", [f.SuggestedAlternative]);
        }
        // All element IDs go into one comma-joined item. With none, the empty list makes List
        // write nothing.
        List(sb, "Localização (IDs no projeto)", f.ElementIds.Count == 0 ? [] : [string.Join(", ", f.ElementIds)]);
        List(sb, "Observações do profissional (não alteram o resultado)", notes.Select(n => $"{n.Kind} — {n.Justification} ({n.Author}, {n.At.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Br)})"));
        sb.Append("</section>");
    }

    /// <summary>
    /// Null and whitespace items are dropped first. If none remain, neither the title nor the list
    /// is written.
    /// </summary>
    private static void List(StringBuilder sb, string title, IEnumerable<string> items)
    {
        var clean = items.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
        if (clean.Count == 0)
        {
            return;
        }
        sb.Append("<p><b>").Append(H(title)).Append("</b></p><ul>");
        foreach (var item in clean)
        {
            sb.Append("<li>").Append(H(item)).Append("</li>");
        }
        sb.Append("</ul>");
    }

    /// <summary>
    /// Blank values render as "—", so the cell is never empty.
    /// </summary>
    private static void Row(StringBuilder sb, string label, string value)
        => sb.Append("<tr><th>").Append(H(label)).Append("</th><td>").Append(H(string.IsNullOrWhiteSpace(value) ? "—" : value)).Append("</td></tr>");

    /// <summary>
    /// Only calendar dates are compared. A protocol strictly before the change date gets the "may
    /// apply" wording, and one on or after it gets the "in principle does not apply" wording. A
    /// missing protocol date yields the text saying the current regime applies.
    /// </summary>
    private static string TransitionStatus(TransitionSpec spec, SiteContext context)
    {
        if (context.ProtocolDate is not { } protocol)
        {
            return "sem data de protocolo informada: vale o regime atual";
        }
        return protocol.Date < spec.ChangeDate.Date
            ? "pode se aplicar a este projeto (conferir com o responsável técnico): protocolo em " + protocol.ToString("dd/MM/yyyy", Br) + ", anterior à mudança"
            : "em princípio não se aplica a este protocolo (conferir com o responsável técnico)";
    }

    /// <summary>
    /// Keeps the first 12 characters; shorter hashes pass unchanged, and null or empty becomes "—".
    /// </summary>
    private static string Short(string hash) => string.IsNullOrEmpty(hash) ? "—" : hash.Length <= 12 ? hash : hash[..12];
    /// <summary>
    /// Null becomes empty before encoding, so H never returns null.
    /// </summary>
    private static string H(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Accepts only absolute URIs with an http or https scheme. Relative paths and other schemes
    /// such as mailto or javascript produce no link.
    /// </summary>
    private static bool IsWebUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
