/*
 * Declares the client calls for credit-metered tasks, team balance and caps, switching Ultra and
 * Extremo on and off, membership, consumption reports and top-up reminders. Task-level calls take
 * the task's Guid, and amounts such as the cap increment are long values in cents.
 * GetTeamConsumptionAsync and GetTeamCsvAsync take the same optional date range.
 */
namespace BradaRa.Agent.Account;

// API de creditos e assento da equipe.
public interface ICreditsApi
{
    /// <summary>
    /// Produces the TaskPlan that ICreditPrompts receives in ConfirmCostAsync, ConfirmUltraAsync
    /// and OnPlanned.
    /// </summary>
    Task<TaskPlan> PlanAsync(PlanRequest request, CancellationToken ct);

    /// <summary>Aumenta o teto da tarefa em centavos e devolve o novo teto.</summary>
    Task<long> RaiseCapAsync(Guid taskId, long incrementCents, CancellationToken ct);

    /// <summary>Confirma um motor Ultra ou Extremo que a tarefa exige.</summary>
    Task ConfirmUltraAsync(Guid taskId, CancellationToken ct);

    /// <summary>Encerra a tarefa.</summary>
    Task FinishTaskAsync(Guid taskId, CancellationToken ct);

    /// <summary>Saldo atual e teto da equipe.</summary>
    Task<CreditStatement> GetCreditsAsync(CancellationToken ct);

    /// <summary>Teto mensal do usuario e status de Ultra da equipe.</summary>
    Task<CapSettings> GetCapsAsync(CancellationToken ct);

    /// <summary>Salva o teto mensal do usuario.</summary>
    Task<CapSettings> SaveCapsAsync(CapSettings caps, CancellationToken ct);

    /// <summary>Liga o uso de Ultra e Extremo para a equipe.</summary>
    Task EnableUltraAsync(string confirmation, CancellationToken ct);

    /// <summary>Desliga Ultra e Extremo na equipe.</summary>
    Task DisableUltraAsync(CancellationToken ct);

    /// <summary>Membros da equipe.</summary>
    Task<IReadOnlyList<TeamMember>> GetMembersAsync(CancellationToken ct);

    /// <summary>
    /// Invites a new team member by email address.
    /// </summary>
    Task InviteAsync(string email, CancellationToken ct);
    /// <summary>
    /// Removes a member, identified by user Guid.
    /// </summary>
    Task RemoveMemberAsync(Guid userId, CancellationToken ct);

    /// <summary>Consumo da equipe no intervalo.</summary>
    Task<TeamConsumption> GetTeamConsumptionAsync(DateOnly? from, DateOnly? to, CancellationToken ct);

    /// <summary>CSV do mesmo intervalo.</summary>
    Task<byte[]> GetTeamCsvAsync(DateOnly? from, DateOnly? to, CancellationToken ct);

    /// <summary>Lembrete de recarga.</summary>
    Task RequestTopUpAsync(CancellationToken ct);
}
