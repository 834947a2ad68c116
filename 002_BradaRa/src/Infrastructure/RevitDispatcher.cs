using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using BradaRa.Agent;

namespace BradaRa.Infrastructure
{
    /// <summary>
    /// Executa trabalho no contexto da API do Revit.
    /// O Revit só permite tocar no modelo na sua thread de UI; código vindo
    /// do network layer tem de passar por aqui via <see cref="ExternalEvent"/>.
    /// </summary>
    public sealed class RevitDispatcher : IExternalEventHandler
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();
        private ExternalEvent _event;

        public void Initialize()
        {
            if (_event == null) _event = ExternalEvent.Create(this);
        }

        public Task<T> InvokeAsync<T>(Func<UIApplication, T> func, CancellationToken cancellationToken)
        {
            if (_event == null) throw new InvalidOperationException("Dispatcher do Revit não inicializado.");

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Se o pedido for cancelado antes de o Revit ir buscar a ação à sua fila,
            // descartamos quando lá chegar — nunca executada sem resposta a aguardar.
            var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            _queue.Enqueue(app =>
            {
                // Liberta o registo do cancelamento assim que o Revit pega na ação.
                registration.Dispose();
                if (tcs.Task.IsCompleted) return;
                try { tcs.TrySetResult(func(app)); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });

            // Se o Revit recusar o pedido, a tarefa falha em vez de ficar à espera para sempre.
            if (_event.Raise() == ExternalEventRequest.Denied)
            {
                AgentLog.Error("ExternalEvent.Raise negado pelo Revit.", null);
                tcs.TrySetException(new InvalidOperationException(
                    "O Revit recusou a execução (ExternalEvent negado). Feche diálogos abertos e tente novamente."));
            }

            return tcs.Task;
        }

        public void Execute(UIApplication app)
        {
            while (_queue.TryDequeue(out var action)) action(app);
        }

        public string GetName() => "Obmetra";
    }
}
