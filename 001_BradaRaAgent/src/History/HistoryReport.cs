/*
 * Turns a flat list of history events into sessions, each holding requests that gather a user
 * message with the actions, approvals, replies, diff, undo and cost that follow it. Sessions does
 * this grouping in one time-ordered pass. Both renderers call it: ToHtml builds the page shown to
 * the user, and SummaryForAgent builds plain-text context for a new session. ChangesSummary turns
 * a diff event into one sentence for both. H encodes text for the page, and Shorten flattens and
 * cuts text for the summary.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace BradaRa.Agent.History;

/// <summary>
/// Monta o histórico legível a partir dos eventos: agrupado por sessão, por
/// pedido (usuário → ações → resposta). Usado tanto para a exibição completa
/// no HTML quanto para o resumo injetado no prompt em sessões novas.
/// </summary>
public static class HistoryReport
{
    /// <summary>
    /// Fixed culture for dates, so the output does not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Sessions keep the order in which their first event appears. Any event can create a session,
    /// not only a "session" event, and the session takes that event's time as Start. Requests are
    /// indexed by id across all sessions.
    /// </summary>
    public static List<HistorySession> Sessions(IEnumerable<HistoryEvent> events)
    {
        var sessions = new List<HistorySession>();
        var bySession = new Dictionary<string, HistorySession>();
        var byRequest = new Dictionary<string, HistoryRequest>();

        // Sorting first matters because a follow-up event can only attach to a request whose
        // "user" event was already seen. OrderBy is stable, so events with equal times keep their
        // input order.
        foreach (var e in events.OrderBy(e => e.Time))
        {
            if (!bySession.TryGetValue(e.Session, out var session))
            {
                session = new HistorySession { Id = e.Session, Start = e.Time };
                bySession[e.Session] = session;
                sessions.Add(session);
            }

            switch (e.Type)
            {
                case "session":
                    // A "session" event overrides the Start taken from whatever event created the
                    // session.
                    session.Start = e.Time;
                    session.DocumentTitle = e.DocumentTitle;
                    session.Model = e.Model;
                    break;
                case "user":
                    // A "user" event without RequestId gets a random id that no later event can
                    // match. A repeated id points the index at the newest request, while the older
                    // one stays in the session's list.
                    var request = new HistoryRequest
                    {
                        Id = e.RequestId ?? Guid.NewGuid().ToString("N"),
                        Time = e.Time,
                        Session = e.Session,
                        UserText = e.Text ?? string.Empty
                    };
                    if (e.Attachments != null) request.Attachments.AddRange(e.Attachments);
                    byRequest[request.Id] = request;
                    session.Requests.Add(request);
                    break;
                case "notice":
                    // Notices tied to a known request show as replies marked with a warning sign;
                    // all other notices stay on the session.
                    if (e.RequestId != null && byRequest.TryGetValue(e.RequestId, out var notice))
                        notice.AssistantTexts.Add("⚠ " + e.Text);
                    else
                        session.Notices.Add(e);
                    break;
                default:
                    // Any other event with no id or an unknown id is dropped, and continue moves
                    // on to the next event.
                    if (e.RequestId == null || !byRequest.TryGetValue(e.RequestId, out var req)) continue;
                    switch (e.Type)
                    {
                        case "assistant": req.AssistantTexts.Add(e.Text ?? string.Empty); break;
                        case "tool": req.Actions.Add(e); break;
                        case "approval": req.Approvals.Add(e); break;
                        // Only the last "changes" and "undo" events are kept, while cost events
                        // add up: 12 and 30 give 42, and a missing value counts as zero. Types not
                        // listed here are ignored.
                        case "changes": req.Changes = e; break;
                        case "undo": req.Undo = e; break;
                        case "cost": req.CostCents = (req.CostCents ?? 0) + (e.CostCents ?? 0); break;
                    }
                    break;
            }
        }

        return sessions;
    }

    /// <summary>Frase curta do diff: "criados: 2 teto, 1 janela; alterados: 1 parede; excluídos: 1".</summary>
    public static string ChangesSummary(HistoryEvent? changes)
    {
        if (changes == null) return "nenhuma alteração no modelo";

        var parts = new List<string>();
        // Each dictionary entry prints as count then key, so {teto: 2, janela: 1} gives "criados:
        // 2 teto, 1 janela". Deletions carry only a total.
        if (changes.Added is { Count: > 0 } added) parts.Add("criados: " + string.Join(", ", added.Select(kv => $"{kv.Value} {kv.Key}")));
        if (changes.Modified is { Count: > 0 } modified) parts.Add("alterados: " + string.Join(", ", modified.Select(kv => $"{kv.Value} {kv.Key}")));
        if (changes.Deleted is > 0) parts.Add($"excluídos: {changes.Deleted}");

        // A diff event with nothing in any group gets its own phrase, distinct from having no diff
        // event at all.
        return parts.Count == 0 ? "alterações sem elementos visíveis" : string.Join("; ", parts);
    }

    /// <summary>
    /// Resumo compacto das sessões do projeto para injetar no prompt em sessões
    /// novas. Traz a intenção dos pedidos, o que mudou e a conclusão — sem o
    /// passo a passo técnico. <paramref name="maxRequests"/> limita os pedidos
    /// mais recentes; <paramref name="maxChars"/> limita o corpo (corta o mais
    /// antigo).
    /// </summary>
    public static string? SummaryForAgent(IEnumerable<HistoryEvent> events, int maxRequests = 15, int maxChars = 6000, string app = "Revit")
    {
        // Requests are flattened in session order, then request order. Returning null when there
        // are none lets the caller skip the block. The header counts all requests, not only the
        // ones listed.
        var requests = Sessions(events).SelectMany(s => s.Requests).ToList();
        if (requests.Count == 0) return null;

        var builder = new StringBuilder();
        builder.AppendLine(
            $"Histórico deste projeto em sessões anteriores ({requests.Count} pedido(s) no total; os mais recentes abaixo). " +
            $"Use como contexto: o modelo pode ter mudado desde então, então confirme no {app} antes de agir sobre esses elementos.");

        // Keeps the newest maxRequests: with 40 requests and a limit of 15 it skips 25. Math.Max
        // keeps the skip at zero when there are fewer requests than the limit.
        foreach (var r in requests.Skip(Math.Max(0, requests.Count - maxRequests)))
        {
            var reply = r.AssistantTexts.LastOrDefault() ?? string.Empty;
            builder.Append("- ").Append(r.Time.ToString("dd/MM/yyyy HH:mm", PtBr))
                .Append(" | pedido: \"").Append(Shorten(r.UserText, 200)).Append('"');
            if (r.Attachments.Count > 0) builder.Append(" (anexos: ").Append(string.Join(", ", r.Attachments)).Append(')');
            builder.Append(" | ").Append(ChangesSummary(r.Changes));
            if (r.Undone) builder.Append(" | DESFEITO pelo usuário");
            if (reply.Length > 0) builder.Append(" | resposta: \"").Append(Shorten(reply, 300)).Append('"');
            builder.AppendLine();
        }

        var body = builder.ToString();
        // Trimming keeps the end, so the oldest text goes first. A 7000-character body with
        // maxChars 6000 loses its first 1000 characters, header included, and may start mid-line.
        return body.Length <= maxChars ? body : body[^maxChars..];
    }

    /// <summary>HTML completo do histórico do projeto, mostrado ao usuário.</summary>
    public static string ToHtml(string projectTitle, IEnumerable<HistoryEvent> events, string productName)
    {
        var sessions = Sessions(events);
        var b = new StringBuilder();
        b.Append("<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        b.Append($"<title>{H(productName)} - Histórico - {H(projectTitle)}</title><style>");
        b.Append("body{font-family:'Segoe UI',Arial,sans-serif;margin:24px auto;max-width:960px;padding:0 16px;color:#101f3f;background:#f5f8fa}");
        b.Append("h1{font-size:22px;margin:0 0 4px}h1 span{color:#536174;font-weight:400}.sub{color:#536174;margin-bottom:24px}");
        b.Append("h2{font-size:16px;margin:28px 0 8px;padding-bottom:4px;border-bottom:2px solid #087c80}");
        b.Append(".req{background:#fff;border:1px solid #d6dde4;border-radius:8px;padding:12px 14px;margin:10px 0}");
        b.Append(".when{color:#536174;font-size:12px}.user{font-weight:600;margin:4px 0 8px;white-space:pre-wrap}");
        b.Append(".answer{white-space:pre-wrap;margin:8px 0;color:#2b2f36}.actions{margin:6px 0;padding-left:18px;font-size:13px}");
        b.Append(".ok{color:#2e7d32}.err{color:#b3261e}.changes{background:#e3f2f2;border-radius:6px;padding:6px 10px;font-size:13px;margin-top:8px}");
        b.Append(".undone{color:#b3261e;font-weight:600}</style></head><body>");
        // The product name is split at spaces: the first word becomes the heading and the rest
        // goes in a lighter span, so "A B C" gives "A" and "B C".
        b.Append($"<h1>{H(productName.Split(' ')[0])} <span>{H(string.Join(" ", productName.Split(' ').Skip(1)))}</span></h1>");
        b.Append($"<div class=\"sub\">Histórico do projeto <b>{H(projectTitle)}</b> · gerado em {DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr)}</div>");

        if (sessions.Count == 0) b.Append("<p>Nenhum registro.</p>");

        // Sessions are listed newest first, while requests inside each session keep chronological
        // order.
        foreach (var session in sessions.OrderByDescending(s => s.Start))
        {
            b.Append($"<h2>Sessão de {session.Start.ToString("dd/MM/yyyy HH:mm", PtBr)}{(session.DocumentTitle != null ? " · " + H(session.DocumentTitle) : string.Empty)}</h2>");
            if (session.Requests.Count == 0) b.Append("<p class=\"when\">Sem pedidos nesta sessão.</p>");

            foreach (var r in session.Requests)
            {
                b.Append("<div class=\"req\">");
                b.Append($"<div class=\"when\">{r.Time.ToString("dd/MM/yyyy HH:mm:ss", PtBr)}</div>");
                b.Append($"<div class=\"user\">{H(r.UserText)}</div>");
                // Cost appears only when at least one cost event was recorded.
                if (r.CostCents is { } cost) b.Append($"<div class=\"when\">Custo: {H(Account.Money.Format(cost))}</div>");
                if (r.Attachments.Count > 0) b.Append($"<div class=\"when\">Anexos: {H(string.Join(", ", r.Attachments))}</div>");

                if (r.Actions.Count > 0)
                {
                    b.Append("<ul class=\"actions\">");
                    // Ok must be exactly true to get a check mark; false and null both show as
                    // failed. The label falls back from title to tool name to "ação".
                    foreach (var a in r.Actions)
                        b.Append($"<li class=\"{(a.Ok == true ? "ok" : "err")}\">{(a.Ok == true ? "✓" : "✗")} {H(a.Title ?? a.Tool ?? "ação")}</li>");
                    b.Append("</ul>");
                }

                foreach (var text in r.AssistantTexts)
                    b.Append($"<div class=\"answer\">{H(text)}</div>");

                // The undone marker is shown only inside this block, so it needs a changes event
                // to appear.
                if (r.Changes != null)
                {
                    b.Append($"<div class=\"changes\">Alterações no modelo: {H(ChangesSummary(r.Changes))}");
                    if (r.Undone) b.Append(" · <span class=\"undone\">desfeito</span>");
                    b.Append("</div>");
                }

                b.Append("</div>");
            }
        }

        b.Append("</body></html>");
        return b.ToString();
    }

    private static string H(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

    private static string Shorten(string text, int max)
    {
        // Line breaks become spaces without collapsing, so "\r\n" leaves two spaces. Text longer
        // than max is cut to max characters plus an ellipsis, so 250 characters with max 200 give
        // 201.
        var single = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return single.Length <= max ? single : single[..max] + "…";
    }
}
