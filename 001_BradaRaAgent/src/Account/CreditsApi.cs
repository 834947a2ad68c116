/*
 * Wraps the credit service's HTTP endpoints behind ICreditsApi. Each method sends its request
 * through AccountClient with the current session token. It then turns the JSON reply into account
 * records with CreditsReader, so absent fields become null, 0, false or empty instead of errors.
 * The task flow starts with PlanAsync, which returns a task id when the server grants one.
 * RaiseCapAsync or ConfirmUltraAsync then act on that id as needed, and FinishTaskAsync closes it.
 * The other calls work on account-wide state: balance and statement, caps and the Ultra switch,
 * team membership, and usage reports, whose JSON and CSV forms share one query builder.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BradaRa.Agent.Account;

/// <summary>Cliente do motor de créditos do servidor (api/ia/…, api/creditos,
/// api/conta/…, api/equipe/…), com a sessão da conta Obmetra como identidade.</summary>
public sealed class CreditsApi : ICreditsApi
{
    /// <summary>
    /// Transport that performs the HTTP call and returns either the parsed JSON element or the raw
    /// bytes; every endpoint here goes through it.
    /// </summary>
    private readonly AccountClient _client;
    /// <summary>
    /// Read on every call instead of being stored once, so a new login or a logout takes effect on
    /// the next request without rebuilding this client.
    /// </summary>
    private readonly Func<string> _token;

    public CreditsApi(AccountClient client, Func<string> token)
    {
        _client = client;
        _token = token;
    }

    /// <summary>Token da sessão; sem sessão não há chamada.</summary>
    private string Token()
    {
        var token = _token();
        // A null or empty token means there is no session, and the request is refused here before
        // any network traffic.
        if (string.IsNullOrEmpty(token))
            throw new AccountException("Entre na sua conta Obmetra em Configurações > Conta.", needsLogin: true);
        return token;
    }

    /// <summary>
    /// Every JSON endpoint passes through here, so each one gets the login check. Send is not
    /// async, so Token's exception is raised while the call is made. The expression-bodied wrappers
    /// below throw it straight to their caller, while the async methods place it in their returned
    /// task.
    /// </summary>
    private Task<JsonElement> Send(HttpMethod method, string path, object? body, CancellationToken ct)
        => _client.SendJsonAsync(method, path, Token(), body, ct);

    /// <summary>Planeja a requisição e libera/bloqueia a execução (api/ia/planejar).</summary>
    public async Task<TaskPlan> PlanAsync(PlanRequest request, CancellationToken ct)
    {
        // Maps each PlanRequest property to the field name the endpoint expects, for example
        // ProjectId goes as impressaoProjeto and Messages as mensagens.
        var data = await Send(HttpMethod.Post, "api/ia/planejar", new
        {
            nivel = request.Level,
            pedido = request.Request,
            tarefaAnterior = request.PreviousTask,
            programa = request.Program,
            projeto = request.ProjectName,
            impressaoProjeto = request.ProjectId,
            pergunta = request.Question,
            temAnexos = request.HasAttachments,
            mensagens = request.Messages,
            resumoProjeto = request.ProjectSummary,
            simular = request.Simulate
        }, ct).ConfigureAwait(false);

        // Task stays null when the reply has no tarefa or its value is not a GUID. Level falls
        // back to the requested level, and missing amounts and flags read as 0 and false, so a
        // CapCents of 0 can also mean the field was absent.
        return new TaskPlan(
            TaskId: CreditsReader.Str(data, "tarefa") is { } task && Guid.TryParse(task, out var g) ? g : null,
            Level: CreditsReader.Str(data, "nivel") ?? request.Level,
            LevelName: CreditsReader.Str(data, "nivelNome") ?? string.Empty,
            Reason: CreditsReader.Str(data, "motivo"),
            FirstStepCents: CreditsReader.Long(data, "primeiraEtapaCentavos"),
            EstimateMinCents: CreditsReader.Long(data, "estimativaMinCentavos"),
            EstimateMaxCents: CreditsReader.Long(data, "estimativaMaxCentavos"),
            CapCents: CreditsReader.Long(data, "tetoCentavos"),
            BalanceCents: CreditsReader.Long(data, "saldoCentavos"),
            BalanceAfterCapCents: CreditsReader.Long(data, "saldoAposTetoCentavos"),
            NeedsConfirmation: CreditsReader.Bool(data, "confirmar"),
            NeedsUltraConfirmation: CreditsReader.Bool(data, "precisaConfirmarUltra"));
    }

    /// <summary>Sobe o teto da tarefa em <paramref name="incrementCents"/>; devolve o novo teto.</summary>
    public async Task<long> RaiseCapAsync(Guid taskId, long incrementCents, CancellationToken ct)
    {
        // Only the increment is sent, with the task id in the path, so the server works out the
        // new total.
        var data = await Send(HttpMethod.Post, $"api/ia/tarefas/{taskId}/teto",
            new { acrescimoCentavos = incrementCents }, ct).ConfigureAwait(false);
        // Returns the reply's tetoCentavos; if that field is absent the result is 0, not the
        // previous cap.
        return CreditsReader.Long(data, "tetoCentavos");
    }

    /// <summary>Confirma o uso do nível Ultra (primeira vez da conta).</summary>
    public Task ConfirmUltraAsync(Guid taskId, CancellationToken ct)
        => Send(HttpMethod.Post, $"api/ia/tarefas/{taskId}/confirmar-ultra", new { }, ct);

    /// <summary>Encerra a tarefa e devolve o que sobrou do teto.</summary>
    public Task FinishTaskAsync(Guid taskId, CancellationToken ct)
        => Send(HttpMethod.Post, $"api/ia/tarefas/{taskId}/encerrar", new { }, ct);

    /// <summary>Saldo, lotes com validade e extrato (api/creditos).</summary>
    public async Task<CreditStatement> GetCreditsAsync(CancellationToken ct)
    {
        // The reply is one object holding the totals, a lotes array and an extrato array.
        var data = await Send(HttpMethod.Get, "api/creditos", null, ct).ConfigureAwait(false);
        var lots = new List<CreditLot>();
        // Lots keep the server's order. A missing or unparseable venceEm stays null and soNivel
        // may be null, while a missing tipo becomes an empty string.
        foreach (var lot in CreditsReader.Items(data, "lotes"))
            lots.Add(new CreditLot(CreditsReader.Str(lot, "tipo") ?? string.Empty,
                CreditsReader.Long(lot, "restanteCentavos"),
                CreditsReader.Date(lot, "venceEm"), CreditsReader.Str(lot, "soNivel")));
        var statement = new List<StatementLine>();
        // A line without a parseable em date gets DateTimeOffset.MinValue so the field stays
        // non-null; anything sorting or showing by date will see it.
        foreach (var line in CreditsReader.Items(data, "extrato"))
            statement.Add(new StatementLine(
                CreditsReader.Date(line, "em") ?? DateTimeOffset.MinValue,
                CreditsReader.Str(line, "tipo") ?? string.Empty,
                CreditsReader.Long(line, "centavos"),
                CreditsReader.Str(line, "nota"), CreditsReader.Str(line, "pessoa"),
                CreditsReader.Str(line, "nivel"), CreditsReader.Str(line, "projeto")));
        // Five totals in cents, each 0 when absent, then the two lists. The arguments are
        // positional, so their order must match CreditStatement's parameters.
        return new CreditStatement(
            CreditsReader.Long(data, "saldoCentavos"),
            CreditsReader.Long(data, "reservadoCentavos"),
            CreditsReader.Long(data, "doMesCentavos"),
            CreditsReader.Long(data, "avulsosCentavos"),
            CreditsReader.Long(data, "boasVindasCentavos"),
            lots, statement);
    }

    /// <summary>Tetos e Ultra da conta (api/conta/tetos).</summary>
    public async Task<CapSettings> GetCapsAsync(CancellationToken ct)
        => CreditsReader.Caps(await Send(HttpMethod.Get, "api/conta/tetos", null, ct).ConfigureAwait(false));

    /// <summary>Grava os tetos da conta; devolve o que ficou valendo.</summary>
    public async Task<CapSettings> SaveCapsAsync(CapSettings caps, CancellationToken ct)
        => CreditsReader.Caps(await Send(HttpMethod.Put, "api/conta/tetos", new
        {
            leve = caps.Leve, alto = caps.Alto, extremo = caps.Extremo, ultra = caps.Ultra,
            confirmarAcima = caps.ConfirmAbove, ultraDiario = caps.UltraDaily
        }, ct).ConfigureAwait(false));

    /// <summary>Liga o Ultra com a confirmação informada (api/conta/ultra).</summary>
    public Task EnableUltraAsync(string confirmation, CancellationToken ct)
        => Send(HttpMethod.Post, "api/conta/ultra", new { confirmacao = confirmation }, ct);

    /// <summary>Desliga o Ultra (api/conta/ultra).</summary>
    public Task DisableUltraAsync(CancellationToken ct)
        => Send(HttpMethod.Delete, "api/conta/ultra", null, ct);

    /// <summary>Equipe da conta (api/equipe/membros), ordenada como o servidor.</summary>
    public async Task<IReadOnlyList<TeamMember>> GetMembersAsync(CancellationToken ct)
    {
        // Unlike the other reads, this reply is a bare array instead of an object.
        var data = await Send(HttpMethod.Get, "api/equipe/membros", null, ct).ConfigureAwait(false);
        // Each entry gets fallbacks: an id that is not a GUID becomes Guid.Empty, a missing role
        // becomes membro, and a missing desde becomes MinValue.
        var members = new List<TeamMember>();
        // Any other shape, such as an object or null, yields an empty list instead of an error.
        if (data.ValueKind == JsonValueKind.Array)
            foreach (var e in data.EnumerateArray())
                members.Add(new TeamMember(
                    Guid.TryParse(CreditsReader.Str(e, "id"), out var id) ? id : Guid.Empty,
                    CreditsReader.Str(e, "nome") ?? string.Empty,
                    CreditsReader.Str(e, "email") ?? string.Empty,
                    CreditsReader.Str(e, "papel") ?? "membro",
                    CreditsReader.Date(e, "desde") ?? DateTimeOffset.MinValue));
        return members;
    }

    /// <summary>Convida alguém para a equipe (api/equipe/convites).</summary>
    public Task InviteAsync(string email, CancellationToken ct)
        => Send(HttpMethod.Post, "api/equipe/convites", new { email }, ct);

    /// <summary>Tira alguém da equipe (api/equipe/membros/{userId}).</summary>
    public Task RemoveMemberAsync(Guid userId, CancellationToken ct)
        => Send(HttpMethod.Delete, $"api/equipe/membros/{userId}", null, ct);

    /// <summary>Consumo da conta por pessoa e projeto (api/equipe/consumo). Sem
    /// parâmetros, o mês corrente.</summary>
    public async Task<TeamConsumption> GetTeamConsumptionAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // Uses the same path builder as the CSV download, so both cover the same date range.
        var data = await Send(HttpMethod.Get, ConsumptionPath(from, to, csv: false), null, ct).ConfigureAwait(false);

        var people = new List<PersonUsage>();
        // Rows keep the server's order. Missing names and emails become empty strings, and missing
        // cents become 0.
        foreach (var e in CreditsReader.Items(data, "porPessoa"))
            people.Add(new PersonUsage(
                CreditsReader.Str(e, "pessoa") ?? string.Empty,
                CreditsReader.Str(e, "email") ?? string.Empty,
                CreditsReader.Long(e, "centavos")));
        var projects = new List<ProjectUsage>();
        // Project rows are identified by their program, name and origin strings, with the same
        // fallbacks.
        foreach (var e in CreditsReader.Items(data, "porProjeto"))
            projects.Add(new ProjectUsage(
                CreditsReader.Str(e, "programa") ?? string.Empty,
                CreditsReader.Str(e, "projeto") ?? string.Empty,
                CreditsReader.Str(e, "origem") ?? string.Empty,
                CreditsReader.Long(e, "centavos")));
        // de and ate are passed on as the server's strings without parsing, and become empty when
        // absent.
        return new TeamConsumption(
            CreditsReader.Str(data, "de") ?? string.Empty,
            CreditsReader.Str(data, "ate") ?? string.Empty,
            CreditsReader.Long(data, "totalCentavos"), people, projects);
    }

    /// <summary>CSV do consumo do cliente, o mesmo recorte do painel (api/equipe/consumo?formato=csv).</summary>
    public Task<byte[]> GetTeamCsvAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
        => _client.SendBytesAsync(HttpMethod.Get, ConsumptionPath(from, to, csv: true), Token(), null, ct);

    /// <summary>Registra um pedido de recarga na conta do cliente (api/equipe/pedir-recarga).</summary>
    public Task RequestTopUpAsync(CancellationToken ct)
        => Send(HttpMethod.Post, "api/equipe/pedir-recarga", new { }, ct);

    /// <summary>Caminho do consumo com o recorte (<c>de</c>/<c>ate</c>, ISO) e o CSV.</summary>
    private static string ConsumptionPath(DateOnly? from, DateOnly? to, bool csv)
    {
        // Adds only the parameters that are given. Both dates null with csv false gives the bare
        // path; a start date alone with csv true gives
        // api/equipe/consumo?de=YYYY-MM-DD&formato=csv.
        var parts = new List<string>();
        // The invariant culture and the fixed pattern keep the ISO digits and separators whatever
        // the thread culture is.
        if (from is { } f) parts.Add("de=" + f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (to is { } t) parts.Add("ate=" + t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (csv) parts.Add("formato=csv");
        // The question mark is added only when at least one parameter exists.
        return "api/equipe/consumo" + (parts.Count > 0 ? "?" + string.Join("&", parts) : string.Empty);
    }
}
