/*
 * How a paid turn ended, with the plan it ran under, what it spent and the balance last seen.
 */
using BradaRa.Agent.Account;
using BradaRa.Agent.History;

namespace BradaRa.Agent.Credits;

/// <summary>Fim de um turno pago: resultado, plano, gasto, saldo e a resposta guardada, quando houve.</summary>
public sealed record TurnOutcome(
    TurnResult Result,
    TaskPlan? Plan,
    long SpentCents,
    long? BalanceCents,
    SavedAnswer? SavedAnswer);
