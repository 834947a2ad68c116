/*
 * Defines the planning request and the credit service contract that CreditsApi implements.
 * PlanAsync starts a task, and the id it returns is what RaiseCapAsync, ConfirmUltraAsync and
 * FinishTaskAsync take. With Simulate set, it only estimates the cost. The other members act on
 * the account as a whole: balance and statement, caps and the Ultra switch, team membership, and
 * usage reports in JSON or CSV over the same date range. PlanRequest uses init-only properties, so
 * callers build it with an object initializer. Level defaults to leve, and every other property
 * defaults to null, false or 0.
 */
using System.Text.Json.Nodes;

namespace BradaRa.Agent.Account;

/// <summary>
/// Pedido de planejamento de uma tarefa (api/ia/planejar no servidor).
/// </summary>
public sealed record PlanRequest
{
    /// <summary>"leve", "alto", "extremo" ou "ultra".</summary>
    public string Level { get; init; } = "leve";

    /// <summary>Pedido deste passo, em JSON.</summary>
    public JsonObject? Request { get; init; }

    /// <summary>Tarefa do passo anterior, quando a conversa esquenta de nível.</summary>
    public Guid? PreviousTask { get; init; }

    /// <summary>Nome do programa aberto e da atividade.</summary>
    public string? Program { get; init; }
    /// <summary>
    /// Name of the open project, sent by CreditsApi as projeto; it defaults to null.
    /// </summary>
    public string? ProjectName { get; init; }
    /// <summary>
    /// Identifier of the project, sent by CreditsApi as impressaoProjeto next to ProjectName; like
    /// the name, it defaults to null.
    /// </summary>
    public string? ProjectId { get; init; }

    /// <summary>Resumo do projeto aberto, para o servidor estimar a primeira etapa.</summary>
    public string? ProjectSummary { get; init; }

    /// <summary>Pergunta do projeto, quando a atividade é a pergunta dele.</summary>
    public string? Question { get; init; }

    /// <summary>Se há anexos na conversa.</summary>
    public bool HasAttachments { get; init; }

    /// <summary>Nº de mensagens da conversa.</summary>
    public int Messages { get; init; }

    /// <summary>Só estimar (simulador de "quanto custa X")? Não cria tarefa.</summary>
    public bool Simulate { get; init; }
}

/// <summary>
/// API do motor de créditos no servidor, com a conta Obmetra como identidade.
/// </summary>
public interface ICreditsApi
{
    /// <summary>Planeja a requisição e libera/bloqueia a execução (api/ia/planejar).</summary>
    Task<TaskPlan> PlanAsync(PlanRequest request, CancellationToken ct);

    /// <summary>Sobe o teto da tarefa em <paramref name="incrementCents"/> centavos.</summary>
    Task<long> RaiseCapAsync(Guid taskId, long incrementCents, CancellationToken ct);

    /// <summary>Confirma o uso do nível Ultra nesta tarefa (primeira vez da conta).</summary>
    Task ConfirmUltraAsync(Guid taskId, CancellationToken ct);

    /// <summary>Encerra a tarefa e devolve o que sobrou do teto.</summary>
    Task FinishTaskAsync(Guid taskId, CancellationToken ct);

    /// <summary>Saldo, lotes com validade e extrato (api/creditos).</summary>
    Task<CreditStatement> GetCreditsAsync(CancellationToken ct);

    /// <summary>Tetos e Ultra da conta (api/conta/tetos).</summary>
    Task<CapSettings> GetCapsAsync(CancellationToken ct);

    /// <summary>Grava os tetos da conta; devolve o que ficou valendo.</summary>
    Task<CapSettings> SaveCapsAsync(CapSettings caps, CancellationToken ct);

    /// <summary>Liga o Ultra com a confirmação informada (api/conta/ultra).</summary>
    Task EnableUltraAsync(string confirmation, CancellationToken ct);

    /// <summary>Desliga o Ultra (api/conta/ultra).</summary>
    Task DisableUltraAsync(CancellationToken ct);

    /// <summary>Equipe da conta (api/equipe/membros).</summary>
    Task<IReadOnlyList<TeamMember>> GetMembersAsync(CancellationToken ct);

    /// <summary>Convida alguém para a equipe (api/equipe/convites).</summary>
    Task InviteAsync(string email, CancellationToken ct);

    /// <summary>Tira alguém da equipe (api/equipe/membros/{userId}).</summary>
    Task RemoveMemberAsync(Guid userId, CancellationToken ct);

    /// <summary>Consumo da conta por pessoa e projeto (api/equipe/consumo). Sem
    /// parâmetros, o mês corrente.</summary>
    /// <param name="from">Início do recorte, ou null para o começo do mês.</param>
    /// <param name="to">Fim do recorte, ou null para agora.</param>
    Task<TeamConsumption> GetTeamConsumptionAsync(DateOnly? from, DateOnly? to, CancellationToken ct);

    /// <summary>CSV do consumo do cliente no recorte, o mesmo do painel
    /// (api/equipe/consumo?…&amp;formato=csv).</summary>
    Task<byte[]> GetTeamCsvAsync(DateOnly? from, DateOnly? to, CancellationToken ct);

    /// <summary>Registra um pedido de recarga na conta do cliente (api/equipe/pedir-recarga).</summary>
    Task RequestTopUpAsync(CancellationToken ct);
}
