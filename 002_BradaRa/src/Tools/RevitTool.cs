using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BradaRa.Tools;

/// <summary>
/// Contrato de uma tool.
///
/// O nome é o ID ESTÁVEL da tool.
/// <see cref="DisplayName"/> é o texto que o usuário vê na UI — pt-BR.
/// </summary>
public abstract class RevitTool
{
    /// <summary>ID estável (snake_case, minúsculas).</summary>
    public abstract string Name { get; }

    /// <summary>Nome exibido na UI (pt-BR). Default = <see cref="Name"/>.</summary>
    public virtual string DisplayName => Name;

    /// <summary>Descrição enviada ao modelo.</summary>
    public abstract string Description { get; }

    public abstract Dictionary<string, object?> Schema { get; }

    public virtual ToolRisk Risk => ToolRisk.Modifies;
    public virtual bool RequiresDocument => true;

    /// <summary>Se verdadeiro, mesmo no modo automático esta tool exige confirmação humana.</summary>
    public virtual bool AlwaysConfirm => false;

    /// <summary>Texto claro do que será feito, mostrado na janela de aprovação.</summary>
    public virtual ApprovalText DescribeForApproval(ToolContext context, ToolArgs args)
        => new(DisplayName, Approval.PrettyJson(args.Root));

    /// <summary>Executa a tool. Deve lançar <see cref="ToolException"/> com mensagem em pt-BR e acionável.</summary>
    public abstract object Execute(ToolContext context, ToolArgs args);
}

/// <summary>
/// Tool assíncrona: roda fora do main thread e passa pelo dispatcher só para as operações Revit.
/// </summary>
public abstract class AsyncRevitTool : RevitTool
{
    /// <summary>Implementação: usar <see cref="AsyncToolContext.RevitAsync{T}"/> para cada fatia "ao vivo".</summary>
    public abstract Task<object> ExecuteAsync(AsyncToolContext context, ToolArgs args, CancellationToken cancellationToken);

    public sealed override object Execute(ToolContext context, ToolArgs args)
        => throw new NotSupportedException($"{Name} é assíncrona: use ExecuteAsync.");
}

/// <summary>
/// Contexto dado a <see cref="AsyncRevitTool"/>. As chamadas Revit são curtas e pontuais; o resto da execução
/// roda fora do main thread.
/// </summary>
public sealed class AsyncToolContext
{
    private readonly BradaRa.Infrastructure.RevitDispatcher _dispatcher;
    private readonly Action<ToolContext>? _enter;
    private readonly Action? _exit;

    public AsyncToolContext(BradaRa.Infrastructure.RevitDispatcher dispatcher,
        BradaRa.Infrastructure.PluginSettings settings,
        Action<ToolContext>? enter = null, Action? exit = null)
    { _dispatcher = dispatcher; Settings = settings; _enter = enter; _exit = exit; }

    public BradaRa.Infrastructure.PluginSettings Settings { get; }
    public List<string> Warnings { get; } = new();

    /// <summary>Executa no thread do Revit. Cada chamada pode abrir/commitar transações próprias.</summary>
    public async Task<T> RevitAsync<T>(Func<ToolContext, T> body, CancellationToken cancellationToken)
    {
        var collected = new List<string>();
        try
        {
            return await _dispatcher.InvokeAsync(app =>
            {
                var c = new ToolContext(app);
                try { _enter?.Invoke(c); return body(c); }
                finally { _exit?.Invoke(); collected.AddRange(c.Warnings); }
            }, cancellationToken).ConfigureAwait(false);
        }
        finally { Warnings.AddRange(collected); }
    }
}

public sealed class ToolContext
{
    public ToolContext(UIApplication uiApp)
    {
        UiApp = uiApp;
        UiDoc = uiApp.ActiveUIDocument;
    }

    public UIApplication UiApp { get; }

    /// <summary>Documento ativo (pode ser null). Usar <see cref="RequireUiDoc"/>/<see cref="Doc"/> na tool.</summary>
    public UIDocument? UiDoc { get; }

    public Document Doc => UiDoc?.Document
        ?? throw new ToolException("Nenhum documento aberto no Revit. Peça ao usuário para abrir ou criar um projeto.");

    public UIDocument RequireUiDoc => UiDoc ?? throw new ToolException("Nenhum documento aberto no Revit.");

    /// <summary>Avisos não-fatais acumulados por transações promovidos para a resposta da tool.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>Executa uma mutação dentro de uma transação nomeada (desfazer-ável em bloco único).</summary>
    public void Transaction(string name, Action body) => Warnings.AddRange(Tx.Run(Doc, name, body));
    public T Transaction<T>(string name, Func<T> body)
    {
        T result = default!;
        Warnings.AddRange(Tx.Run(Doc, name, () => { result = body(); }));
        return result;
    }
}
