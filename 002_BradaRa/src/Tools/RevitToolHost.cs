/*
 * Routes the agent's tool calls to Revit tools. It builds a registry keyed by tool name and the
 * tool definitions once, decides whether a call needs a user approval card, and then executes the
 * call. Synchronous tools run inside one dispatcher call through Run. AsyncRevitTool instances run
 * through RunAsync and reach Revit through the EnterRevit and exit callbacks they are given. Both
 * paths block model-changing tools in read-only mode, check the active document against the
 * conversation's project, set the tracker's ExecutingTool flag around Revit work, and turn
 * exceptions into error outcomes that carry any Revit warnings. GetContextAsync builds a tagged
 * text snapshot of the Revit state for the agent.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Autodesk.Revit.UI;
using BradaRa.Agent;
using BradaRa.Infrastructure;

namespace BradaRa.Tools;

public sealed class RevitToolHost : IConversationTools, IToolHost
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Both Run and RunAsync return this as the error when a non-read-only tool is blocked, so the
    /// model describes the change instead of retrying it.
    /// </summary>
    private const string ReadOnlyModeMessage =
        "MODO SOMENTE CONSULTA ATIVO: nada foi alterado. Não tente de novo nem use outra ferramenta para contornar. " +
        "Explique ao usuário, de forma objetiva, exatamente o que você faria (elementos, tipos, quantidades, posições) " +
        "e diga que ele pode desligar \"Somente consulta\" no painel para você executar.";

    private readonly RevitDispatcher _dispatcher;
    /// <summary>
    /// This is a function rather than a value, so each call sees the current read-only and approval
    /// settings without rebuilding the host.
    /// </summary>
    private readonly Func<PluginSettings> _settings;
    private readonly ChangeTracker _tracker;
    private readonly ProjectRef _project;
    /// <summary>
    /// ToDictionary throws on duplicate keys, so every tool Name must be unique.
    /// </summary>
    private readonly Dictionary<string, RevitTool> _tools;

    public RevitToolHost(
        RevitDispatcher dispatcher,
        Func<PluginSettings> settings,
        ChangeTracker tracker,
        ProjectRef project)
    {
        _dispatcher = dispatcher;
        _settings = settings;
        _tracker = tracker;
        _project = project;
        // The tool set comes from the settings at construction time. Toggling EnableCodeTool
        // afterwards does not add the code tool to this host or remove it.
        _tools = CreateTools(settings()).ToDictionary(t => t.Name);
        // ToList serializes every schema once here, instead of on each read of Definitions.
        Definitions = _tools.Values
            .Select(t => new ToolDefinition(
                t.Name, t.Description, JsonSerializer.SerializeToElement(t.Schema, JsonOptions)))
            .ToList();
    }

    public IReadOnlyList<ToolDefinition> Definitions { get; }

    /// <summary>
    /// This is a lazy iterator, and each enumeration creates new tool instances.
    /// </summary>
    public static IEnumerable<RevitTool> CreateTools(PluginSettings settings)
    {
        yield return new GetProjectInfoTool();
        yield return new ListLevelsTool();
        yield return new ListTypesTool();
        yield return new QueryElementsTool();
        yield return new GetElementInfoTool();
        yield return new GetSelectionTool();
        yield return new ListViewsTool();
        yield return new AnalyzeModelHealthTool();
        yield return new CreateLevelsTool();
        yield return new CreateGridsTool();
        yield return new CreateWallsTool();
        yield return new CreateFloorTool();
        yield return new CreateCeilingTool();
        yield return new CreateRoofTool();
        yield return new PlaceFamilyInstancesTool();
        yield return new CreateBeamsTool();
        yield return new CreateRoomsTool();
        yield return new CreateViewsTool();
        yield return new CreateSheetTool();
        yield return new CreateScheduleTool();
        yield return new OpenViewTool();
        yield return new SetParametersTool();
        yield return new TransformElementsTool();
        yield return new DeleteElementsTool();
        yield return new SelectElementsTool();
        yield return new CleanModelTool();
        yield return new CaptureViewTool();
        yield return new RenderViewTool();
        yield return new EditRenderTool();
        yield return new PlaceImageTool();
        // ExecuteRevitCodeTool is only offered, and only callable, when the settings enable it.
        if (settings.EnableCodeTool)
        {
            yield return new ExecuteRevitCodeTool();
        }
    }

    /// <summary>Nome amigável de uma ferramenta (para o painel); devolve o próprio nome se desconhecida.</summary>
    public string DisplayNameOf(string toolName) =>
        _tools.TryGetValue(toolName, out var tool) ? tool.DisplayName : toolName;

    /// <summary>
    /// A null result means no approval card is shown. Unknown tool names also return null here;
    /// ExecuteAsync later reports them as errors.
    /// </summary>
    public async Task<ApprovalRequest?> GetApprovalRequestAsync(
        string toolName, JsonElement input, CancellationToken cancellationToken)
    {
        if (!_tools.TryGetValue(toolName, out var tool) || tool.Risk == ToolRisk.ReadOnly)
        {
            return null;
        }
        var settings = _settings();
        // Modo somente-consulta: nada será executado, então não há o que aprovar — a
        // ferramenta devolve o resumo do que faria, direto ao chat.
        if (settings.ReadOnlyMode)
        {
            return null;
        }

        // AlwaysConfirm overrides the mode. For example, a Modifies tool under DeletionsAndCode
        // needs approval only if it has AlwaysConfirm, and any unlisted mode approves nothing
        // else.
        var needsApproval = tool.AlwaysConfirm
            || settings.ApprovalMode switch
            {
                ApprovalMode.EachChange => true,
                ApprovalMode.DeletionsAndCode => tool.Risk is ToolRisk.Destructive or ToolRisk.RunsCode,
                _ => false,
            };
        if (!needsApproval)
        {
            return null;
        }

        // The description is built through the dispatcher with a fresh ToolContext because it
        // reads the Revit application. Any exception is caught and turned into a fallback card
        // that shows the pretty-printed input.
        var described = await _dispatcher.InvokeAsync(app =>
        {
            var args = new ToolArgs(input);
            try
            {
                return tool.DescribeForApproval(new ToolContext(app), args);
            }
            catch (Exception e)
            {
                // Nunca bloqueia o agente por causa do resumo do cartão.
                return new ApprovalText(tool.DisplayName,
                    $"(Não foi possível montar a descrição detalhada: {e.Message})\n\n{Approval.PrettyJson(args.Root)}");
            }
        }, cancellationToken).ConfigureAwait(true);

        // Bulk approval is allowed only for plain Modifies tools. Destructive tools, code tools
        // and always-confirm tools must be approved one call at a time.
        return new ApprovalRequest(
            described.Title,
            described.Details,
            described.Code,
            allowBulkApproval: tool.Risk == ToolRisk.Modifies && !tool.AlwaysConfirm);
    }

    public async Task<ToolOutcome> ExecuteAsync(string toolName, JsonElement input, CancellationToken cancellationToken)
    {
        // An unknown tool name becomes an error outcome rather than an exception, so the agent can
        // recover from it.
        if (!_tools.TryGetValue(toolName, out var tool))
        {
            return ToolOutcome.Error($"Ferramenta desconhecida: {toolName}.");
        }

        // Async tools are not wrapped in a single dispatcher call; they receive the dispatcher
        // through their context.
        if (tool is AsyncRevitTool asyncTool)
        {
            return await RunAsync(asyncTool, input, cancellationToken).ConfigureAwait(true);
        }

        return await _dispatcher.InvokeAsync(app => Run(tool, app, input), cancellationToken).ConfigureAwait(true);
    }

    // Caminho das ferramentas assíncronas: o trabalho no Revit entra por EnterRevit
    // (que checa o projeto e liga ExecutingTool), e a ação de saída desliga ExecutingTool.
    private async Task<ToolOutcome> RunAsync(
        AsyncRevitTool tool, JsonElement input, CancellationToken cancellationToken)
    {
        // This is checked before any context exists, so a blocked tool does no Revit work at all.
        if (tool.Risk != ToolRisk.ReadOnly && _settings().ReadOnlyMode)
        {
            return ToolOutcome.Error(ReadOnlyModeMessage);
        }

        // The entry hook is EnterRevit and the exit hook clears ExecutingTool. This method never
        // resets the flag itself; only the exit callback does.
        var context = new AsyncToolContext(_dispatcher, _settings(), EnterRevit, () => _tracker.ExecutingTool = false);
        try
        {
            // The warnings gathered by the context are merged into the JSON result.
            return ToOutcome(await tool.ExecuteAsync(context, new ToolArgs(input), cancellationToken)
                .ConfigureAwait(true), context.Warnings);
        }
        catch (OperationCanceledException)
        {
            // Because this catch comes before the general Exception handler, cancellation is not
            // reported as a tool failure.
            throw; // o cancelamento segue para o chamador e não vira erro da ferramenta
        }
        catch (ToolException e)
        {
            // A ToolException message is meant for the model, so it is returned without the type
            // name and is not logged. This includes the project mismatch message thrown by
            // EnterRevit.
            return ToolOutcome.Error(e.Message + WarningsSuffix(context.Warnings));
        }
        catch (GeminiException e)
        {
            // Falha do Gemini — a própria mensagem já traz o diagnóstico, sem o prefixo de "tipo de exceção".
            AgentLog.Error($"Render em {tool.Name}: {e.Message}");
            return ToolOutcome.Error(e.Message + WarningsSuffix(context.Warnings));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            AgentLog.Error($"Erro da API do Revit em {tool.Name}", e);
            // The exception type name is included so the model can tell which Revit API failure
            // occurred.
            return ToolOutcome.Error($"Erro da API do Revit ({e.GetType().Name}): {e.Message}"
                + WarningsSuffix(context.Warnings));
        }
        catch (Exception e)
        {
            AgentLog.Error($"Exceção em {tool.Name}", e);
            return ToolOutcome.Error($"{e.GetType().Name}: {e.Message}" + WarningsSuffix(context.Warnings));
        }
    }

    // Resultado ImageToolResult é roteado com imagens e JSON separados.
    private static ToolOutcome ToOutcome(object? result, List<string> warnings) =>
        result is ImageToolResult image
            ? ToolOutcome.Ok(Serialize(image.Data, warnings), image.Images)
            : ToolOutcome.Ok(Serialize(result, warnings));

    /// <summary>
    /// Runs inside the dispatcher call. The checks run in this order: missing document, then
    /// read-only mode, then project guard. So with no document open, a tool that needs one gets the
    /// document error even in read-only mode.
    /// </summary>
    private ToolOutcome Run(RevitTool tool, UIApplication app, JsonElement input)
    {
        var context = new ToolContext(app);
        if (tool.RequiresDocument && context.UiDoc is null)
        {
            return ToolOutcome.Error("Nenhum documento aberto no Revit. Peça ao usuário para abrir ou criar um projeto.");
        }
        // Camada de segurança, independente da sugestão no system prompt: com o modo
        // somente-consulta ligado, nenhuma ferramenta que altera o modelo é executada.
        if (tool.Risk != ToolRisk.ReadOnly && _settings().ReadOnlyMode)
        {
            return ToolOutcome.Error(ReadOnlyModeMessage);
        }
        // Guarda de projeto: efeitos no Revit nunca caem no projeto de outra conversa.
        // Consultas sem documento (get_project_info) seguem passando.
        if (context.UiDoc is not null
            && (tool.RequiresDocument || tool.Risk != ToolRisk.ReadOnly)
            && WrongProject(context) is { } wrong)
        {
            // Returning here happens before ExecutingTool is set, so a rejected call never touches
            // the flag.
            return ToolOutcome.Error(wrong);
        }
        try
        {
            // The flag is set inside try so the finally block clears it even when Execute throws.
            _tracker.ExecutingTool = true;
            return ToOutcome(tool.Execute(context, new ToolArgs(input)), context.Warnings);
        }
        catch (ToolException e)
        {
            return ToolOutcome.Error(e.Message + WarningsSuffix(context.Warnings));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            AgentLog.Error($"Erro da API do Revit em {tool.Name}", e);
            return ToolOutcome.Error($"Erro da API do Revit ({e.GetType().Name}): {e.Message}" +
                                     WarningsSuffix(context.Warnings));
        }
        catch (Exception e)
        {
            AgentLog.Error($"Exceção em {tool.Name}", e);
            return ToolOutcome.Error($"{e.GetType().Name}: {e.Message}" + WarningsSuffix(context.Warnings));
        }
        finally
        {
            // This also runs after the error returns in the catch blocks, so the flag never stays
            // set after a synchronous tool.
            _tracker.ExecutingTool = false;
        }
    }

    /// <summary>
    /// Compares ProjectRef.KeyOf for the active document with the conversation's key. It returns
    /// null when there is no document or the keys match, and otherwise returns a message naming
    /// both project titles.
    /// </summary>
    private string? WrongProject(ToolContext context)
    {
        if (context.UiDoc is null)
        {
            return null;
        }
        var key = ProjectRef.KeyOf(context.UiDoc.Document);
        if (key == _project.Key)
        {
            return null;
        }
        return $"O projeto ativo no Revit agora é \"{context.UiDoc.Document.Title}\", mas esta conversa é do projeto " +
               $"\"{_project.Title}\". Nada foi executado. Peça ao usuário para voltar ao projeto correto.";
    }

    /// <summary>
    /// The exception is thrown before the flag is set, so a mismatch leaves ExecutingTool false. If
    /// the ToolException reaches RunAsync, it is reported without logging.
    /// </summary>
    private void EnterRevit(ToolContext context)
    {
        if (WrongProject(context) is { } wrong)
        {
            throw new ToolException(wrong);
        }
        _tracker.ExecutingTool = true;
    }

    /// <summary>
    /// If serialization fails, the result becomes a string holding the error and the result's
    /// ToString. Warnings are added as a revit_warnings key on an object. Any other node is
    /// wrapped: for example, [1,2] with warning "w" becomes
    /// {"result":[1,2],"revit_warnings":["w"]}.
    /// </summary>
    internal static string Serialize(object? result, List<string> warnings)
    {
        JsonNode? node;
        try
        {
            node = JsonSerializer.SerializeToNode(result, JsonOptions);
        }
        catch (Exception e)
        {
            node = JsonValue.Create($"(resultado não serializável: {e.Message}) {result}");
        }

        if (warnings.Count > 0)
        {
            if (node is JsonObject obj)
            {
                // This overwrites any revit_warnings key the result already had.
                obj["revit_warnings"] = new JsonArray(warnings.Select(w => (JsonNode)JsonValue.Create(w)).ToArray());
            }
            else
            {
                node = new JsonObject
                {
                    ["result"] = node,
                    ["revit_warnings"] = new JsonArray(warnings.Select(w => (JsonNode)JsonValue.Create(w)).ToArray()),
                };
            }
        }
        // A null result with no warnings serializes to a null node, so the literal "null" is
        // returned.
        return node?.ToJsonString(JsonOptions) ?? "null";
    }

    /// <summary>
    /// Used only in error messages. For example, warnings "a" and "b" give "\nAvisos do Revit: a;
    /// b", and no warnings adds nothing.
    /// </summary>
    private static string WarningsSuffix(List<string> warnings) =>
        warnings.Count == 0 ? string.Empty : "\nAvisos do Revit: " + string.Join("; ", warnings);

    /// <summary>
    /// The whole snapshot is read in one dispatcher call, so the mode, document, view and selection
    /// all come from the same moment.
    /// </summary>
    public Task<string> GetContextAsync(CancellationToken cancellationToken) =>
        _dispatcher.InvokeAsync(app =>
        {
            var sb = new System.Text.StringBuilder("<revit_context>\n");
            var settings = _settings();
            // Amarra o contexto ao projeto da conversa, mesmo que o usuário tenha aberto
            // outro projeto no Revit.
            sb.AppendLine($"projeto_da_conversa: \"{_project.Title}\"");
            if (settings.ReadOnlyMode)
            {
                sb.AppendLine("modo: SOMENTE CONSULTA (alterações bloqueadas; apenas descreva o que faria)");
            }
            else
            {
                // These texts mirror the cases in GetApprovalRequestAsync, so changes to the
                // approval rules need matching changes here.
                sb.AppendLine("aprovacao: " + settings.ApprovalMode switch
                {
                    ApprovalMode.EachChange => "o usuário aprova cada alteração antes da execução",
                    ApprovalMode.DeletionsAndCode => "o usuário aprova exclusões, limpezas e código",
                    _ => "automática (só limpezas pedem aprovação)",
                });
            }

            // The document shown is whatever is active in Revit, which can differ from the
            // conversation's project named above.
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc is null)
            {
                sb.AppendLine("documento: nenhum documento aberto");
            }
            else
            {
                var doc = uiDoc.Document;
                sb.AppendLine($"documento: \"{doc.Title}\" "
                              + $"({(doc.IsFamilyDocument ? "família" : "projeto")}"
                              + $"{(string.IsNullOrEmpty(doc.PathName) ? ", não salvo" : string.Empty)})");
                if (doc.ActiveView is { } view)
                {
                    sb.AppendLine($"vista_ativa: \"{view.Name}\" ({view.ViewType}, id {view.Id.Value}"
                                  + $"{(view.GenLevel is not null ? $", nível \"{view.GenLevel.Name}\"" : string.Empty)})");
                }

                // At most 20 ids are listed. For example, 25 selected elements give the count 25,
                // the first 20 ids, and " ...".
                var selection = uiDoc.Selection.GetElementIds().ToList();
                sb.AppendLine(selection.Count == 0
                    ? "selecao: nenhuma"
                    : $"selecao: {selection.Count} elemento(s), ids {string.Join(", ", selection.Take(20).Select(i => i.Value))}"
                      + $"{(selection.Count > 20 ? " ..." : string.Empty)}");
            }

            sb.Append("</revit_context>");
            return sb.ToString();
        }, cancellationToken);
}
