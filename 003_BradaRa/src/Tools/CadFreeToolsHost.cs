using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using BradaRa.Agent;
using BradaRa.Agent.FreeTools;
using BradaRa.Infrastructure;

namespace BradaRa.Tools
{
    /// <summary>
    /// As Ferramentas Livres de um desenho, por cima dos mesmos comandos do chat
    /// (<see cref="CadDispatcher"/>, <see cref="CadTool"/>). Sem IA: o que o chat faz por
    /// trás, agora é um botão.
    ///
    /// A limpeza roda num único commit (um Ctrl+Z). <see cref="FreeToolsException"/> carrega aviso amigável;
    /// <see cref="ToolException"/> (o que um comando do chat recusa) vira esse aviso.
    /// </summary>
    public sealed class CadFreeToolsHost : IFreeToolsHost
    {
        private static readonly JsonElement NoArgs = JsonDocument.Parse("{}").RootElement.Clone();

        private readonly CadDispatcher _dispatcher;
        private readonly ChangeTracker _tracker;

        public CadFreeToolsHost(CadDispatcher dispatcher, ChangeTracker tracker)
        {
            _dispatcher = dispatcher;
            _tracker = tracker;
        }

        public FreeHostKind Kind => FreeHostKind.AutoCad;

        public Task<string> DiagnoseAsync(string projectKey, CancellationToken cancellationToken)
            => Run(projectKey, write: false, ctx => CadToolHost.Serialize(
                new AnalyzeDrawingHealthTool().Execute(ctx, new ToolArgs(NoArgs)), ctx.Warnings), cancellationToken);

        public Task<string> SummaryAsync(string projectKey, CancellationToken cancellationToken)
            => Run(projectKey, write: false, ctx => CadToolHost.Serialize(
                new GetDrawingInfoTool().Execute(ctx, new ToolArgs(NoArgs)), ctx.Warnings), cancellationToken);

        public Task<IReadOnlyList<RoomFact>> RoomsAsync(string projectKey, CancellationToken cancellationToken)
            => Task.FromException<IReadOnlyList<RoomFact>>(new FreeToolsException(
                "Conferir ambientes existe só no Revit."));

        public Task<string> CleanAsync(string projectKey, IReadOnlyList<string> actions, long expectedRevision,
            CancellationToken cancellationToken)
            => Run(projectKey, write: true, ctx =>
            {
                // A limpeza não tem dry-run: confere a revisão antes de mexer e, depois de
                // qualquer forma de encerramento, descarta o flag do desenho — a limpeza
                // mexe em tudo e a mensagem seguinte não pode voltar cega.
                CleanupPlan.EnsureUnchanged(FreeHostKind.AutoCad, _tracker.Revision(projectKey), expectedRevision);
                try
                {
                    using (var t = ctx.Db.TransactionManager.StartTransaction())
                    {
                        var args = JsonSerializer.SerializeToElement(new { actions = actions });
                        string report = CadToolHost.Serialize(new CleanDrawingTool().Execute(ctx, new ToolArgs(args)), ctx.Warnings);
                        t.Commit();
                        return report;
                    }
                }
                finally
                {
                    _tracker.Invalidate(projectKey);
                }
            }, cancellationToken);

        public Task<long> RevisionAsync(string projectKey, CancellationToken cancellationToken)
            => _dispatcher.InvokeAsync(_ => _tracker.Revision(projectKey), write: false, cancellationToken);

        /// <summary>
        /// Roda <paramref name="body"/> no contexto de CAD do desenho de <paramref name="projectKey"/>,
        /// pelo dispatcher do chat: confere o documento certo e converte as exceções em aviso amigável.
        /// </summary>
        private Task<string> Run(string projectKey, bool write, Func<CadContext, string> body, CancellationToken cancellationToken)
        {
            return _dispatcher.InvokeAsync(delegate(Document doc)
            {
                if (doc == null)
                    throw new FreeToolsException("Nenhum desenho aberto no AutoCAD.");
                if (ProjectRef.KeyOf(doc) != projectKey)
                    throw new FreeToolsException("O desenho ativo no AutoCAD agora é \""
                        + Path.GetFileName(doc.Name) + "\". Volte ao desenho desta aba para usar as Ferramentas.");

                try
                {
                    return body(new CadContext(doc));
                }
                catch (FreeToolsException)
                {
                    throw;
                }
                catch (ToolException ex)
                {
                    // O que um comando do chat recusa (desenho inválido, argumento fora do que
                    // ele aceita) vira o mesmo aviso amigável do painel.
                    throw new FreeToolsException(ex.Message);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    AgentLog.Error("Erro da API do AutoCAD na aba Ferramentas", ex);
                    throw new FreeToolsException("O AutoCAD recusou a operação: " + ex.Message);
                }
            }, write, cancellationToken);
        }
    }
}
