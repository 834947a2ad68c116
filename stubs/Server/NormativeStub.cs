/*
 * Local stand-in of the normative module's API, for development and tests; not the product. Serves
 * api/normativo/... as NormativeApiClient calls it (coverage, estimate, site context, analyses and
 * their state, cancellation, history, report, reviewer notes, consultation, correction log, project
 * deletion, mapping and zone suggestions), on state kept in memory, in the client's JSON (web
 * names, enums by name). An analysis runs 006's engine on the snapshot and context sent, with 006's
 * catalog (rules in preparation, pack unpublished: measurements, no normative conclusion), and its
 * report is 006's ReportBuilder. The paid operations (AI mapping suggestion, explanations,
 * consultation) are refused with 402 saldo_insuficiente while the balance can't pay their price;
 * with balance, mapping and explanations are charged to it. The server holds no legal acts: a
 * consultation answers from the catalog, cites nothing and charges nothing ("sem trechos na base");
 * it knows no lots, so a zone suggestion never names a zone.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BradaRa.Agent.Normativo;
using BradaRa.Normativo;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace BradaRa.StubServer;

/// <summary>
/// Registers the routes under /api/normativo on the given app, behind a filter that answers 401
/// when the request carries no token. Every handler shares one State captured at mapping time and
/// touches it only under its lock. Balance changes go through Pay, which checks one amount and
/// deducts another, so a consultation needs its price but deducts nothing. With an Idempotency-Key,
/// analyses, consultations and mapping suggestions are answered from State.Replies on repeat, and
/// for analyses the cache holds the run id. Deleting a project drops its runs, context, corrections
/// and cached replies.
/// </summary>
internal static class NormativeStub
{
    /// <summary>The client's options (web names, fields, enums by name), writing accents as they are.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Price of each operation the window estimates, in cents.</summary>
    private static readonly Dictionary<string, long> Prices = new() { ["mapeamento"] = 5, ["explicacao"] = 10, ["consulta"] = 5 };

    private sealed record Run(RunInfo Info, string Project, SiteContext Context);
    private sealed record SubmitBody(ModelSnapshot? Snapshot, SiteContext? Context, List<string>? Rules, bool Explain);
    private sealed record NoteBody(string? RuleId, AnnotationKind Kind, string? Justification);
    private sealed record ConsultBody(string? Question, string? ModuleProjectId);
    private sealed record CorrectionBody(Guid? RunId, CorrectionRecord? Record);
    private sealed record MappingItem(string? Kind, string? Name, int Count);
    private sealed record MappingBody(string? HostApp, List<MappingItem>? Items);
    private sealed record ZoneBody(string? Sql);

    /// <summary>What the stub keeps; guarded by its own lock (taken before the account's, never after).</summary>
    private sealed class State
    {
        public readonly Dictionary<Guid, Run> Runs = new();
        public readonly Dictionary<string, SiteContext> Contexts = new();
        public readonly List<(string Project, CorrectionRecord Record, Guid? RunId)> Corrections = new();
        /// <summary>Replies by route and idempotency key, with the project they belong to ("" for none).</summary>
        public readonly Dictionary<string, (string Project, object Reply)> Replies = new();
    }

    public static void Map(WebApplication app, AccountState account)
    {
        var st = new State();
        var api = app.MapGroup("/api/normativo").AddEndpointFilter(async (ctx, next) =>
            StubServer.Token(ctx.HttpContext.Request) is null
                ? StubServer.Error(401, "nao_autenticado", "Sua sessão expirou. Entre de novo na sua conta.")
                : await next(ctx));

        api.MapGet("/cobertura", () => Ok(new CoverageInfo
        {
            Rules = Catalog.SaoPauloCandidates().Select(r => new CoverageRule
            {
                RuleId = r.RuleId, Family = r.Family, Title = r.Title,
                Status = r.Status == CurationStatus.Aprovada ? "ativa" : Plain(NormativeEngine.Describe(r.Status)).Replace(' ', '-'),
                Description = RuleFamilies.Find(r.Family)?.Description ?? string.Empty,
            }).ToList(),
            Pack = new CoveragePack { Version = 0, Published = false },
            CheckedAt = DateTimeOffset.UtcNow,
            OutOfScope = Catalog.OutOfScope.Select(o => new CoverageExclusion { Id = o.Id, Title = o.Title, Reason = o.Reason }).ToList(),
            Notice = "Servidor local: as regras do catálogo estão em preparação e não há atos normativos na base.",
        }));

        api.MapGet("/estimativa", (string? operacao) =>
        {
            if (operacao is null || !Prices.TryGetValue(operacao, out var price))
                return StubServer.Error(400, "operacao_invalida", "Operação desconhecida: " + operacao);
            lock (account)
                return Ok(new EstimateInfo
                {
                    Operation = operacao, MaxCents = price, AvailableCents = account.BalanceCents, AiAvailable = true,
                    LevelNote = "Preço fixo do servidor local.",
                    Note = "Sem saldo suficiente, o pedido é recusado e nada é cobrado.",
                });
        });

        api.MapPut("/projetos/{id}/contexto", async (string id, HttpRequest req) =>
        {
            if (await Read<SiteContext>(req) is not { } context) return Invalid();
            lock (st) st.Contexts[id] = context;
            return Ok(new { });
        });

        api.MapPost("/projetos/{id}/analises", async (string id, HttpRequest req) =>
        {
            var body = await Read<SubmitBody>(req);
            if (body?.Snapshot is not { } snapshot || body.Context is not { } context) return Invalid();
            var key = "analises/" + req.Headers["Idempotency-Key"];
            lock (st)
            {
                if (req.Headers.ContainsKey("Idempotency-Key") && st.Replies.TryGetValue(key, out var earlier)
                    && st.Runs.TryGetValue((Guid)earlier.Reply, out var same))
                    return Ok(same.Info);
                var charge = body.Explain ? Prices["explicacao"] : 0;
                if (!Pay(account, charge, charge)) return NoBalance(account);

                var pack = new RulePack { Version = 0, Published = false, Rules = Catalog.SaoPauloCandidates() };
                pack.ContentHash = pack.ComputeHash();
                var now = DateTimeOffset.UtcNow;
                var rules = body.Rules ?? new List<string>();
                var result = NormativeEngine.Run(pack, snapshot, context, new AnalysisEnvironment { AnalysisDate = DateTime.Today, Production = true },
                    rules.Count == 0 ? null! : rules, now);
                result.Notices.Insert(0, "Calculada pelo servidor local: as regras ainda estão em preparação e os valores medidos são apenas informativos.");
                var run = new Run(new RunInfo
                {
                    Id = Guid.NewGuid(), Status = "concluida", Stage = "Concluída", Progress = 100, CreatedAt = now,
                    HostApp = snapshot.HostApp, PackVersion = pack.Version, ChargedCents = charge,
                    Message = "Servidor local: nenhuma conclusão normativa.", Result = result,
                    Explanations = body.Explain ? result.Findings.Select(Explain).ToList() : new List<RuleExplanation>(),
                }, id, context);
                st.Runs[run.Info.Id] = run;
                if (req.Headers.ContainsKey("Idempotency-Key")) st.Replies[key] = (id, run.Info.Id);
                return Ok(run.Info);
            }
        });

        api.MapGet("/projetos/{id}/analises", (string id) =>
        {
            lock (st)
                return Ok(st.Runs.Values.Where(r => r.Project == id).OrderByDescending(r => r.Info.CreatedAt).Select(r => new RunSummary
                {
                    Id = r.Info.Id, Status = r.Info.Status, CreatedAt = r.Info.CreatedAt, HostApp = r.Info.HostApp,
                    PackVersion = r.Info.PackVersion, Counts = r.Info.Result?.Counts ?? string.Empty,
                }).ToList());
        });

        // Analyses end within the request that submits them, so there is never one to stop.
        api.MapPost("/projetos/{id}/cancelar", (string id) =>
        {
            lock (st) return Ok(new { canceled = st.Runs.Values.Count(r => r.Project == id && Cancel(r.Info)) });
        });

        api.MapPost("/projetos/{id}/correcoes", async (string id, HttpRequest req) =>
        {
            if (await Read<CorrectionBody>(req) is not { Record: { } record } body) return Invalid();
            lock (st) st.Corrections.Add((id, record, body.RunId));
            return Ok(new { });
        });

        api.MapDelete("/projetos/{id}", (string id) =>
        {
            lock (st)
            {
                foreach (var run in st.Runs.Values.Where(r => r.Project == id).ToList()) st.Runs.Remove(run.Info.Id);
                foreach (var key in st.Replies.Where(r => r.Value.Project == id).Select(r => r.Key).ToList()) st.Replies.Remove(key);
                st.Contexts.Remove(id);
                st.Corrections.RemoveAll(c => c.Project == id);
            }
            return Ok(new { });
        });

        api.MapGet("/analises/{run}", (Guid run) => { lock (st) return Find(st, run) is { } r ? Ok(r.Info) : NoRun(); });

        api.MapPost("/analises/{run}/cancelar", (Guid run) =>
        {
            lock (st)
                return Find(st, run) is not { } r ? NoRun()
                    : Ok(new { mensagem = Cancel(r.Info) ? "Análise cancelada a pedido." : $"A análise já terminou ({r.Info.Status}): nada a cancelar." });
        });

        api.MapGet("/analises/{run}/relatorio", (Guid run) =>
        {
            lock (st)
            {
                if (Find(st, run) is not { Info.Result: { } result } r) return NoRun();
                var notes = r.Info.Notes.Select((n, i) => new FindingAnnotation
                {
                    Id = i.ToString(CultureInfo.InvariantCulture), RuleId = n.RuleId, Kind = n.Kind,
                    Justification = n.Justification, Author = n.Author, At = r.Info.CreatedAt,
                });
                return Results.Content(ReportBuilder.Html(result, r.Context, r.Info.HostApp, notes, run.ToString("D")), "text/html; charset=utf-8");
            }
        });

        api.MapPost("/analises/{run}/observacoes", async (Guid run, HttpRequest req) =>
        {
            if (await Read<NoteBody>(req) is not { RuleId: { Length: > 0 } ruleId } body) return Invalid();
            string author;
            lock (account) author = account.Email;
            lock (st)
            {
                if (Find(st, run) is not { } r) return NoRun();
                r.Info.Notes.Add(new ReviewNote { RuleId = ruleId, Kind = body.Kind, Author = author, Justification = body.Justification ?? string.Empty });
            }
            return Ok(new { });
        });

        // Paid operation, but the base holds no excerpts: the answer cites nothing and, as the window
        // promises ("sem trechos na base, nada é cobrado"), nothing is charged.
        api.MapPost("/consultas", async (HttpRequest req) =>
        {
            if (await Read<ConsultBody>(req) is not { Question: { Length: > 0 } question } body) return Invalid();
            return Idempotent(st, req, "consultas/", body.ModuleProjectId ?? string.Empty, () =>
                Pay(account, Prices["consulta"], 0) ? Ok(Consult(question)) : NoBalance(account));
        });

        api.MapPost("/mapeamento/sugestoes", async (HttpRequest req) =>
        {
            if (await Read<MappingBody>(req) is not { Items: { } items }) return Invalid();
            return Idempotent(st, req, "mapeamento/", string.Empty, () =>
            {
                var price = Prices["mapeamento"];
                if (!Pay(account, price, price)) return NoBalance(account);
                var result = new MappingSuggestResult
                {
                    Notice = "Sugestões do servidor local pelo nome de cada opção (o nome contém o de um papel), sem IA.",
                    ChargedCents = price,
                };
                foreach (var item in items)
                {
                    var name = Plain(item.Name ?? string.Empty).Replace(" ", string.Empty);
                    var role = Enum.GetValues<ElementRole>().OrderByDescending(r => r.ToString().Length)
                        .Where(r => name.Contains(r.ToString().ToLowerInvariant(), StringComparison.Ordinal)).Cast<ElementRole?>().FirstOrDefault();
                    if (role is null || item.Kind is null) { result.Discarded++; continue; }
                    result.Suggestions.Add(new MappingSuggestion
                    {
                        Role = role.Value, Kind = item.Kind, Name = item.Name!, Confidence = "baixa",
                        Reason = $"o nome contém \"{role}\"", Source = "nome",
                    });
                }
                return Ok(result);
            });
        });

        api.MapPost("/zona/sugestao", async (HttpRequest req) => Ok(new ZoneSuggestionInfo
        {
            Sql = (await Read<ZoneBody>(req))?.Sql ?? string.Empty,
            Message = "O servidor local não conhece lotes: nenhuma zona sugerida. Confira a zona no mapa oficial e informe-a.",
        }));
    }

    /// <summary>Explanation built from the finding alone: its outcome, values and pending data, no law.</summary>
    private static RuleExplanation Explain(Finding f)
    {
        var parts = new List<string> { $"{f.Title} — {(f.Summary.Length > 0 ? f.Summary : NormativeEngine.Describe(f.Outcome))}" };
        if (f.ObservedValue is { } seen) parts.Add("Valor medido: " + Number(seen, f.Unit));
        if (f.RequiredValue is { } need) parts.Add(("Limite: " + f.Comparison).TrimEnd() + " " + Number(need, f.Unit));
        parts.AddRange(f.Pending.Select(p => "Pendente: " + p));
        return new RuleExplanation
        {
            RuleId = f.RuleId, Text = string.Join(" ", parts.Select(p => p.TrimEnd('.') + ".")),
            Flags = f.Basis.Count == 0 ? new List<string> { "Sem dispositivo na base: a explicação não cita ato normativo." } : new List<string>(),
        };
    }

    private static string Number(double value, string unit)
        => (value.ToString("0.####", CultureInfo.GetCultureInfo("pt-BR")) + " " + unit).TrimEnd();

    /// <summary>Answer from the catalog: the checks and exclusions whose names share a word with the question.</summary>
    private static ConsultResult Consult(string question)
    {
        var words = Plain(question).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 4).ToHashSet();
        bool Hits(string text) => Plain(text).Split(' ').Any(words.Contains);
        var rules = RuleFamilies.All.Where(f => Hits(f.Title + " " + f.Id.Replace('-', ' ')))
            .Select(f => $"{f.Title} (sp.{f.Id}, em preparação): {f.Description}");
        var excluded = Catalog.OutOfScope.Where(o => Hits(o.Title)).Select(o => $"{o.Title} — fora da cobertura: {o.Reason}");
        var lines = rules.Concat(excluded).ToList();
        return new ConsultResult
        {
            Answer = "O servidor local não tem atos normativos na base: não cita dispositivos nem conclui sobre a pergunta. "
                     + (lines.Count == 0 ? "Nenhuma verificação do catálogo corresponde aos termos da pergunta."
                         : "Verificações do catálogo relacionadas: " + string.Join(" ", lines)),
            Status = "sem-trechos", Adherence = "sem fontes citadas", ReferenceDate = DateTime.Today,
            Flags = new List<string> { "Nenhum trecho normativo encontrado na base." },
            Disclaimer = "Resposta do servidor local de desenvolvimento, montada a partir do catálogo de verificações: não é parecer nem citação de lei.",
        };
    }

    /// <summary>Same route and Idempotency-Key: the first reply again, with no new charge.</summary>
    private static IResult Idempotent(State st, HttpRequest req, string route, string project, Func<IResult> make)
    {
        if (!req.Headers.TryGetValue("Idempotency-Key", out var key)) return make();
        lock (st)
        {
            if (st.Replies.TryGetValue(route + key, out var earlier)) return (IResult)earlier.Reply;
            var reply = make();
            if (reply is ContentHttpResult) st.Replies[route + key] = (project, reply);   // an Ok reply, not a refusal
            return reply;
        }
    }

    /// <summary>Refuses when the balance is under <paramref name="needed"/>; else takes <paramref name="charge"/>.</summary>
    private static bool Pay(AccountState account, long needed, long charge)
    {
        lock (account)
        {
            if (account.BalanceCents < needed) return false;
            account.BalanceCents -= charge;
            return true;
        }
    }

    private static IResult NoBalance(AccountState account)
    {
        lock (account)
            return StubServer.Error(402, "saldo_insuficiente",
                "Saldo insuficiente para esta operação. Adicione créditos em Planos e créditos.", account.BalanceCents);
    }

    /// <summary>Marks a run still going as cancelled; false when it had already ended.</summary>
    private static bool Cancel(RunInfo run)
    {
        if (run.Status is "concluida" or "cancelada" or "falhou") return false;
        (run.Status, run.Message) = ("cancelada", "Análise cancelada a pedido.");
        return true;
    }

    private static Run? Find(State st, Guid id) => st.Runs.GetValueOrDefault(id);

    private static IResult NoRun() => StubServer.Error(404, "analise_inexistente", "Análise não encontrada.");

    private static IResult Invalid() => StubServer.Error(400, "pedido_invalido", "Pedido inválido para a Análise normativa.");

    /// <summary>Serialized at once (under the caller's lock), in the client's JSON.</summary>
    private static IResult Ok(object value)
        => Results.Content(JsonSerializer.Serialize(value, value.GetType(), Json), "application/json; charset=utf-8");

    private static async Task<T?> Read<T>(HttpRequest req) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(req.Body, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>Lower case without accents; anything but letters and digits becomes a space.</summary>
    private static string Plain(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        return sb.ToString();
    }
}
