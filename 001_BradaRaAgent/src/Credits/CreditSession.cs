namespace BradaRa.Agent.Credits;

/// <summary>
/// A request that stopped on a spending limit or balance, so its work can be
/// carried on once the user decides.
/// </summary>
/// <param name="Kind">Which choice applies to this stop.</param>
/// <param name="TaskId">The task the work belongs to, when there is one.</param>
/// <param name="SpentCents">What the request had spent when it stopped.</param>
/// <param name="CapCents">The cap or budget remainder that was reached.</param>
/// <param name="EstimateMoreCents">What it reckoned it still needed.</param>
/// <param name="BalanceCents">What the account holds, so the message can say so.</param>
/// <param name="Message">The wording for the stop, in plain Portuguese.</param>
/// <param name="AtUltraMaximum">True when the task's total has already reached the
/// ultra-maximum safeguard.</param>
/// <param name="CapRaised">True when the per-task cap has been raised once for
/// this stop.</param>
public sealed record PauseInfo(
    PauseKind Kind,
    Guid? TaskId,
    long SpentCents,
    long CapCents,
    long EstimateMoreCents,
    long? BalanceCents,
    string Message,
    bool AtUltraMaximum = false,
    bool CapRaised = false);

/// <summary>
/// What the user chose in answer to a stop.
/// </summary>
/// <param name="Action">Carry on, raise, or give up.</param>
/// <param name="RaiseCents">The new cap when the action raises it; ignored otherwise.</param>
public sealed record PauseChoice(PauseAction Action, long RaiseCents = 0);

/// <summary>One packet row for the lot listing. Host-neutral presentation data.</summary>
public sealed record LotRow(string Label, string Amount, string Expires);
