using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using BradaRa.Agent;

namespace BradaRa.Infrastructure;

/// <summary>
/// Desfaz, de verdade, as mudanças que o assistente fez no desenho. Roda dentro de
/// <c>ExecuteInCommandContextAsync</c>: o U do AutoCAD pede entradas durante o
/// recolhimento final e esse contexto é o que permite que ele as espere. Depois confere
/// o que de fato voltou e diz o resultado.
/// </summary>
public sealed class UndoService
{
    private readonly CadDispatcher _dispatcher;
    private readonly ChangeTracker _tracker;

    public UndoService(CadDispatcher dispatcher, ChangeTracker tracker)
    {
        _dispatcher = dispatcher;
        _tracker = tracker;
    }

    public Task<string> UndoAsync(RequestChanges request, CancellationToken cancellationToken) =>
        _dispatcher.OnUiAsync(async () =>
        {
            if (!_tracker.CanUndo(request, out var denied)) return denied!;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (ProjectRef.KeyOf(doc) != request.ProjectKey)
                return $"Ative o desenho \"{request.ProjectTitle}\" no AutoCAD para desfazer.";

            await _dispatcher.WaitIdleAsync(cancellationToken).ConfigureAwait(true);
            if (!_tracker.CanUndo(request, out denied)) return denied!;
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != doc)
                return $"Ative o desenho \"{request.ProjectTitle}\" no AutoCAD para desfazer.";

            var backs = _tracker.BacksNeeded(request);
            if (backs <= 0)
                return "A marca do início deste pedido não está mais no histórico do AutoCAD. Use U (ou "
                       + "Ctrl+Z).";

            // De agora em diante, qualquer U do usuário passa a ser LOCAL ao segmento dele:
            // o AutoCAD pode não apagar do histórico nem quando o intervalo é desfeito,
            // então o ciclo antigo deste pedido poderia alcançar e desfazer o que o usuário
            // fez depois de ter dito "deixa assim".
            request.UndoAttempted = true;

            try
            {
                // Esse contexto roda assíncrono, espera o recolhimento final e FECHA o
                // segmento do U do assistente.
                await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .ExecuteInCommandContextAsync(async _ =>
                    {
                        try
                        {
                            _tracker.OwnOperation = true;
                            for (int i = 0; i < backs; i++)
                                await doc.Editor.CommandAsync("_.UNDO", "_Back");
                        }
                        finally
                        {
                            _tracker.OwnOperation = false;
                        }
                    }, null);
            }
            catch (System.Exception ex)
            {
                AgentLog.Error("Falha ao desfazer o pedido", ex);
                _tracker.Invalidate(request.ProjectKey);
                return "O AutoCAD não terminou de desfazer (" + ex.Message
                       + "). Confira o desenho: se algo foi desfeito por engano, use REDO; se faltou "
                       + "desfazer algo, use U (ou Ctrl+Z).";
            }

            _tracker.OnUndone(request);
            return Verify(doc, request);
        });

    /// <summary>Relê os objetos mudados: dizer "foi desfeito" com a cara do AutoCAD
    /// olhando o contrário seria pior que dizer para o usuário conferir.</summary>
    private static string? Verify(Document doc, RequestChanges request)
    {
        int stillThere = 0, stillGone = 0;
        try
        {
            using (doc.LockDocument(DocumentLockMode.Read, "BRADARA", "BRADARA", false))
            {
                var db = doc.Database;
                foreach (long h in request.Added.Take(5000))
                    if (db.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(h), out var id)
                        && !id.IsNull && !id.IsErased)
                        stillThere++;
                foreach (long h in request.Deleted.Take(5000))
                    if (!db.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(h), out var id)
                        || id.IsNull || id.IsErased)
                        stillGone++;
            }
        }
        catch (System.Exception ex)
        {
            AgentLog.Error("Falha ao conferir o desfazer", ex);
            return "O AutoCAD voltou ao início do pedido, mas não foi possível conferir o resultado. "
                   + "Confira o desenho.";
        }

        if (stillThere == 0 && stillGone == 0) return null;

        return $"O AutoCAD voltou ao início do pedido, mas {stillThere} objeto(s) criado(s) ainda existem "
               + $"e {stillGone} excluído(s) não voltaram. Confira o desenho; se algo foi desfeito por engano, "
               + "use REDO.";
    }
}
