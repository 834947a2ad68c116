/*
 * What the credit engine answers for a planned task (api/ia/planejar) and the account's caps
 * (api/conta/tetos). Amounts are cents; a null cap means no cap for that level.
 */
namespace BradaRa.Agent.Account;

/// <summary>Plano de uma tarefa: nível, estimativa, teto e se pede confirmação.</summary>
public sealed record TaskPlan(
    Guid? TaskId,
    string Level,
    string LevelName,
    string? Reason,
    long FirstStepCents,
    long EstimateMinCents,
    long EstimateMaxCents,
    long CapCents,
    long BalanceCents,
    long BalanceAfterCapCents,
    bool NeedsConfirmation,
    bool NeedsUltraConfirmation);

/// <summary>Tetos por nível, confirmação acima de um valor e o Ultra da conta.</summary>
public sealed record CapSettings(
    long? Leve,
    long? Alto,
    long? Extremo,
    long? Ultra,
    long? ConfirmAbove,
    long? UltraDaily,
    bool UltraEnabled = false,
    long? UltraMaxCents = null);

/// <summary>Uma chamada parou por crédito (402): teto da tarefa, saldo ou tarefa expirada.</summary>
public sealed class CreditPauseException : Exception
{
    public CreditPauseException(MeldatraCallReport report, Exception? inner = null)
        : base(report.Message ?? "A chamada parou por falta de crédito.", inner)
    {
        Report = report;
    }

    public MeldatraCallReport Report { get; }

    public bool CapReached => Report.ErrorType == MeldatraHeaders.CapReached;

    public bool TaskExpired => Report.ErrorType == MeldatraHeaders.TaskExpired;
}
