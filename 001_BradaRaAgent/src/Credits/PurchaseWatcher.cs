/*
 * Waits for a purchase to show on the account: reads the account snapshot every few seconds until
 * the balance rises (credited), the plan changes with the balance still to come (plan only), or
 * the wait runs out.
 */
namespace BradaRa.Agent.Credits;

/// <summary>Como a espera terminou e a última leitura da conta.</summary>
public sealed record PurchaseWatchResult(PurchaseWatchOutcome Outcome, AccountSnapshot? Snapshot);

public static class PurchaseWatcher
{
    /// <summary>Intervalo entre leituras.</summary>
    public static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Tempo máximo de espera (Pix confirma em segundos; Boleto fica para depois).</summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);

    public static async Task<PurchaseWatchResult> WaitAsync(Func<CancellationToken, Task<AccountSnapshot>> read,
        AccountSnapshot baseline, CancellationToken ct)
    {
        var until = DateTimeOffset.UtcNow + Timeout;
        AccountSnapshot? planOnly = null;
        while (DateTimeOffset.UtcNow < until)
        {
            await Task.Delay(Interval, ct).ConfigureAwait(true);
            AccountSnapshot now;
            try { now = await read(ct).ConfigureAwait(true); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AgentLog.Info("Leitura da conta na espera do pagamento falhou: " + ex.Message);
                continue;
            }
            if ((now.BalanceCents ?? 0) > (baseline.BalanceCents ?? 0))
                return new PurchaseWatchResult(PurchaseWatchOutcome.Credited, now);
            if (now.PlanId != baseline.PlanId) planOnly = now;
        }
        return planOnly is null
            ? new PurchaseWatchResult(PurchaseWatchOutcome.TimedOut, null)
            : new PurchaseWatchResult(PurchaseWatchOutcome.PlanOnly, planOnly);
    }
}
