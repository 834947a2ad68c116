using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using BradaRa.Agent;

namespace BradaRa.Infrastructure
{
    // Desfaz pelo comando nativo do Revit (Desfazer, postado uma vez por transação do pedido) e
    // espera cada transação ser desfeita antes do próximo comando: o comando postado só roda
    // depois, então a confirmação dos nomes é o que garante que o próximo Desfazer parte do
    // estado certo.
    public sealed class UndoService
    {
        private readonly RevitDispatcher _dispatcher;
        private readonly ChangeTracker _tracker;

        public UndoService(RevitDispatcher dispatcher, ChangeTracker tracker)
        {
            _dispatcher = dispatcher;
            _tracker = tracker;
        }

        // Nulo quando desfez tudo; texto de aviso quando parou no meio.
        public async Task<string?> UndoAsync(RequestChanges request, CancellationToken cancellationToken)
        {
            var steps = _tracker.RemainingSteps(request);
            for (var done = 0; done < steps; done++)
            {
                if (!_tracker.CanUndo(request, out var reason))
                {
                    return reason;
                }

                var expected = _tracker.TopName(request.ProjectKey);

                // Inscreve antes de postar: o evento do desfazer pode chegar antes desta task
                // continuar.
                var undone = _tracker.WaitForUndoAsync(
                    request.ProjectKey,
                    TimeSpan.FromSeconds(90),
                    cancellationToken);

                var failure = await _dispatcher.InvokeAsync(app =>
                {
                    if (ProjectRef.KeyOf(app.ActiveUIDocument?.Document) != request.ProjectKey)
                    {
                        return $"Ative o projeto \"{request.ProjectTitle}\" no Revit para desfazer.";
                    }

                    if (!_tracker.CanUndo(request, out var reason))
                    {
                        return reason;
                    }

                    if (_tracker.TopName(request.ProjectKey) != expected)
                    {
                        return "Parei por segurança: houve outra alteração no modelo antes de " +
                               "desfazer. Para não desfazer trabalho seu, desfaça manualmente " +
                               "pela lista do botão Desfazer do Revit.";
                    }

                    var undoCommand = RevitCommandId.LookupPostableCommandId(PostableCommand.Undo);
                    if (!app.CanPostCommand(undoCommand))
                    {
                        return "O Revit não permite desfazer agora (feche diálogos ou saia do modo " +
                               "de edição).";
                    }

                    app.PostCommand(undoCommand);
                    return null;
                }, cancellationToken).ConfigureAwait(true);

                if (failure is not null)
                {
                    return failure;
                }

                try
                {
                    var names = await undone.ConfigureAwait(true);

                    // Segurança: desfez algo diferente do esperado. Para em vez de encadear
                    // desfazeres em cima do engano.
                    if (expected is null || !names.Contains(expected))
                    {
                        return $"Parei por segurança: o Revit desfez \"{string.Join(", ", names)}\", " +
                               "que não era a ação esperada. Se foi desfeito algo que você queria " +
                               "manter, use Refazer (Ctrl+Y).";
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return "O Revit não confirmou o desfazer a tempo. Confira o modelo e use Ctrl+Z se necessário.";
                }
            }

            request.Undone = true;
            return null;
        }
    }
}
