/*
 * Asks the server for a simulated task cost and answers null, not an exception, when the call is
 * superseded, cancelled or fails. Each call makes its own linked token the latest and cancels the
 * previous one, then waits out Debounce. It then holds a one-slot semaphore and pads the wait so
 * API calls start at least MinInterval apart on the injected clock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BradaRa.Agent.Account;

namespace BradaRa.Agent.Credits;

/// <summary>
/// Mostra o custo do que o usuário acabou de colar ANTES de mandar.
///
/// O pedido vai ao servidor marcado como simulado: a prévia só informa, nunca
/// cobra nem bloqueia.
///
/// Três contenções, cada uma com um papel:
/// <list type="bullet">
/// <item>debounce — a pausa de digitação precisa durar antes de virar pedido;</item>
/// <item>cooperativo — pedido novo cancela o anterior na hora;</item>
/// <item>mínimo entre chamadas — sem freio o usuário esgota a cota da conta.</item>
/// </list>
/// </summary>
public sealed class PlanPreview
{
    private readonly ICreditsApi _api;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// One API call at a time; _lastCall is read and written only while this is held.
    /// </summary>
    private readonly SemaphoreSlim _inFlight = new(1, 1);
    private readonly object _gate = new();
    private CancellationTokenSource? _latest;
    /// <summary>
    /// MinValue means no call yet, so the first request skips the interval wait.
    /// </summary>
    private DateTimeOffset _lastCall = DateTimeOffset.MinValue;

    public PlanPreview(ICreditsApi api, Func<DateTimeOffset> clock)
    {
        _api = api;
        _clock = clock;
    }

    /// <summary>Pausa antes de virar pedido.</summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(600);

    /// <summary>Intervalo mínimo entre duas chamadas.</summary>
    public TimeSpan MinInterval { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Custo da tarefa ainda não enviada, ou nulo quando não vale perguntar.
    /// <para>
    /// <b>Nulo é o normal</b>, não o erro: cobre o cancelamento por um pedido
    /// mais novo e também a indisponibilidade da rede — a prévia só informa,
    /// jamais bloqueia.
    /// </para>
    /// <para>
    /// <paramref name="build"/> é chamado <b>depois</b> da cadência
    /// (<see cref="MinInterval"/>): ele captura o que a colagem contém <i>agora</i>.
    /// </para>
    /// </summary>
    public async Task<TaskPlan?> RequestAsync(Func<PlanRequest> build, CancellationToken ct)
    {
        var mine = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_gate)
        {
            // Cancelling the older source makes its pending delay, semaphore wait or API call
            // throw, so that call ends with null.
            _latest?.Cancel();
            _latest = mine;
        }

        try
        {
            await Task.Delay(Debounce, mine.Token).ConfigureAwait(false);

            // Um pedido por vez. _lastCall é tocado SÓ aqui, com o semáforo na
            // mão: é o que deixa a cadência valer para todos os pedidos.
            await _inFlight.WaitAsync(mine.Token).ConfigureAwait(false);
            try
            {
                // Example: last call at 10:00:00, interval 3 s and clock 10:00:01.5 give a 1.5 s
                // wait; past 10:00:03 the result is negative and no wait happens.
                var wait = _lastCall == DateTimeOffset.MinValue ? TimeSpan.Zero : _lastCall + MinInterval - _clock();
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, mine.Token).ConfigureAwait(false);
                mine.Token.ThrowIfCancellationRequested();

                // Constrói só agora: o que está na colagem quando a rajada acaba.
                var req = build() with { Simulate = true };
                // Stamped before the await, so the interval counts from when the call starts.
                _lastCall = _clock();
                var plan = await _api.PlanAsync(req, mine.Token).ConfigureAwait(false);
                return mine.IsCancellationRequested ? null : plan;
            }
            finally
            {
                _inFlight.Release();
            }
        }
        catch (OperationCanceledException)
        {
            return null;                            // colar de novo, digitar de novo
        }
        catch (Exception ex)
        {
            // A prévia é informativa; nunca há cobrança nem lançamento aqui.
            AgentLog.Info("prévia do custo indisponível: " + ex.Message);
            return null;
        }
        finally
        {
            lock (_gate)
                if (ReferenceEquals(_latest, mine)) _latest = null;
            mine.Dispose();
        }
    }
}
