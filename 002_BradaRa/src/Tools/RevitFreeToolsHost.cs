using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BradaRa.Agent;
using BradaRa.Agent.FreeTools;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

/// <summary>
/// As Ferramentas Livres de um projeto do Revit, por cima dos mesmos comandos do chat
/// (<see cref="RevitDispatcher"/>, <see cref="RevitTool"/>). Sem IA: o que o chat faz por trás,
/// agora é um botão. <see cref="ToolException"/> vira <see cref="FreeToolsException"/>.
/// </summary>
public sealed class RevitFreeToolsHost : IFreeToolsHost
{
    private static readonly JsonElement NoArgs = JsonDocument.Parse("{}").RootElement.Clone();

    private readonly RevitDispatcher _dispatcher;
    private readonly ChangeTracker _tracker;

    public RevitFreeToolsHost(RevitDispatcher dispatcher, ChangeTracker tracker)
    {
        _dispatcher = dispatcher;
        _tracker = tracker;
    }

    public FreeHostKind Kind => FreeHostKind.Revit;

    public Task<string> DiagnoseAsync(string projectKey, CancellationToken cancellationToken)
        => Run(projectKey, ctx => RevitToolHost.Serialize(
            new AnalyzeModelHealthTool().Execute(ctx, new ToolArgs(NoArgs)), ctx.Warnings), cancellationToken);

    public Task<string> SummaryAsync(string projectKey, CancellationToken cancellationToken)
        => Run(projectKey, ctx => RevitToolHost.Serialize(
            new GetProjectInfoTool().Execute(ctx, new ToolArgs(NoArgs)), ctx.Warnings), cancellationToken);

    public Task<IReadOnlyList<RoomFact>> RoomsAsync(string projectKey, CancellationToken cancellationToken)
        => Run<IReadOnlyList<RoomFact>>(projectKey, ctx => new FilteredElementCollector(ctx.Doc)
            .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>()
            .Select(r => RoomCheck.Fact(r.Id.Value.ToString(), r.Name, r.Number, r.Level?.Name,
                Units.ToMeters(r.Level?.Elevation ?? 0), Units.SquareFeetToSquareMeters(r.Area), r.Location != null))
            .ToList(), cancellationToken);

    public Task<string> CleanAsync(string projectKey, IReadOnlyList<string> actions, long expectedRevision,
        CancellationToken cancellationToken)
        => Run(projectKey, ctx =>
        {
            // Sem dry-run: confere a revisão antes de mexer no modelo.
            CleanupPlan.EnsureUnchanged(FreeHostKind.Revit, _tracker.Revision(projectKey), expectedRevision);
            return RevitToolHost.Serialize(CleanModelTool.ExecuteAsOneStep(ctx, actions), ctx.Warnings);
        }, cancellationToken);

    public Task<long> RevisionAsync(string projectKey, CancellationToken cancellationToken)
        => _dispatcher.InvokeAsync(_ => _tracker.Revision(projectKey), cancellationToken);

    /// <summary>Roda no documento de <paramref name="projectKey"/>, pelo dispatcher do chat.</summary>
    private Task<T> Run<T>(string projectKey, Func<ToolContext, T> body, CancellationToken cancellationToken)
    {
        return _dispatcher.InvokeAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null)
                throw new FreeToolsException("Nenhum projeto aberto no Revit.");
            if (ProjectRef.KeyOf(doc) != projectKey)
                throw new FreeToolsException("O projeto ativo no Revit agora é \"" + doc.Title
                    + "\". Volte ao projeto desta aba para usar as Ferramentas.");
            try
            {
                return body(new ToolContext(app));
            }
            catch (ToolException ex)
            {
                throw new FreeToolsException(ex.Message);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                AgentLog.Error("Erro da API do Revit na aba Ferramentas", ex);
                throw new FreeToolsException("O Revit recusou a operação: " + ex.Message);
            }
        }, cancellationToken);
    }
}
