/*
 * Connects the agent's tool calls to the AutoCAD drawing. At construction it builds a table of
 * tools keyed by name, using the settings of that moment, and serializes each tool's schema into
 * the definitions sent to the model. Approval descriptions, tool execution and the per-question
 * context all reach the drawing through the dispatcher, which hands the active document, or null,
 * to a delegate. Before a modifying tool runs, PrepareUndoAsync places the request's undo mark
 * once. Run or RunAsync then check read-only mode and that the active drawing is still the
 * conversation's, wrap the tool in a tracker grouping, and turn results or exceptions into a
 * ToolOutcome. Settings are read through a delegate on every call, so mode changes apply at once,
 * but the tool set stays as it was at construction.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using BradaRa.Agent;
using BradaRa.Infrastructure;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BradaRa.Tools;

/// <summary>
/// Ligação entre o agente e o AutoCAD: expõe as ferramentas de CAD como definições para o modelo, executa as ferramentas
/// escolhidas por ele (no thread do AutoCAD, na versão certa do desenho), decide quais pedem aprovação do usuário e monta o
/// contexto que vai junto de cada pergunta.
/// </summary>
public sealed class CadToolHost : IConversationTools, IToolHost
{
    private readonly CadDispatcher _dispatcher;
    /// <summary>
    /// Invoked fresh on each call instead of being cached, so changes to read-only and approval
    /// modes take effect on the next tool call.
    /// </summary>
    private readonly Func<PluginSettings> _settings;
    private readonly ChangeTracker _tracker;
    private readonly ProjectRef _project;
    /// <summary>
    /// Keyed by CadTool.Name, the same string the model sends back as toolName.
    /// </summary>
    private readonly Dictionary<string, CadTool> _tools;

    private const string ReadOnlyModeMessage =
        "MODO SOMENTE CONSULTA ATIVO: nada foi alterado. Não tente de novo nem use outra ferramenta para contornar. " +
        "Explique ao usuário, de forma objetiva, exatamente o que você faria (objetos, camadas, quantidades, posições) " +
        "e diga que ele pode desligar \"Somente consulta\" no painel para você executar.";

    public CadToolHost(CadDispatcher dispatcher, Func<PluginSettings> settings, ChangeTracker tracker, ProjectRef project)
    {
        _dispatcher = dispatcher;
        _settings = settings;
        _tracker = tracker;
        _project = project;

        // ToDictionary throws if two tools share a name. The code tool is included only if
        // EnableCodeTool was on at this moment, and toggling the setting later neither adds nor
        // removes it.
        _tools = CreateTools(settings()).ToDictionary(t => t.Name);
        // Schemas go through the same JsonOptions used for results, so both follow the same
        // escaping rules.
        Definitions = _tools.Values.Select(t => new ToolDefinition(t.Name, t.Description, JsonSerializer.SerializeToElement(t.Schema, JsonOptions))).ToList();
    }

    public IReadOnlyList<ToolDefinition> Definitions { get; }

    /// <summary>
    /// Lazily yields a new instance of each tool on every enumeration. ExecuteAutoCadCodeTool is
    /// yielded last, and only when the setting allows it.
    /// </summary>
    public static IEnumerable<CadTool> CreateTools(PluginSettings settings)
    {
        yield return new GetDrawingInfoTool();
        yield return new ListLayersTool();
        yield return new ListDefinitionsTool();
        yield return new QueryEntitiesTool();
        yield return new GetEntityInfoTool();
        yield return new GetSelectionTool();
        yield return new AnalyzeDrawingHealthTool();

        yield return new CreateLayersTool();
        yield return new ModifyLayersTool();
        yield return new DrawLinesTool();
        yield return new DrawPolylinesTool();
        yield return new DrawCirclesTool();
        yield return new AddTextsTool();
        yield return new AddDimensionsTool();
        yield return new InsertBlocksTool();
        yield return new CreateHatchesTool();
        yield return new SetPropertiesTool();
        yield return new TransformEntitiesTool();
        yield return new DeleteEntitiesTool();
        yield return new SelectEntitiesTool();
        yield return new ZoomTool();
        yield return new CleanDrawingTool();

        yield return new CaptureViewTool();
        yield return new RenderViewTool();
        yield return new EditRenderTool();
        yield return new PlaceImageTool();

        if (settings.EnableCodeTool)
            yield return new ExecuteAutoCadCodeTool();
    }

    /// <summary>
    /// Falls back to the raw name when the tool is unknown, so callers always get a printable
    /// label.
    /// </summary>
    public string DisplayNameOf(string toolName) => _tools.TryGetValue(toolName, out var tool) ? tool.DisplayName : toolName;

    /// <summary>
    /// A null result means the call may run without asking the user. Each early return below skips
    /// approval: an unknown tool (ExecuteAsync reports that one), a read-only tool, and read-only
    /// mode, where Run refuses by itself.
    /// </summary>
    public async Task<ApprovalRequest?> GetApprovalRequestAsync(string toolName, JsonElement input, CancellationToken cancellationToken)
    {
        if (!_tools.TryGetValue(toolName, out var tool)) return null;
        var settings = _settings();
        if (tool.Risk == ToolRisk.ReadOnly) return null;
        if (settings.ReadOnlyMode) return null; // sem alterações: a própria ferramenta recusa e o agente explica no chat

        // AlwaysConfirm overrides the mode. For example, under DeletionsAndCode a Modifies tool
        // runs without asking, while a Destructive or RunsCode tool asks. Any other mode asks only
        // for AlwaysConfirm tools.
        var ask = tool.AlwaysConfirm || settings.ApprovalMode switch
        {
            ApprovalMode.EachChange => true,
            ApprovalMode.DeletionsAndCode => tool.Risk is ToolRisk.Destructive or ToolRisk.RunsCode,
            _ => false
        };
        if (!ask) return null;

        // Roda no thread do AutoCAD para ler o desenho durante a montagem da descrição
        var (title, details, code) = await _dispatcher.InvokeAsync(doc =>
        {
            var args = new ToolArgs(input);
            // If the description cannot be built, the user still gets an approval prompt, showing
            // the display name, the error and the raw arguments as pretty JSON, instead of the
            // whole call failing.
            try { return tool.DescribeForApproval(new CadContext(doc), args); }
            catch (Exception e) { return new ApprovalText(tool.DisplayName, $"(Não foi possível montar a descrição detalhada: {e.Message})\n\n{Approval.PrettyJson(args.Root)}", null); }
        }, write: false, cancellationToken).ConfigureAwait(true);

        // Only plain Modifies tools may be approved in bulk. Destructive, code-running and
        // AlwaysConfirm tools must be approved one call at a time.
        return new ApprovalRequest(title, details, code, allowBulkApproval: tool.Risk == ToolRisk.Modifies && !tool.AlwaysConfirm);
    }

    public async Task<ToolOutcome> ExecuteAsync(string toolName, JsonElement input, CancellationToken cancellationToken)
    {
        // An unknown name comes back as an error outcome for the model rather than as an
        // exception.
        if (!_tools.TryGetValue(toolName, out var tool))
            return ToolOutcome.Error($"Ferramenta desconhecida: {toolName}.");

        // Ferramenta assíncrona (renderização): roda no ambiente assíncrono dela, com os seus próprios acessos ao AutoCAD
        if (tool is AsyncCadTool asyncTool)
            return await RunAsync(asyncTool, input, cancellationToken).ConfigureAwait(true);

        // Ferramentas que alteram o desenho: garante antes a marca de retrocesso da solicitação
        if (tool.Risk != ToolRisk.ReadOnly && !_settings().ReadOnlyMode)
            await PrepareUndoAsync(cancellationToken).ConfigureAwait(true);

        // Whether the write lock is taken depends on NeedsWriteLock, which is separate from Risk.
        return await _dispatcher.InvokeAsync(doc => Run(tool, doc, input), tool.NeedsWriteLock, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Coloca a marca de retrocesso de uma solicitação (e fecha o comando anônimo de segurança, se for a primeira) assim que ela começa a alterar o desenho.</summary>
    private async Task PrepareUndoAsync(CancellationToken cancellationToken)
    {
        // All of this runs on the UI thread. The checks below make the mark placement happen at
        // most once per request.
        await _dispatcher.OnUiAsync(async () =>
        {
            var request = _tracker.ActiveRequest;
            // Skipped when there is no active request, when the request belongs to another
            // drawing, when the mark is already placed, or when an earlier attempt recorded a
            // problem.
            if (request is null || request.ProjectKey != _project.Key || request.UndoMarkPlaced || request.UndoMarkProblem is not null)
                return true;

            // Só quando o desenho está sem alterações pendentes (antes de qualquer ferramenta desta solicitação começar), para
            // que o comando anônimo do "desfazer" seja fechado antes da primeira alteração, nunca depois dentro dela.
            await _dispatcher.WaitIdleAsync(cancellationToken).ConfigureAwait(true);
            // The active document is checked again after the idle wait, because the user may have
            // switched drawings while it waited.
            if (AcadApp.DocumentManager.MdiActiveDocument is { } doc && ProjectRef.KeyOf(doc) == _project.Key)
                await _tracker.EnsureUndoMarkAsync(doc, request).ConfigureAwait(true);
            return true;
        }).ConfigureAwait(true);
    }

    /// <summary>Uma ferramenta assíncrona (render de imagem), no ambiente próprio: entre as chamadas de AutoCAD ele se liberta, e o painel fica livre; o comando de agrupamento no desenho acompanha o retrocesso como as outras ferramentas de alteração.</summary>
    private async Task<ToolOutcome> RunAsync(AsyncCadTool tool, JsonElement input, CancellationToken cancellationToken)
    {
        // Async tools never pass through Run, so read-only mode has to be enforced here too.
        if (tool.Risk != ToolRisk.ReadOnly && _settings().ReadOnlyMode)
            return ToolOutcome.Error(ReadOnlyModeMessage);

        // The callback given to the context is the tool's only way into the drawing. On every call
        // it prepares undo when writing, checks again that a document is open and that it is this
        // conversation's drawing, and groups the work under the tool's name.
        var context = new AsyncCadContext(_settings(), _project.Title, async (write, body, token) =>
        {
            if (write)
                await PrepareUndoAsync(token).ConfigureAwait(true);
            return await _dispatcher.InvokeAsync(doc =>
            {
                // ToolExceptions thrown here reach the tool, and if it does not catch them, the
                // handler below turns them into an error outcome.
                if (doc is null) throw new ToolException("Nenhum desenho aberto no AutoCAD.");
                var wrong = WrongProject(doc);
                if (wrong is not null) throw new ToolException(wrong);
                using var grouping = _tracker.BeginTool(doc, tool.DisplayName);
                return body(new CadContext(doc));
            }, write: write, token).ConfigureAwait(true);
        });

        try
        {
            // context.Warnings gathers warnings from every callback the tool made, not only the
            // last one.
            return ToOutcome(await tool.ExecuteAsync(context, new ToolArgs(input), cancellationToken).ConfigureAwait(true), context.Warnings);
        }
        catch (OperationCanceledException) { throw; }
        catch (ToolException e) { return ToolOutcome.Error(e.Message + WarningsSuffix(context.Warnings)); }
        catch (GeminiException e) { AgentLog.Error("Render em " + tool.Name + ": " + e.Message, null); return ToolOutcome.Error(e.Message + WarningsSuffix(context.Warnings)); }
        catch (Autodesk.AutoCAD.Runtime.Exception e)
        {
            AgentLog.Error($"Erro da API do AutoCAD em {tool.Name}", e);
            return ToolOutcome.Error($"Erro do AutoCAD ({e.ErrorStatus}): {e.Message}" + WarningsSuffix(context.Warnings));
        }
        catch (Exception e) { AgentLog.Error($"Exceção em {tool.Name}", e); return ToolOutcome.Error($"{e.GetType().Name}: {e.Message}" + WarningsSuffix(context.Warnings)); }
    }

    /// <summary>
    /// Checks run in this order: missing document, read-only mode, wrong drawing. Only then does
    /// the tool execute.
    /// </summary>
    private ToolOutcome Run(CadTool tool, Document? doc, JsonElement input)
    {
        var ctx = new CadContext(doc);
        var isWrite = tool.Risk != ToolRisk.ReadOnly;

        if (tool.RequiresDocument && doc is null)
            return ToolOutcome.Error("Nenhum desenho aberto no AutoCAD. Peça ao usuário para abrir ou criar um desenho.");

        if (isWrite && _settings().ReadOnlyMode)
            return ToolOutcome.Error(ReadOnlyModeMessage);

        // A read-only tool that does not require a document skips the drawing check, so it can run
        // against whatever drawing is active.
        if (doc is not null && (tool.RequiresDocument || isWrite) && WrongProject(doc) is { } wrong)
            return ToolOutcome.Error(wrong);

        try
        {
            object result;
            // A null using target is legal in C#, so grouping happens only when a document exists.
            using (doc is not null ? _tracker.BeginTool(doc, tool.DisplayName) : null)
                result = tool.Execute(ctx, new ToolArgs(input));

            return ToOutcome(result, ctx.Warnings);
        }
        catch (ToolException e) { return ToolOutcome.Error(e.Message + WarningsSuffix(ctx.Warnings)); }
        catch (Autodesk.AutoCAD.Runtime.Exception e)
        {
            AgentLog.Error($"Erro da API do AutoCAD em {tool.Name}", e);
            return ToolOutcome.Error($"Erro do AutoCAD ({e.ErrorStatus}): {e.Message}. Nada foi gravado nesta chamada.{WarningsSuffix(ctx.Warnings)}");
        }
        catch (Exception e)
        {
            AgentLog.Error($"Exceção em {tool.Name}", e);
            return ToolOutcome.Error($"{e.GetType().Name}: {e.Message}" + WarningsSuffix(ctx.Warnings));
        }
    }

    /// <summary>
    /// Esta conversa é amarrada a um desenho, e todas as ferramentas a encaminham sempre ao AutoCAD: se o usuário trocou o
    /// desenho ativo (ou se o desenho da conversa foi fechado), o código executaria no outro, o que faz pedidos seguidos
    /// misturarem desenhos. Nesse caso nada é executado e o usuário é avisado, em vez de retornar erro técnico ao modelo.
    /// </summary>
    private string? WrongProject(Document doc) => ProjectRef.KeyOf(doc) == _project.Key
        ? null
        : $"O desenho ativo no AutoCAD agora é \"{Path.GetFileName(doc.Name)}\", mas esta conversa é do desenho \"{_project.Title}\". " +
          "Nada foi executado. Peça ao usuário para voltar ao desenho correto.";

    /// <summary>
    /// Image results are split so the JSON carries only image.Data and the images travel as
    /// attachments.
    /// </summary>
    private static ToolOutcome ToOutcome(object? result, List<string> warnings) => result is ImageToolResult image
        ? ToolOutcome.Ok(Serialize(image.Data, warnings), image.Images)
        : ToolOutcome.Ok(Serialize(result, warnings));

    /// <summary>
    /// Serialization never throws. If a result cannot be serialized, it becomes a string holding
    /// the error message and the result's ToString.
    /// </summary>
    internal static string Serialize(object? result, List<string> warnings)
    {
        JsonNode? node;
        try { node = JsonSerializer.SerializeToNode(result, JsonOptions); }
        catch (Exception e) { node = JsonValue.Create($"(resultado não serializável: {e.Message}) {result}"); }

        if (warnings.Count > 0)
        {
            // Duplicate warnings are removed. With result 5 and warnings ["a","a"], the output is
            // {"result":5,"autocad_warnings":["a"]}. An object result gets the array as an extra
            // property instead.
            var array = new JsonArray(warnings.Distinct().Select(w => JsonValue.Create(w)).ToArray<JsonNode?>());
            if (node is JsonObject obj) obj["autocad_warnings"] = array;
            else node = new JsonObject { ["result"] = node, ["autocad_warnings"] = array };
        }

        // If there are no warnings and the result is null, the node is null and the literal text
        // "null" is returned.
        return node?.ToJsonString(JsonOptions) ?? "null";
    }

    /// <summary>
    /// Formats the same deduplicated warnings as a trailing line for error messages, or an empty
    /// string when there are none.
    /// </summary>
    private static string WarningsSuffix(List<string> warnings) => warnings.Count > 0
        ? "\nAvisos: " + string.Join("; ", warnings.Distinct())
        : string.Empty;

    /// <summary>
    /// Builds the tagged context block as a read-only dispatch. The drawing and approval lines come
    /// first and are written even when no document is open.
    /// </summary>
    public Task<string> GetContextAsync(CancellationToken cancellationToken) => _dispatcher.InvokeAsync(doc =>
    {
        var sb = new StringBuilder("<autocad_context>\n");
        var settings = _settings();
        sb.AppendLine($"desenho_da_conversa: \"{_project.Title}\"");
        if (settings.ReadOnlyMode)
            sb.AppendLine("modo: SOMENTE CONSULTA (alterações bloqueadas; apenas descreva o que faria)");
        else
            sb.AppendLine("aprovacao: " + settings.ApprovalMode switch
            {
                ApprovalMode.EachChange => "o usuário aprova cada alteração antes da execução",
                ApprovalMode.DeletionsAndCode => "o usuário aprova exclusões, limpezas e código",
                _ => "automática (só limpezas pedem aprovação)"
            });

        if (doc is null)
        {
            sb.AppendLine("documento: nenhum desenho aberto");
        }
        else
        {
            var db = doc.Database;
            sb.AppendLine($"documento: \"{Path.GetFileName(doc.Name)}\" ({(doc.IsNamedDrawing ? "salvo em " + doc.Name : "ainda não salvo")}{(doc.IsReadOnly ? ", somente leitura" : "")})");
            sb.AppendLine($"unidades: {Cad.UnitsName(db.Insunits)} (INSUNITS {(int)db.Insunits}); ângulos nas ferramentas em graus");
            AppendContextDetails(sb, doc, db);
        }

        sb.Append("</autocad_context>");
        return sb.ToString();
    }, write: false, cancellationToken);

    /// <summary>
    /// Any failure is logged and swallowed, so the context keeps whatever lines were appended
    /// before the failure.
    /// </summary>
    private static void AppendContextDetails(StringBuilder sb, Document doc, Autodesk.AutoCAD.DatabaseServices.Database db)
    {
        try
        {
            var spaceName = Convert.ToString(AcadApp.GetSystemVariable("CTAB")) ?? "Model";
            // TileMode true means the Model tab is current. On a layout, CVPORT 1 is the paper
            // space viewport, and any other value means a model viewport is active.
            var model = db.TileMode;
            var cvport = Convert.ToInt32(AcadApp.GetSystemVariable("CVPORT"));
            sb.AppendLine(model ? "espaco_atual: Model"
                : cvport == 1 ? $"espaco_atual: layout \"{spaceName}\" (espaço do papel)"
                : $"espaco_atual: layout \"{spaceName}\", dentro de uma viewport (Model)");

            sb.AppendLine($"camada_atual: \"{Cad.CurrentLayerName(db)}\"");
            // Has its own try block, so a missing annotation scale drops only this line and the
            // view and selection lines are still written.
            try { sb.AppendLine($"escala_de_anotacao: {db.Cannoscale.Name}"); } catch { /* sem escala definida */ }

            using (var view = doc.Editor.GetCurrentView())
            {
                var dir = view.ViewDirection.GetNormal();
                // Reported as plan view only when the view direction points along positive Z.
                // Looking straight up from below counts as 3D.
                sb.AppendLine(dir.IsParallelTo(Autodesk.AutoCAD.Geometry.Vector3d.ZAxis) && dir.Z > 0
                    ? "vista: planta (vista de cima)"
                    : $"vista: 3D (direção {Cad.R(dir.X, 2)}, {Cad.R(dir.Y, 2)}, {Cad.R(dir.Z, 2)}{(view.PerspectiveEnabled ? ", perspectiva" : "")})");
            }

            // Só a seleção implícita (PICKFIRST/grips).
            var implied = doc.Editor.SelectImplied();
            // A failed or empty implied selection becomes an empty array. At most 20 handles are
            // listed, followed by "..." when there are more.
            var selected = implied.Status == PromptStatus.OK && implied.Value is not null ? implied.Value.GetObjectIds() : [];
            sb.AppendLine(selected.Length > 0
                ? $"selecao: {selected.Length} objeto(s), handles {string.Join(", ", selected.Take(20).Select(Cad.H))}{(selected.Length > 20 ? " ..." : "")}"
                : "selecao: nenhuma");
        }
        catch (Exception e) { AgentLog.Error("Falha ao montar o contexto do AutoCAD", e); }
    }

    /// <summary>
    /// Relaxed escaping keeps accented text readable in the JSON. Named float literals let NaN and
    /// Infinity serialize as strings instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}
