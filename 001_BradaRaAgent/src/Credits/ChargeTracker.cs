/*
 * Totals task costs in cents: closed tasks add to one sum, and the open task counts as the larger
 * of its reported spend above a base and its execution charges. BeginExecution banks the current
 * charge before a rerun, and NewTask closes the task and resets.
 */
using System;

namespace BradaRa.Agent.Credits;

/// <summary>
/// Soma o que as tarefas custaram: as já fechadas mais a corrente. A corrente vale
/// o maior entre o gasto informado (menos a base) e o cobrado nas execuções.
/// </summary>
internal sealed class ChargeTracker
{
    private long _closedTasks;
    private long _base;
    private long? _spent;
    private long _chargedBefore;
    private long _chargedNow;

    public ChargeTracker(long baseSpentCents = 0L)
    {
        _base = baseSpentCents;
    }

    /// <summary>Começa uma execução nova da mesma tarefa: o cobrado até aqui fica guardado.</summary>
    public void BeginExecution()
    {
        _chargedBefore += _chargedNow;
        _chargedNow = 0L;
    }

    public void Observe(long? taskSpentCents, long chargedInExecution)
    {
        if (taskSpentCents is { } spent)
            _spent = Math.Max(_spent ?? spent, spent);
        _chargedNow = Math.Max(_chargedNow, chargedInExecution);
    }

    private long CurrentTask =>
        Math.Max(_spent is { } spent ? spent - _base : 0L, _chargedBefore + _chargedNow);

    public long Total => _closedTasks + CurrentTask;

    /// <summary>Fecha a tarefa corrente e zera o estado para a próxima.</summary>
    public void NewTask()
    {
        _closedTasks += CurrentTask;
        _base = 0L;
        _spent = null;
        _chargedBefore = 0L;
        _chargedNow = 0L;
    }
}
