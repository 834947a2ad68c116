/*
 * Declares the questions that only the user interface can ask during a credit-metered turn: reuse
 * a saved answer, accept a cost, choose Ultra or Extremo, or decide what to do after a pause. The
 * enums give the choices and outcomes these prompts and purchase screens use.
 */
using BradaRa.Agent.Account;
using BradaRa.Agent.History;

namespace BradaRa.Agent.Credits;

// Comportamentos que so a interface sabe fazer: perguntar ao usuario.
public interface ICreditPrompts
{
    /// <summary>Pergunta do resultado salvo. Sim reaproveita.</summary>
    Task<bool> UseSavedAnswerAsync(SavedAnswer saved, CancellationToken ct);

    /// <summary>Pergunta de gasto. Confirmar roda; desistir para.</summary>
    Task<bool> ConfirmCostAsync(TaskPlan plan, CancellationToken ct);

    /// <summary>Confirmacao curta do Ultra/Extremo. Usar Ultra ou Extremo, ou cancelar.</summary>
    Task<UltraChoice> ConfirmUltraAsync(TaskPlan plan, CancellationToken ct);

    /// <summary>Deu pausa: com teto ou sem saldo.</summary>
    Task<PauseChoice> OnPausedAsync(PauseInfo info, CancellationToken ct);

    /// <summary>
    /// Reports the plan together with the level that was requested; the call returns nothing.
    /// </summary>
    void OnPlanned(TaskPlan plan, string requestedLevel);
}

/// <summary>
/// The three ways out of a pause: raise the cap, continue or stop.
/// </summary>
public enum PauseAction { RaiseCap, Continue, Stop }

/// <summary>O motivo da pausa.</summary>
public enum PauseKind { CapReached, NoBalance }

/// <summary>
/// Kinds of purchase button, from checkout to contacting sales.
/// </summary>
public enum PurchaseButtonKind { Checkout, ChangeNow, ChangeAtRenewal, Undo, Current, ContactSales }

/// <summary>
/// How watching a purchase ended: credited, plan only, or timed out.
/// </summary>
public enum PurchaseWatchOutcome { Credited, PlanOnly, TimedOut }

/// <summary>
/// How a turn ended, including being answered from a saved result.
/// </summary>
public enum TurnResult { Completed, ShowedSavedAnswer, Cancelled, Stopped }

public enum UltraChoice { UseUltra, UseExtremo, Cancel }
